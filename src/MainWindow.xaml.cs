/*
 * Connects a 3D piano view to a view model. It declares routed commands with their key gestures
 * and binds each one to a handler, most of which pass straight to the model. It turns mouse hits
 * on 3D keys, and letter and digit keys on the computer keyboard, into note numbers for the
 * model's press and release calls. The constructor sets the order: load the XAML, check for
 * updates, bind commands and mouse events, aim the camera at key 60, create the model, open a file
 * named on the command line, then start a 10 ms timer that polls the model's loop check. The mouse
 * handlers share one field, currentKeyNumber, where 0 means no key is held.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading; 

namespace Glissando
{
    public partial class MainWindow : System.Windows.Window
    {
        #region RoutedUiCommands

        /// <summary>
        /// Each command with an InputGestureCollection becomes reachable from the keyboard once
        /// AddCommandBindings binds it on this window. The text after the tab shows the shortcut in
        /// menus.
        /// </summary>
        public static RoutedUICommand StartPitchTest = new RoutedUICommand(
            "Pitch/chord recognition _test\tF5",
            "StartPitchTest", typeof(MainWindow),
            new InputGestureCollection()
            {
                new KeyGesture(Key.F5),
            }
        );
        public static RoutedUICommand ExitApplication = new RoutedUICommand(
            "E_xit", 
            "ExitApplication", typeof(MainWindow),
            new InputGestureCollection() 
            { 
                 new KeyGesture(Key.F12, ModifierKeys.Control)
            }
         );
        public static RoutedUICommand ViewFullScreen = new RoutedUICommand(
            "_Full screen\tF11",
            "ViewFullScreen", typeof(MainWindow),
            new InputGestureCollection() 
            { 
                 new KeyGesture(Key.F11),
            }
        );
        public static RoutedUICommand ExitViewFullScreen = new RoutedUICommand(
            "_Exit full screen\tEsc", 
            "ExitViewFullScreen", typeof(MainWindow),
            new InputGestureCollection() 
            { 
                 new KeyGesture(Key.Escape),
            }
        );
        public static RoutedUICommand HelpAbout = new RoutedUICommand(
            "_About", 
            "HelpAbout", typeof(MainWindow),
            new InputGestureCollection() 
            { 
                 new KeyGesture(Key.F1),
            }
        );
        public static RoutedUICommand ColoredKeys = new RoutedUICommand(
            "_Colored keys\tF9", 
            "ColoredKeys", typeof(MainWindow),
            new InputGestureCollection() 
            { 
                 new KeyGesture(Key.F9),
            }
        );
        public static RoutedUICommand Settings = new RoutedUICommand(
            "_Settings...", "Settings", typeof(MainWindow), 
            new InputGestureCollection() 
            { 
                 new KeyGesture(Key.F10),
            }
        );
        /// <summary>
        /// Start, Pause, Stop and ChangeInstrument carry no gesture, so they are reached only
        /// through UI elements bound to them.
        /// </summary>
        public static RoutedUICommand ChangeInstrument = new RoutedUICommand(
            "_Change instrument", "ChangeInstrument", typeof(MainWindow)
        );
        public static RoutedUICommand Start = new RoutedUICommand(
            "_Start", "Start", typeof(MainWindow)
        );
        public static RoutedUICommand Pause = new RoutedUICommand(
            "_Pause", "Pause", typeof(MainWindow)
        );
        public static RoutedUICommand Stop = new RoutedUICommand(
            "_Stop", "Stop", typeof(MainWindow)
        );
        /// <summary>
        /// Space toggles between Pause and Start in StartStopHandler. It is enabled only while the
        /// model reports CanPlay.
        /// </summary>
        public static RoutedUICommand StartStop = new RoutedUICommand(
            "_Start/Stop", "StartStop", typeof(MainWindow),
            new InputGestureCollection() 
            { 
                 new KeyGesture(Key.Space),
            }
        );
        public static RoutedUICommand SetLoopStart = new RoutedUICommand(
            "Loop start", "LoopStart", typeof(MainWindow),
            new InputGestureCollection() 
            { 
                 new KeyGesture(Key.NumPad1),
            }
        );
        public static RoutedUICommand SetLoopEnd = new RoutedUICommand(
            "Loop end", "LoopEnd", typeof(MainWindow),
            new InputGestureCollection() 
            { 
                 new KeyGesture(Key.NumPad2),
            }
        );
        public static RoutedUICommand ReduceSpeed = new RoutedUICommand(
            "_Reduce Speed\tCtrl--", "ReduceSpeed", typeof(MainWindow),
            new InputGestureCollection() 
            { 
                 new KeyGesture(Key.Subtract),
            }
        );
        public static RoutedUICommand NormalSpeed = new RoutedUICommand(
            "_Normal Speed\tCtrl-N", "NormalSpeed", typeof(MainWindow),
            new InputGestureCollection() 
            { 
                 new KeyGesture(Key.Add),
            }
        );
        
        #endregion
        
        /// <summary>
        /// This is the feed address that CheckForUpdate hands to the update dialog.
        /// </summary>
        const string updateUrl = "http://updates.example/CodePlex/GlissandoLatest.xml";
        const string statusUrl = "http://updates.example/CodePlex/GlissandoStatus.xml";

        /// <summary>
        /// The model is created in the constructor, and every handler below dereferences it.
        /// </summary>
        MainViewModel model;
        DispatcherTimer timer;
        /// <summary>
        /// This is the note number of the key currently held down with the mouse, or 0 when none
        /// is. Only the mouse handlers read or write it; key presses from the computer keyboard
        /// never touch it.
        /// </summary>
        int currentKeyNumber;

        public MainWindow()
        {
            InitializeComponent();
            CheckForUpdate();
            AddCommandBindings();
            CameraControl1.MouseLeftButtonDown += new MouseButtonEventHandler(Piano_MouseLeftButtonDown);
            CameraControl1.MouseMove += new MouseEventHandler(Piano_MouseMove);
            CameraControl1.MouseLeftButtonUp += new MouseButtonEventHandler(Piano_MouseLeftButtonUp);
            // The camera is aimed at key 60 before the model exists, because this needs only the
            // piano element from the XAML.
            this.CameraControl1.LookAt(this.piano.GetKeyPosition(60), false);
            model = new MainViewModel(this, this.piano);
            this.DataContext = this.model;
            // The piano's coloring is copied from the model by hand rather than bound, and
            // ColoredKeysHandler keeps the two in step the same way.
            piano.ColoredKeys = model.ColoredKeys;
            // This must follow the model's creation, because OpenFile forwards to model.Open.
            ParseCommandLineArguments();
            // The timer is enabled before Tick is subscribed. That is harmless, because a
            // DispatcherTimer raises Tick on this UI thread only after the constructor has
            // returned.
            this.timer = new DispatcherTimer { Interval = new TimeSpan(0, 0, 0, 0, 10), IsEnabled = true };
            this.timer.Tick += new EventHandler(this.timer_Tick);
        }

        private void CheckForUpdate() 
        {
            OpenSourceControls.AutoUpdateDialog.ShowIfUpdateAvailable(
                Properties.Settings.Default, updateUrl
            );
        }

        private void ParseCommandLineArguments()
        {
            // Element 0 holds the program path, so args[1] is the first user argument. Any further
            // arguments are ignored.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1) 
            {
                OpenFile(args[1]);
            }   
        }

        void timer_Tick(object sender, EventArgs e)
        {
            // Every 10 ms the model is asked to check the playback loop, which means looping is
            // polled rather than driven by events.
            model.CheckLoop();
        }

        public void SetWallPaper()
        {
            // The file name is resolved by GetFullPath against the process's current directory,
            // not the executable's folder.
            MainGrid.Background =  new ImageBrush(new BitmapImage(new Uri(System.IO.Path.GetFullPath("wallpaper.jpg"))));
        }

        #region Command handling

        /// <summary>
        /// Commands bound without a can-execute handler are always enabled. Start and StartStop
        /// follow CanPlay. Stop, Pause, ReduceSpeed and NormalSpeed follow IsPlaying. The two loop
        /// markers follow IsMidiFileLoaded.
        /// </summary>
        private void AddCommandBindings()
        {
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Open, FileOpenHandler));
            CommandBindings.Add(new CommandBinding(StartPitchTest, StartPitchTestHandler));
            CommandBindings.Add(new CommandBinding(ExitApplication, FileExitHandler));
            CommandBindings.Add(new CommandBinding(HelpAbout, HelpAboutHandler));
            CommandBindings.Add(new CommandBinding(Settings, SettingsHandler));
            CommandBindings.Add(new CommandBinding(ViewFullScreen, ViewFullScreenHandler));
            CommandBindings.Add(new CommandBinding(ExitViewFullScreen, ExitViewFullScreenHandler));
            CommandBindings.Add(new CommandBinding(ColoredKeys, ColoredKeysHandler));
            CommandBindings.Add(new CommandBinding(Start, StartHandler, CanStartHandler));
            CommandBindings.Add(new CommandBinding(Stop, StopHandler, CanStopHandler));
            CommandBindings.Add(new CommandBinding(StartStop, StartStopHandler, CanStartHandler));
            CommandBindings.Add(new CommandBinding(Pause, PauseHandler, CanPauseHandler));
            CommandBindings.Add(new CommandBinding(ReduceSpeed, ReduceSpeedHandler, CanPauseHandler));
            CommandBindings.Add(new CommandBinding(NormalSpeed, NormalSpeedHandler, CanPauseHandler));
            CommandBindings.Add(new CommandBinding(SetLoopStart, SetLoopStartHandler, CanLoopHandler));
            CommandBindings.Add(new CommandBinding(SetLoopEnd, SetLoopEndHandler, CanLoopHandler));
        }

        #endregion

        void Piano_MouseMove(object sender, MouseEventArgs e)
        {
            // Moves without the left button pressed are ignored, so merely hovering plays nothing.
            if (e.LeftButton != MouseButtonState.Pressed) return;
            
            int newKeyNumber = getKeyNumber(e);
            // A change of key releases the old one and presses the new one. For example, dragging
            // from key 60 to 62 releases 60, plays 62 and stores 62. Dragging off the keyboard
            // gives 0, so only the release happens and the field becomes 0.
            if (newKeyNumber != currentKeyNumber)
            {
                this.model.releaseKey(currentKeyNumber);
                // Mouse releases pass true, as the button-up handler does, while keyboard releases
                // pass false.
                this.model.ReleaseTestKey(currentKeyNumber, evenIfPedalIsDown: true);
                if (newKeyNumber > 0)
                {
                    // Unlike a mouse-down, sliding onto a key does not call PitchTestCheckInput.
                    this.model.playKey(newKeyNumber);
                    this.model.PressTestKey(newKeyNumber);
                }
                currentKeyNumber = newKeyNumber;
            }
        }

        private int getKeyNumber(MouseEventArgs e)
        {
            int note = 0;
            // The point is taken relative to CameraControl1, and then View is hit-tested with it.
            System.Windows.Point mouseposition = e.GetPosition(CameraControl1);
            PointHitTestParameters hitparams = new PointHitTestParameters(mouseposition);

            // The callback stops at the first result that is a ray-mesh hit and maps its model to
            // a note through the piano. If nothing mesh-like is hit, note stays 0, which callers
            // treat as no key.
            VisualTreeHelper.HitTest(View, null, hr =>
            {
                RayMeshGeometry3DHitTestResult rayMeshResult = hr as RayMeshGeometry3DHitTestResult;
                if (rayMeshResult != null)
                {
                    // If the hit model is not a GeometryModel3D, the as cast passes null to the
                    // piano.
                    note = piano.GetKeyNumber(rayMeshResult.ModelHit as GeometryModel3D);
                    return HitTestResultBehavior.Stop;
                }
                return HitTestResultBehavior.Continue;
            }, hitparams);
            return note;
        }

        void Piano_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The key is released wherever the pointer is, even off the keyboard, and the field is
            // reset to 0 so the next move starts clean.
            this.model.releaseKey(currentKeyNumber);
            this.model.ReleaseTestKey(currentKeyNumber, evenIfPedalIsDown: true);
            this.currentKeyNumber = 0;
        }

        void Piano_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            int newKeyNumber = getKeyNumber(e);
            // The previously stored key is released before anything else. On a miss, only this
            // release happens and currentKeyNumber keeps its value.
            this.model.releaseKey(currentKeyNumber);
            if (newKeyNumber > 0)
            {
                this.model.playKey(newKeyNumber);
                this.model.PressTestKey(newKeyNumber);
                this.model.PitchTestCheckInput();
                currentKeyNumber = newKeyNumber;
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Auto-repeat events from a held key are dropped, so each physical press plays once
            // and each release releases once.
            if (e.IsRepeat) return;
            // Keys that are not mapped give 0 and are ignored here and in Window_KeyUp.
            int noteNumber = noteFromKey(e.Key);
            if (noteNumber > 0) 
            { 
                this.model.playKey(noteNumber);
                this.model.PressTestKey(noteNumber);
                this.model.PitchTestCheckInput();
            }
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.IsRepeat) return;
            int noteNumber = noteFromKey(e.Key);
            if (noteNumber > 0) 
            { 
                this.model.releaseKey(noteNumber);
                // The false passed here is the keyboard's choice, in contrast to the mouse paths.
                this.model.ReleaseTestKey(noteNumber, evenIfPedalIsDown: false);
                piano.ReleaseKey(noteNumber); // Makes sure that the note is released even if a track is playing
            }
        }

        /// <summary>
        /// This maps two keyboard rows onto a contiguous range of notes. The top row Q to P plays a
        /// to a+16, with digits as the in-between notes. The bottom row Z to M plays b = a-12
        /// through a-1, with home-row keys as the in-between notes. D4 and D8 are skipped, matching
        /// the steps a+4 to a+5 and a+11 to a+12, which have no note between them.
        /// </summary>
        private int noteFromKey(Key key)
        {
            // The base is 60. Left Ctrl lowers it by 12 and Left Shift raises it by 12, so holding
            // both leaves it at 60. For example, Shift+E gives a=72 and returns 76, and Ctrl+Z
            // gives a=48, b=36 and returns 36. Right-hand modifiers are not checked.
            int a = 60;
            if (Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                a -= 12;
            }
            if (Keyboard.IsKeyDown(Key.LeftShift))
            {
                a += 12;
            }
            int b = a - 12;
            switch (key)
            {
                case Key.Q:
                    return a;
                case Key.W:
                    return a + 2;
                case Key.E:
                    return a + 4;
                case Key.R:
                    return a + 5;
                case Key.T:
                    return a + 7;
                case Key.Y:
                    return a + 9;
                case Key.U:
                    return a + 11;
                case Key.I:
                    return a + 12;
                case Key.O:
                    return a + 14;
                case Key.P:
                    return a + 16;
                case Key.D2:
                    return a + 1;
                case Key.D3:
                    return a + 3;
                case Key.D5:
                    return a + 6;
                case Key.D6:
                    return a + 8;
                case Key.D7:
                    return a + 10;
                case Key.D9:
                    return a + 13;
                case Key.D0:
                    return a + 15;
                case Key.Z:
                    return b;
                case Key.S:
                    return b + 1;
                case Key.X:
                    return b + 2;
                case Key.D:
                    return b + 3;
                case Key.C:
                    return b + 4;
                case Key.V:
                    return b + 5;
                case Key.G:
                    return b + 6;
                case Key.B:
                    return b + 7;
                case Key.H:
                    return b + 8;
                case Key.N:
                    return b + 9;
                case Key.J:
                    return b + 10;
                case Key.M:
                    return b + 11;
                default:
                    return 0;
            }
        }

        #region File commands

        private void FileOpenHandler(object sender, ExecutedRoutedEventArgs e)
        {
			// Playback is stopped before the dialog opens, even if the user then cancels.
			model.Stop();
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = ".mid"; // Default file extension
            dlg.FileName = "*.mid";
            dlg.Filter = "Midi files (*.mid)|*.mid";         
            // ShowDialog returns a nullable bool, and Value is true only when the user confirms a
            // file.
            if (dlg.ShowDialog().Value) 
            {
                OpenFile(dlg.FileName);
            }
        }

        #endregion

        #region View commands

        void StartPitchTestHandler(object sender, ExecutedRoutedEventArgs e)
        {
            // This toggles the test on and off, so F5 both starts and ends it.
            this.model.IsPitchTestRunning = !this.model.IsPitchTestRunning;
        }

        void SettingsHandler(object sender, ExecutedRoutedEventArgs e)
        {
            SettingsDialog settings = new SettingsDialog();
            // The dialog edits the model directly through its DataContext. Devices and pitch-test
            // settings are reapplied only when the dialog returns true.
            settings.DataContext = model;
            if (settings.ShowDialog().Value)
            {
                this.model.ReconnectDevices();
                this.model.UpdatePitchTestSettings();
            }
        }

        private void FileExitHandler(object sender, ExecutedRoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// The flag lives on the model, and the setter applies it to the window. Clearing it
        /// restores a ThreeDBorderWindow in Normal state and shows the menu again, rather than
        /// restoring whatever style and state the window had before.
        /// </summary>
        private bool IsFullScreen
        {
            get { return this.model.IsFullScreen; }
            set
            { 
                this.model.IsFullScreen = value;
                this.WindowStyle = value ? WindowStyle.None : WindowStyle.ThreeDBorderWindow;
                this.WindowState = value ? WindowState.Maximized : WindowState.Normal;
                this.MainMenu.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private void ViewFullScreenHandler(object sender, RoutedEventArgs e)
        {
            this.IsFullScreen = !this.IsFullScreen;
        }

        private void ExitViewFullScreenHandler(object sender, RoutedEventArgs e)
        {
            // Esc only ever leaves full screen, while F11 toggles.
            this.IsFullScreen = false;
        }

        #endregion
        #region Help commands

        string GetApplicationTitle()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var version = assembly.GetName().Version;
            var fileInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
            return String.Format("{0} {1}.{2}", fileInfo.ProductName, version.Major, version.Minor);
        }

        private void HelpAboutHandler(object sender, ExecutedRoutedEventArgs e)
        {
            MessageBox.Show("http://glissando.example", GetApplicationTitle(), 
                MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK);
        }

        #endregion

        private void ColoredKeysHandler(object sender, RoutedEventArgs e)
        {
            // The model is toggled first and its value is then copied to the piano, after which
            // all piano keys are released.
            this.model.ColoredKeys = !this.model.ColoredKeys;
            piano.ColoredKeys = model.ColoredKeys;
            piano.ReleaseAllKeys();
        }

        #region Play and loop commands

        private void StartHandler(object sender, RoutedEventArgs e)
        {
            model.Start();
        }

        private void CanStartHandler(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = model.CanPlay;
        }
        
        private void StartStopHandler(object sender, RoutedEventArgs e)
        {
            if (model.IsPlaying)
            {
                model.Pause();
            }
            else
            {
                model.Start();
            }
            // This puts keyboard focus back on the window after the toggle.
            this.Focus();
        }

        private void StopHandler(object sender, RoutedEventArgs e)
        {
            model.Stop();
        }

        private void CanStopHandler(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = model.IsPlaying;
        }

        private void PauseHandler(object sender, RoutedEventArgs e)
        {
            model.Pause();
        }

        /// <summary>
        /// Pause, ReduceSpeed and NormalSpeed share this rule, so the speed keys do nothing while
        /// stopped.
        /// </summary>
        private void CanPauseHandler(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = model.IsPlaying;
        }

        private void ReduceSpeedHandler(object sender, RoutedEventArgs e)
        {
            model.ReduceSpeed();
        }

        private void NormalSpeedHandler(object sender, RoutedEventArgs e)
        {
            model.NormalSpeed();
        }

        private void CanLoopHandler(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = model.IsMidiFileLoaded;
        }

        private void SetLoopStartHandler(object sender, RoutedEventArgs e)
        {
            model.SetLoopStart();
        }

        private void SetLoopEndHandler(object sender, RoutedEventArgs e)
        {
            model.SetLoopEnd();
        }
        
        #endregion

        #region Drag'n'Drop

        private void Window_Drop(object sender, DragEventArgs e)
        {
            // Only file drops are handled. Each dropped path is passed to OpenFile in order, so
            // with several files every one is opened in turn.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] filenames = e.Data.GetData(DataFormats.FileDrop, true) as string[];
                foreach (var filename in filenames)
                {
                    OpenFile(filename);
                }
            }
            // The event is marked handled whether or not files were present.
            e.Handled = true;
        }

        #endregion

        private void OpenFile(string path)
        {
            model.Open(path);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            // The flag is set after base.OnClosing has raised Closing.
            model.IsClosing = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The model is closed only after the window has fully closed.
            model.Close();
        }

        private void ChangeInstrument_Click(object sender, RoutedEventArgs e)
        {
            // All instrument items are unchecked before the clicked one is checked, which makes
            // the menu behave as a single choice.
            foreach (MenuItem item in InstrumentsMenu.Items)
            {
                item.IsChecked = false;    
            }
            var menuitem = sender as MenuItem;
            // Each menu item's Tag holds the instrument number. Int32.Parse throws if the Tag text
            // is not an integer.
            int instrument = Int32.Parse(menuitem.Tag.ToString());
            // The instrument is always set on channel 1.
            model.SetInstrument(channel: 1, instrument: instrument);
            menuitem.IsChecked = true;
        }
    }
    }
