/*
 * Serves as the WPF view model that joins MIDI devices, a MIDI file sequencer, a 3D piano view and
 * a pitch ear-training test. The constructor first lists the devices. It then opens the input,
 * output and piano output devices named in the saved settings, builds the sequence and sequencer,
 * and wires up their events. Sequencer callbacks send each channel message to either the piano
 * output or the general output under deviceLock. Piano notes are passed to the window's dispatcher
 * so the piano view changes on the UI thread. Live keyboard input lights the piano and feeds the
 * pitch test, whose DispatcherTimer cycles between playing a chord, showing its name and picking
 * the next one.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.ComponentModel;
using Sanford.Multimedia.Midi;
using System.IO;
using System.Windows.Input;
using System.Windows.Threading;
using InputDevice = Sanford.Multimedia.Midi.InputDevice;

namespace Glissando
{
    /// <summary>
    /// Bound by the window; raises PropertyChanged by hand for computed values, because their
    /// inputs change inside sequencer and loader callbacks.
    /// </summary>
    class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Title holds this text before any file is opened, and again after a load throws or
        /// completes with an error.
        /// </summary>
        private const string NoFileLoaded = "no MIDI file loaded";

		/// <summary>
		/// Has no backing field, so the IsPlaying setter, HandleLoadCompleted, Open and Stop raise
		/// its change notification themselves.
		/// </summary>
		public bool CanPlay
		{
			get { return IsMidiFileLoaded && !IsPlaying; }
		}

		private bool _isLoading;

        public bool IsLoading
        {
            get { return _isLoading; }
            set { _isLoading = value; RaisePropertyChanged("IsLoading"); }
        }

        private int _loadingProgress;

        public int LoadingProgress
        {
            get { return _loadingProgress; }
            set { _loadingProgress = value; RaisePropertyChanged("LoadingProgress"); }
        }

        /// <summary>
        /// Returns false while sequence1 is null, which happens after LoadAsync throws in Open. It
        /// also returns false while the sequence is empty, such as just after Clear and before
        /// LoadCompleted.
        /// </summary>
        public bool IsMidiFileLoaded
        {
            get
            {
                if (sequence1 == null)
                    return false;

                return sequence1.GetLength() > 0;
            }
        }

        private string _Title = NoFileLoaded;

        private bool _IsPlaying;

        /// <summary>
        /// The play state.
        /// </summary>
        public bool IsPlaying
        {
            get { return _IsPlaying; }
            set
            {
                _IsPlaying = value;
                RaisePropertyChanged("IsPlaying");
                RaisePropertyChanged("CanPlay");
            }
        }

        /// <summary>
        /// Reads and writes the sequencer position directly, in ticks. Setting it does not raise a
        /// change notification; CheckLoop and Stop raise that.
        /// </summary>
        public int SequencePosition
        {
            get { return sequencer1.Position; }
            set { sequencer1.Position = value; }
        }

        public int SequenceLength
        {
            get { return sequence1.GetLength(); }
        }

        public string Time
        {
            get
            {
                // Clock.Tempo is in microseconds per quarter note, as MIDI defines it, so 500000
                // gives 120 bpm. The division is integer division, so 470000 gives 127 rather than
                // 127.66.
                double tempo = 60000000 / sequencer1.Clock.Tempo;
                // Reduces to 60 / (Division * bpm). With Division 480 at 120 bpm a tick is about
                // 0.00104 s, so position 64000 gives 66.7 s, cut to 66, and the text "1:06 @ 120
                // bpm".
                double secondsPerTick = 120d / sequence1.Division / tempo / 2;
                int totalSeconds  = (int)(SequencePosition * secondsPerTick);
                int minutes = totalSeconds / 60;
                int seconds = totalSeconds - minutes * 60;
                return string.Format("{0}:{1:00} @ {2:0} bpm", minutes, seconds, tempo);
            }
        }

        public string Title
        {
            get { return _Title; }
            set { _Title = value; RaisePropertyChanged("Title"); }
        }

        private bool _IsPitchTestRunning;

        public bool IsPitchTestRunning
        {
            get { return _IsPitchTestRunning; }
            // Each assignment runs StartOrStopPitchTest, which starts a fresh timer on true and
            // stops the existing timer on false.
            set { _IsPitchTestRunning = value; RaisePropertyChanged("IsPitchTestRunning"); StartOrStopPitchTest(); }
        }

        /// <summary>
        /// Passes straight through to the saved settings with no change notification. The tick
        /// handler uses it as the number of seconds a new test chord waits before the next tick.
        /// </summary>
        public int PitchTestTime
        {
            get { return Glissando.Properties.Settings.Default.PitchTestTime; }
            set { Glissando.Properties.Settings.Default.PitchTestTime = value; }
        }

        public bool ColoredKeys
        {
            get { return Settings.ColoredKeys; }
            set { Settings.ColoredKeys = value; RaisePropertyChanged("ColoredKeys"); }
        }

        private string _PlayTitle;
        public string PlayTitle
        {
            get { return _PlayTitle; }
            set { _PlayTitle = value; RaisePropertyChanged("PlayTitle"); }
        }

        private string _TestResult;
        public string TestResult
        {
            get { return _TestResult; }
            set { _TestResult = value; RaisePropertyChanged("TestResult"); }
        }

        private string _NoteName;
        public string NoteName
        {
            get { return _NoteName; }
            set { _NoteName = value; RaisePropertyChanged("NoteName"); }
        }

        private bool _IsFullScreen;
        public bool IsFullScreen
        {
            get { return _IsFullScreen; }
            set { _IsFullScreen = value; RaisePropertyChanged("IsFullScreen"); }
        }

        /// <summary>
        /// Only HandleChannelMessagePlayed checks this, so once it is set, messages played by the
        /// sequencer stop reaching the devices.
        /// </summary>
        public bool IsClosing { get; set; }

        private int _LoopStartPosition;
        public int LoopStartPosition // In sequence "ticks"
        {
            get { return _LoopStartPosition; }
            set { _LoopStartPosition = value; RaisePropertyChanged("LoopStartPosition"); }
        }

        private int _LoopEndPosition;
        public int LoopEndPosition // In sequence "ticks"
        {
            get { return _LoopEndPosition; }
            set { _LoopEndPosition = value; RaisePropertyChanged("LoopEndPosition"); }
        }

        /// <summary>
        /// SetLoopEnd turns this on. CheckLoop acts only when it is true and LoopEndPosition is
        /// positive.
        /// </summary>
        public bool IsLooping { get; set; }

        /// <summary>
        /// Each device field stays null when its ID is out of range, when opening it throws, or
        /// when no output device exists at all. Every send checks for null first.
        /// </summary>
        private InputDevice inDevice;
        private OutputDevice outDevice;
        private OutputDevice pianoOutDevice;
        /// <summary>
        /// Held by the sequencer callbacks and by the code that reopens devices, stops playback or
        /// moves the loop position, so a device is never swapped while a message is being sent to
        /// it.
        /// </summary>
        private readonly object deviceLock = new object();
        /// <summary>
        /// Indexed by MIDI channel. The constructor sets every entry true, and SetChannelInstrument
        /// overwrites an entry when a program change passes through IsPianoMessage.
        /// </summary>
        private bool[] isPianoChannel = new bool[128];
        private Sequence sequence1;
        private SequencerModified sequencer1;
        /// <summary>
        /// Created when the pitch test starts and set back to null when it stops.
        /// </summary>
        private DispatcherTimer pitchTestTimer;
        private PitchTest _pitchTest = new PitchTest();
        private Window OwnerWindow;
        private PianoModel3D pianoView;

        /// <summary>
        /// Filled once by the constructor in device-ID order, so a list index is the ID kept in
        /// settings.
        /// </summary>
        public List<string> InputDevices { get; private set; }
        public List<string> OutputDevices { get; private set; }

        /// <summary>
        /// Changing a device ID only stores it in settings; the open devices change when
        /// ReconnectDevices runs.
        /// </summary>
        public int InputDeviceID
        {
            get { return Glissando.Properties.Settings.Default.InputDeviceID; }
            set { Glissando.Properties.Settings.Default.InputDeviceID = value; }
        }

        public int OutputDeviceID
        {
            get { return Glissando.Properties.Settings.Default.OutputDeviceID; }
            set { Glissando.Properties.Settings.Default.OutputDeviceID = value; }
        }

        public int PianoOutputDeviceID
        {
            get { return Glissando.Properties.Settings.Default.PianoOutputDeviceID; }
            set { Glissando.Properties.Settings.Default.PianoOutputDeviceID = value; }
        }

        public Properties.Settings Settings
        {
            get { return Properties.Settings.Default; }
        }

        public bool PlayPianoOnly
        {
            get { return Glissando.Properties.Settings.Default.PlayPianoOnly; }
            set { Glissando.Properties.Settings.Default.PlayPianoOnly = value; }
        }

        public PitchTest PitchTest { get { return _pitchTest; } }

        /// <summary>
        /// pianoView and OwnerWindow are set before ConnectDevices starts recording, because
        /// incoming key messages call pianoView straight away. The sequencer is built last, after
        /// the devices it sends to.
        /// </summary>
        public MainViewModel(Window ownerWindow, PianoModel3D pianoView)
        {
            UpdateDeviceLists();
            this.pianoView = pianoView;
            this.OwnerWindow = ownerWindow;
            for (int i = 0; i < 128; i++)
            {
                isPianoChannel[i] = true;
            }

            ConnectDevices();
            InitializeSequencer();
        }

        /// <summary>
        /// Lists the names the driver reports for each device index, inputs first and then outputs.
        /// </summary>
        private void UpdateDeviceLists()
        {
            InputDevices = new List<string>();
            for (int id = 0; id < InputDevice.DeviceCount; id++)
            {
                MidiInCaps caps = InputDevice.GetDeviceCapabilities(id);
                InputDevices.Add(caps.name);
            }

            OutputDevices = new List<string>();
            for (int id = 0; id < OutputDevice.DeviceCount; id++)
            {
                MidiOutCaps caps = OutputDevice.GetDeviceCapabilities(id);
                OutputDevices.Add(caps.name);
            }
        }

        /// <summary>
        /// Closes and reopens the devices under deviceLock, so a sequencer callback cannot send to
        /// a device between Close and reassignment.
        /// </summary>
        public void ReconnectDevices()
        {
            lock (deviceLock)
            {
                CloseDevices();
                ConnectDevices();
            }
        }

        private void ConnectDevices()
        {
            // With no output device at all, the method returns here and does not open the input
            // device either.
            if (OutputDevice.DeviceCount == 0)
                return;

            // Each device is opened in its own try block, so a failure on one leaves that field
            // null and the others are still tried.
            try
            {
                if (InputDeviceID < InputDevice.DeviceCount)
                {
                    inDevice = new InputDevice(InputDeviceID);
                    inDevice.ChannelMessageReceived += new EventHandler<ChannelMessageEventArgs>(inDevice_ChannelMessageReceived);
                    inDevice.StartRecording();
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (OutputDeviceID < OutputDevice.DeviceCount)
                {
                    outDevice = new OutputDevice(OutputDeviceID);
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (PianoOutputDeviceID < OutputDevice.DeviceCount)
                {
                    // When both settings name the same ID, the piano output reuses the general
                    // output object instead of opening that device a second time.
                    if (PianoOutputDeviceID == OutputDeviceID) 
                        pianoOutDevice = outDevice;
                    else
                    {
                        pianoOutDevice = new OutputDevice(PianoOutputDeviceID);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void InitializeSequencer()
        {
            sequence1 = new Sequence();
            sequencer1 = new SequencerModified();
            // Format 1 is the Standard MIDI File layout with several tracks played together.
            sequence1.Format = 1;

            // Set the position the sequencer is in the sequence
            // if you want to know at what midi tick the sequencer is
            // in the sequence.
            sequencer1.Position = 0;

            // Set the sequence that the sequencer will play.
            sequencer1.Sequence = sequence1;

            // Adds a event handler so the ViewModel is knows when the sequencer
            // has finished playing.
            sequencer1.PlayingCompleted += new EventHandler(HandlePlayingCompleted);

            // Add a event handler for the ChannelMessagePlayed event.
            sequencer1.ChannelMessagePlayed += new EventHandler<ChannelMessageEventArgs>(HandleChannelMessagePlayed);

            // Stopped and Chased both deliver batches of channel messages, which are routed the
            // same way as played messages.
            sequencer1.Stopped += new EventHandler<StoppedEventArgs>(HandleStopped);

            sequencer1.Chased += new EventHandler<ChasedEventArgs>(HandleChased);

            // Loading runs asynchronously; progress and completion arrive only through these two
            // events.
            sequence1.LoadProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(sequence1_LoadProgressChanged);
            sequence1.LoadCompleted += new EventHandler<System.ComponentModel.AsyncCompletedEventArgs>(HandleLoadCompleted);
        }

        /// <summary>
        /// Settings changed through this view model's properties are written to disk only here.
        /// </summary>
        public void Close()
        {
            if (sequence1 != null)
                sequence1.Dispose();
            CloseDevices();
            Glissando.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Fields are set back to null after closing so later sends skip them until ConnectDevices
        /// opens new devices.
        /// </summary>
        protected void CloseDevices()
        {
            if (inDevice != null)
                inDevice.Close();
            if (outDevice != null)
                outDevice.Close();
            if (pianoOutDevice != null)
                pianoOutDevice.Close();

            inDevice = null;
            outDevice = null;
            pianoOutDevice = null;
        }

        /// <summary>
        /// Handles live keyboard input. Only note on and note off messages are acted on; other
        /// commands are ignored.
        /// </summary>
        void inDevice_ChannelMessageReceived(object sender, ChannelMessageEventArgs e)
        {
            if (e.Message.Command == ChannelCommand.NoteOn)
            {
                // A note on with velocity 0 means the key was released, as MIDI allows, so it
                // takes the release path.
                if (e.Message.Data2 > 0)
                {
                    // Live notes are always drawn as channel 1, whatever channel the keyboard sent
                    // on. The pitch test is updated first, and then asked whether the chord is now
                    // complete.
                    pianoView.PressKey(1, e.Message.Data1, e.Message.Data2);
                    PressTestKey(e.Message.Data1);
                    PitchTestCheckInput();
                }
                else
                {
                    ReleaseTestKey(e.Message.Data1, false);
                    pianoView.ReleaseKey(e.Message.Data1);
                }
            }
            else if (e.Message.Command == ChannelCommand.NoteOff)
            {
                ReleaseTestKey(e.Message.Data1, false);
                pianoView.ReleaseKey(e.Message.Data1);
            }
        }

        public void PressTestKey(int note)
        {
            _pitchTest.PressKey(note);
        }

        public void ReleaseTestKey(int note, bool evenIfPedalIsDown)
        {
            _pitchTest.ReleaseKey(note, evenIfPedalIsDown);
        }

        /// <param name="note">the note</param>
        public void playKey(int note)
        {
            // Plays the note and also draws it on the piano.
            playKey(note, true);
        }

        /// <param name="note">the note</param>
        /// <param name="show">whether to show</param>
        public void playKey(int note, bool show)
        {
            // Every note played here uses this fixed velocity on channel 1, and is sent only to
            // the piano output.
            const int Velocity = 60;
            ChannelMessage x = new ChannelMessage(ChannelCommand.NoteOn, 1, note, Velocity);
            if (pianoOutDevice != null)
                pianoOutDevice.Send(x);
            // PlayTestChord passes false, so a test chord is heard but not drawn on the keyboard.
            if (show)
                pianoView.PressKey(1, note, Velocity);
        }

        /// <param name="note">the note</param>
        public void releaseKey(int note)
        {
            // The key is always released on the piano view, even though PlayTestChord never drew
            // it.
            ChannelMessage x = new ChannelMessage(ChannelCommand.NoteOff, 1, note);
            if (pianoOutDevice != null)
                pianoOutDevice.Send(x);
            pianoView.ReleaseKey(note);
        }

        /// <summary>
        /// Called when the sequencer wants a short message to be played.
        /// </summary>
        private void HandleChannelMessagePlayed(object sender, ChannelMessageEventArgs e)
        {
            // Once the window is closing, messages are dropped before the lock is taken.
            if (IsClosing)
                return;

            lock (deviceLock)
            {
                if (IsPianoMessage(e.Message))
                {
                    if (pianoOutDevice != null)
                        pianoOutDevice.Send(e.Message);
                    // Only messages sent to the piano output are shown on the piano view. Drums
                    // and messages sent to the general output are not shown.
                    InvokeNotePlayed(e.Message);
                }
                else
                {
                    if (outDevice != null)
                        outDevice.Send(e.Message);
                }
            }
        }

        private void InvokeNotePlayed(ChannelMessage m)
        {
            // BeginInvoke queues the update without waiting, so the sequencer thread is not held
            // up by UI work.
            OwnerWindow.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action<ChannelMessage>(NotePlayed), m);
        }

        /// <summary>
        /// Has a side effect: a program change records the channel's instrument before the routing
        /// decision is made.
        /// </summary>
        private bool IsPianoMessage(ChannelMessage m)
        {
            if (m.Command == ChannelCommand.ProgramChange)
                SetChannelInstrument(m.MidiChannel, m.Data1);

            // Channel 9 (zero-based) is the General MIDI percussion channel, so drums always go to
            // the general output.
            if (m.MidiChannel == 9)
                return false;

            // IsPiano returns true for every channel, so in practice only channel 9 goes to the
            // general output.
            if (!IsPiano(m.MidiChannel))
                return false;

            return true;
        }

        /// <summary>
        /// The nested else binds to the velocity test: a note on with velocity 0 releases the key,
        /// and a note off releases it too. All other commands are ignored.
        /// </summary>
        public void NotePlayed(ChannelMessage m)
        {
            if (m.Command == ChannelCommand.NoteOn)
                if (m.Data2 > 0)
                {
                    pianoView.PressKey(m.MidiChannel, m.Data1, m.Data2);
                }
                else
                {
                    pianoView.ReleaseKey(m.Data1);
                }
            else if (m.Command == ChannelCommand.NoteOff)
                pianoView.ReleaseKey(m.Data1);
        }

        /// <summary>
        /// Each call refreshes the position and time bindings, then jumps back when the sequencer
        /// has passed the loop end.
        /// </summary>
        public void CheckLoop()
        {
            RaisePropertyChanged("SequencePosition");
            RaisePropertyChanged("Time");

            lock (deviceLock)
            {
                if (!IsLooping) return;
                // A loop end of 0 (set by Open) or -1 (set by Stop) turns looping off without
                // clearing IsLooping.
                if (LoopEndPosition <= 0) return;

                // For example, with start 960 and end 3840, position 3900 jumps back to 960.
                // Position 3840 does not jump, because the test is strictly greater than.
                if (SequencePosition > LoopEndPosition)
                {
                    SequencePosition = LoopStartPosition;
                }
            }
        }

        private bool IsPiano(int channel)
        {
            return true;
        }

        public void SetChannelInstrument(int channel, int instrument)
        {
            // Channels outside 0 to 127 are ignored, which keeps the index within the 128-entry
            // array.
            if (channel < 0 || channel >= 128)
                return;

            //We assume piano is an instrument with number between 0 and 7
            isPianoChannel[channel] = instrument<8;
        }

        /// <summary>
        /// Builds a program change and routes it by the same rule as sequencer messages. The
        /// IsPianoMessage call also records the instrument for the channel.
        /// </summary>
        public void SetInstrument(int channel, int instrument)
        {
            ChannelMessage m = new ChannelMessage(ChannelCommand.ProgramChange, channel, instrument);
            if (IsPianoMessage(m))
            {
                if (pianoOutDevice != null)
                    pianoOutDevice.Send(m);
            }
            else if (outDevice != null)
                outDevice.Send(m);
        }

        /// <summary>
        /// Sends the messages the sequencer supplies when it chases to a new position. They are not
        /// drawn on the piano view.
        /// </summary>
        private void HandleChased(object sender, ChasedEventArgs e)
        {
            lock (deviceLock)
            {
                foreach (ChannelMessage cm in e.Messages)
                {
                    if (IsPianoMessage(cm))
                    {
                        if (pianoOutDevice != null)
                            pianoOutDevice.Send(cm);
                    }
                    else
                    {
                        if (outDevice != null)
                            outDevice.Send(cm);
                    }
                }
            }
        }

        private void HandleSysExMessagePlayed(object sender, SysExMessageEventArgs e)
        {
            // We do not handle these messages here
        }

        /// <summary>
        /// Sends the messages carried by the stop event through the usual routing.
        /// </summary>
        private void HandleStopped(object sender, StoppedEventArgs e)
        {
            lock (deviceLock)
            {
                foreach (ChannelMessage cm in e.Messages)
                {
                    if (IsPianoMessage(cm))
                    {
                        if (pianoOutDevice != null)
                            pianoOutDevice.Send(cm);
                    }
                    else
                    {
                        if (outDevice != null)
                            outDevice.Send(cm);
                    }
                    // Unlike played messages, every message here is drawn, whichever output it
                    // went to.
                    InvokeNotePlayed(cm);
                }
            }

			// A stop at or past the sequence end counts as the end of playback, so Stop resets the
			// position and state.
			if (SequencePosition >= SequenceLength)
			{
				Stop();
			}
        }

        private void HandlePlayingCompleted(object sender, EventArgs e)
        {
            Stop();
        }

        /// <summary>
        /// An error leaves the sequence empty; Title is reset so the window no longer names the
        /// failed file.
        /// </summary>
        private void HandleLoadCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            IsLoading = false;
            if (e.Error != null)
                Title = NoFileLoaded;
            RaisePropertyChanged("SequenceLength");
            RaisePropertyChanged("IsMidiFileLoaded");
            RaisePropertyChanged("CanPlay");
            // Runs synchronously on the UI thread so bound commands requery CanExecute against the
            // new load state.
            RaiseRequerySuggested();
        }

        void sequence1_LoadProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            LoadingProgress = e.ProgressPercentage;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the PropertyChanged event.
        /// </summary>
        /// <param name="name">Property name.</param>
        protected void RaisePropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        #region Pitch test

        /// <summary>
        /// Turning the test on loads the current options, resets the test and starts a timer.
        /// Turning it off releases any sounding chord and stops the timer.
        /// </summary>
        private void StartOrStopPitchTest()
        {
            if (IsPitchTestRunning)
            {
                UpdatePitchTestSettings();
                pitchTestTimer = new DispatcherTimer();
                // The short first interval makes the first tick, and so the first chord, come
                // almost at once.
                pitchTestTimer.Interval = TimeSpan.FromSeconds(0.1);
                pitchTestTimer.Tick += new EventHandler(pitchTestTimer_Tick);
                pitchTestTimer.Start();
                _pitchTest.Start();
            }
            else
            {
                ReleaseTestChord();
                pitchTestTimer.Stop();
                pitchTestTimer = null;
            }
            TestResult = "";
            NoteName = "";
        }

        private void ReleaseTestChord()
        {
            if (_pitchTest.TestChord != null)
                foreach (int v in _pitchTest.TestChord)
                {
                    releaseKey(v);
                }
        }

        private void PlayTestChord()
        {
            if (_pitchTest.TestChord != null)
                foreach (int v in _pitchTest.TestChord)
                {
                    playKey(v, false);
                }
        }

        /// <summary>
        /// Each tick either shows the name of the chord just played or moves on to a new chord.
        /// </summary>
        private void pitchTestTimer_Tick(object sender, EventArgs e)
        {
            // Shows the name only when the chord was not pressed correctly and no name is showing
            // yet. It then waits one second before the next tick.
            if (!_pitchTest.CorrectChordPressed && string.IsNullOrEmpty(NoteName) && _pitchTest.TestChord != null)
            {
                NoteName = _pitchTest.TestChordName;
                pitchTestTimer.Interval = TimeSpan.FromSeconds(1);
                pitchTestTimer.Start();
                return;
            }
            // Reached when the name is already showing, the chord was answered, or there is no
            // chord yet. The old chord is released before the next one is chosen and played.
            NoteName = "";
            ReleaseTestChord();
            _pitchTest.FindNewTestChord();
            PlayTestChord();
            // Calling Start again restarts the countdown with the new interval.
            pitchTestTimer.Interval = TimeSpan.FromSeconds(PitchTestTime);
            pitchTestTimer.Start();

            TestResult = _pitchTest.TestResult;
        }

        public void PitchTestCheckInput()
        {
            if (!IsPitchTestRunning)
                return;

            // When Check returns true, the name is shown at once and the timer restarts at one
            // second. Because NoteName is then set, the next tick moves on to a new chord.
            if (_pitchTest.Check())
            {
                pitchTestTimer.Interval = TimeSpan.FromSeconds(1);
                pitchTestTimer.Start();
                NoteName = _pitchTest.TestChordName;
            }

            TestResult = _pitchTest.TestResult;
        }

        /// <summary>
        /// Rebuilds the scale, modifier and chord lists from the saved settings. Each list is
        /// cleared first, so options that were turned off drop out.
        /// </summary>
        public void UpdatePitchTestSettings()
        {
            //test scales
            PitchTest.TestScales.Clear();
            if (Glissando.Properties.Settings.Default.TestC) PitchTest.TestScales.Add(Scale.C);
            if (Glissando.Properties.Settings.Default.TestCsharp) PitchTest.TestScales.Add(Scale.Csharp);
            if (Glissando.Properties.Settings.Default.TestD) PitchTest.TestScales.Add(Scale.D);
            if (Glissando.Properties.Settings.Default.TestDsharp) PitchTest.TestScales.Add(Scale.Dsharp);
            if (Glissando.Properties.Settings.Default.TestE) PitchTest.TestScales.Add(Scale.E);
            if (Glissando.Properties.Settings.Default.TestF) PitchTest.TestScales.Add(Scale.F);
            if (Glissando.Properties.Settings.Default.TestFsharp) PitchTest.TestScales.Add(Scale.Fsharp);
            if (Glissando.Properties.Settings.Default.TestG) PitchTest.TestScales.Add(Scale.G);
            if (Glissando.Properties.Settings.Default.TestGsharp) PitchTest.TestScales.Add(Scale.Gsharp);
            if (Glissando.Properties.Settings.Default.TestA) PitchTest.TestScales.Add(Scale.A);
            if (Glissando.Properties.Settings.Default.TestAsharp) PitchTest.TestScales.Add(Scale.Asharp);
            if (Glissando.Properties.Settings.Default.TestB) PitchTest.TestScales.Add(Scale.B);

            //test scale modifiers
            PitchTest.TestScaleModifiers.Clear();
            if (Glissando.Properties.Settings.Default.TestMajorScales)
                PitchTest.TestScaleModifiers.Add(ScaleModifier.Major);
            if (Glissando.Properties.Settings.Default.TestMinorScales)
                PitchTest.TestScaleModifiers.Add(ScaleModifier.Minor);
            if (Glissando.Properties.Settings.Default.TestBluesScales)
                PitchTest.TestScaleModifiers.Add(ScaleModifier.Blues);

            //test chords
            PitchTest.TestChords.Clear();
            if (Glissando.Properties.Settings.Default.TestSingleNotes)
                PitchTest.TestChords.Add(Chord.SingleNote);
            if (Glissando.Properties.Settings.Default.TestMinorSecond)
                PitchTest.TestChords.Add(Chord.MinorSecond);
            if (Glissando.Properties.Settings.Default.TestMajorSecond)
                PitchTest.TestChords.Add(Chord.MajorSecond);
            if (Glissando.Properties.Settings.Default.TestMinorThird)
                PitchTest.TestChords.Add(Chord.MinorThird);
            if (Glissando.Properties.Settings.Default.TestMajorThird)
                PitchTest.TestChords.Add(Chord.MajorThird);
            if (Glissando.Properties.Settings.Default.TestPerfectFourth)
                PitchTest.TestChords.Add(Chord.PerfectFourth);
            if (Glissando.Properties.Settings.Default.TestDiminishedFifth)
                PitchTest.TestChords.Add(Chord.DiminishedFifth);
            if (Glissando.Properties.Settings.Default.TestPerfectFifth)
                PitchTest.TestChords.Add(Chord.PerfectFifth);
            if (Glissando.Properties.Settings.Default.TestMinorSixth)
                PitchTest.TestChords.Add(Chord.MinorSixth);
            if (Glissando.Properties.Settings.Default.TestMajorSixth)
                PitchTest.TestChords.Add(Chord.MajorSixth);
            if (Glissando.Properties.Settings.Default.TestMinorSeventh)
                PitchTest.TestChords.Add(Chord.MinorSeventh);
            if (Glissando.Properties.Settings.Default.TestMajorSeventh)
                PitchTest.TestChords.Add(Chord.MajorSeventh);
            if (Glissando.Properties.Settings.Default.TestPerfectOctave)
                PitchTest.TestChords.Add(Chord.PerfectOctave);
            if (Glissando.Properties.Settings.Default.TestMinorTriad)
                PitchTest.TestChords.Add(Chord.MinorTriad);
            if (Glissando.Properties.Settings.Default.TestMajorTriad)
                PitchTest.TestChords.Add(Chord.MajorTriad);
            if (Glissando.Properties.Settings.Default.TestAugmentedTriad)
                PitchTest.TestChords.Add(Chord.AugmentedTriad);
            if (Glissando.Properties.Settings.Default.TestDiminishedTriad)
                PitchTest.TestChords.Add(Chord.DiminishedTriad);
            if (Glissando.Properties.Settings.Default.TestDiminishedSeventh)
                PitchTest.TestChords.Add(Chord.DiminishedSeventh);
            if (Glissando.Properties.Settings.Default.TestMinorSeventhChord)
                PitchTest.TestChords.Add(Chord.MinorSeventhChord);

            // The octave bounds are copied as stored, with no check that the minimum is not above
            // the maximum.
            PitchTest.MinOctave = Glissando.Properties.Settings.Default.TestMinOctave;
            PitchTest.MaxOctave = Glissando.Properties.Settings.Default.TestMaxOctave;
        }

        #endregion

        public void Stop()
        {
            lock (deviceLock)
            {
                // Setting the loop end to -1 turns looping off, and it stays off until SetLoopEnd
                // sets a new end.
                LoopEndPosition = -1;
                sequencer1.Stop();
                // Putting the position back to 0 means the next Start plays from the beginning.
                sequencer1.Position = 0;
            }
            PlayTitle = null;
            IsPlaying = false;
            RaisePropertyChanged("SequencePosition");
            RaisePropertyChanged("Time");
            RaisePropertyChanged("IsPlaying");
            RaisePropertyChanged("CanPlay");
            RaiseRequerySuggested();
        }

        /// <summary>
        /// Raises the RequerySuggested event on the dispatcher thread.
        /// </summary>
        private void RaiseRequerySuggested()
        {
            // Invoke blocks the calling thread until the dispatcher has run RequerySuggested.
            OwnerWindow.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(RequerySuggested));
        }

        /// <summary>
        /// Raises the CommandManager.RequerySuggested event.
        /// </summary>
        void RequerySuggested()
        {
            // Update commands.
            CommandManager.InvalidateRequerySuggested();
        }

        internal void Start()
        {
            // Continue resumes from the current position, so Start after Pause carries on, and
            // Start after Stop plays from tick 0.
            sequencer1.Continue();
            IsPlaying = true;
            PlayTitle = Title;
        }

        internal void Pause()
        {
            // Stops the sequencer but keeps its position. Unlike Stop, it leaves PlayTitle and the
            // loop settings unchanged.
            sequencer1.Stop();
            IsPlaying = false;
        }

        internal void ReduceSpeed()
        {
            // The factor compounds with each call: starting from 1.0, two calls give 1.21.
            // NormalSpeed sets it back to 1.0.
            sequencer1.Clock.SpeedFactor *= 1.1;
        }

        internal void NormalSpeed()
        {
            sequencer1.Clock.SpeedFactor = 1.0;
        }

        internal void Open(string path)
        {
            // Playback is stopped and the new title set under the lock, so no sequencer callback
            // runs against the sequence while it is being replaced.
            lock (deviceLock)
            {
                IsLoading = false;
                Title = Path.GetFileNameWithoutExtension(path);
                Stop();
            }
            // Blocks the calling thread for 200 ms before the sequence is touched.
            System.Threading.Thread.Sleep(200);

            // sequence1 is null only after an earlier LoadAsync threw. The sequence is then
            // rebuilt and its load events wired up again.
            if (sequence1 == null)
            {
                sequence1 = new Sequence();
                sequencer1.Sequence = sequence1;
                sequence1.LoadProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(sequence1_LoadProgressChanged);
                sequence1.LoadCompleted += new EventHandler<System.ComponentModel.AsyncCompletedEventArgs>(HandleLoadCompleted);
            }

            // Clear empties the sequence, so IsMidiFileLoaded is false until the load completes.
            sequence1.Clear();
            try
            {
                IsLoading = true;
                sequence1.LoadAsync(path);
            }
            catch
            {
                // A load that throws leaves sequence1 null, which IsMidiFileLoaded reports as no
                // file loaded.
                sequence1 = null;
                Title = NoFileLoaded;
            }

            // Both loop markers go back to 0, which keeps CheckLoop from looping until a new end
            // is set.
            LoopStartPosition = 0;
            LoopEndPosition = 0;
            RaisePropertyChanged("IsMidiFileLoaded");
            RaisePropertyChanged("CanPlay");
        }

        public void SetLoopStart()
        {
            // Only records the start; looping begins once SetLoopEnd is called.
            LoopStartPosition = sequencer1.Position;
        }

        public void SetLoopEnd()
        {
            // Marks the current position as the loop end and turns looping on.
            LoopEndPosition = sequencer1.Position;
            IsLooping = true;
        }
    }
}
