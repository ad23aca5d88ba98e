/*
 * Plays a Sequence's events in tick order on a background thread, turning Stopwatch time into
 * ticks at the clock's tempo and speed factor. Continue starts a run with a new id. Stop and the
 * Position setter change state shared under one lock and wake the thread, which acts on its next
 * pass. Each run's start and each jump begin with a chase that finds the next event and the tempo,
 * program and controller values in force. Notes still sounding are released through Stopped when a
 * run jumps or ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Sanford.Multimedia.Midi;

namespace Glissando
{
    public class SequencerClock
    {
        /// <summary>
        /// 500000 microseconds per quarter note is 120 quarter notes a minute, the MIDI default. A
        /// chase falls back to it when no tempo event comes before the start tick.
        /// </summary>
        public const int DefaultTempo = 500000;

        public SequencerClock()
        {
            Tempo = DefaultTempo;
            SpeedFactor = 1.0;
        }

        /// <summary>
        /// The MIDI tempo in microseconds per quarter note.
        /// </summary>
        public int Tempo { get; set; }

        /// <summary>
        /// Each tick lasts SpeedFactor times as long.
        /// </summary>
        public double SpeedFactor { get; set; }
    }

    /// <summary>
    /// Plays a Sequence on a background thread, timed by a Stopwatch. All events of a run are
    /// raised on that run's thread, its Stopped last, so that no call waits for the thread.
    /// </summary>
    public class SequencerModified
    {
        private const double LongestWaitMilliseconds = 10;

        private readonly object sync = new object();
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private Thread thread;
        private int run;
        private bool playing;
        private bool jumped;
        private double position;
        /// <summary>
        /// This counts the events raised at the tick held in position, and a chase skips that many,
        /// so stopping and continuing mid-tick plays none twice. For example, if three events sit
        /// at tick 960 and two were raised before Stop, the count is 2 and Continue starts at the
        /// third.
        /// </summary>
        private int playedAtPosition;

        public SequencerModified()
        {
            Clock = new SequencerClock();
        }

        public event EventHandler<ChannelMessageEventArgs> ChannelMessagePlayed;
        public event EventHandler<StoppedEventArgs> Stopped;
        public event EventHandler PlayingCompleted;
        public event EventHandler<ChasedEventArgs> Chased;

        public Sequence Sequence { get; set; }

        public SequencerClock Clock { get; private set; }

        /// <summary>
        /// In ticks. Set while playing, it lets go of the sounding notes and plays on from there.
        /// </summary>
        public int Position
        {
            get
            {
                lock (sync)
                {
                    return (int)position;
                }
            }
            set
            {
                lock (sync)
                {
                    position = value;
                    playedAtPosition = 0;
                    jumped = playing;
                }
                wake.Set();
            }
        }

        public void Continue()
        {
            lock (sync)
            {
                if (playing)
                    return;
                playing = true;
                jumped = true;
                int id = ++run;
                // The new thread joins the previous one before it plays, so a run stopped just
                // before raises its Stopped ahead of the new run's first event, and Continue
                // itself never blocks.
                Thread previous = thread;
                thread = new Thread(() => Play(id, previous)) { IsBackground = true };
                thread.Start();
            }
        }

        /// <summary>
        /// Ends playing and keeps Position; the playing thread then raises Stopped.
        /// </summary>
        public void Stop()
        {
            lock (sync)
            {
                if (!playing)
                    return;
                playing = false;
            }
            wake.Set();
        }

        private bool IsCurrent(int id)
        {
            return id == run && playing && !jumped;
        }

        private void Play(int id, Thread previous)
        {
            if (previous != null)
                previous.Join();
            // Events, length and division are read once per run, so a sequence loaded or cleared
            // later only takes effect in a run started after it. Sequence must be set before
            // Continue.
            IReadOnlyList<SequenceEvent> events = Sequence.Events;
            int length = Sequence.GetLength();
            double division = Sequence.Division;
            var sounding = new HashSet<(int Channel, int Note)>();
            Stopwatch clock = Stopwatch.StartNew();
            double last = 0;
            double tick = 0;
            int next = 0;
            while (true)
            {
                bool jump;
                int skip = 0;
                lock (sync)
                {
                    if (id != run || !playing)
                        break;
                    jump = jumped;
                    jumped = false;
                    if (jump)
                    {
                        tick = position;
                        skip = playedAtPosition;
                    }
                }
                double now = clock.Elapsed.TotalMilliseconds;
                double elapsed = now - last;
                last = now;
                if (jump)
                {
                    if (sounding.Count > 0)
                        Release(sounding);
                    next = Chase(events, tick, skip);
                    elapsed = 0;
                }

                bool current = true;
                // For example, from tick 0 with 100 ms elapsed at 500/480 ms per tick, time
                // reaches tick 96, so an event at tick 48 is due. Taking it subtracts 50 ms,
                // leaving 50 ms counted from tick 48.
                while (current && next < events.Count && events[next].AbsoluteTicks <= tick + elapsed / MillisecondsPerTick(division))
                {
                    SequenceEvent due = events[next++];
                    // Time past a tempo change is counted at the new tempo.
                    elapsed -= (due.AbsoluteTicks - tick) * MillisecondsPerTick(division);
                    tick = due.AbsoluteTicks;
                    lock (sync)
                    {
                        current = IsCurrent(id);
                        if (current)
                        {
                            playedAtPosition = tick == position ? playedAtPosition + 1 : 1;
                            position = tick;
                        }
                    }
                    if (current)
                        Raise(due, sounding);
                }
                tick = Math.Min(length, tick + elapsed / MillisecondsPerTick(division));

                bool completed = next == events.Count && tick >= length;
                lock (sync)
                {
                    // Position and the count move only with a raised event. After a Stop, an event
                    // taken from the list but not raised is therefore still played by the next
                    // Continue.
                    if (!current || !IsCurrent(id))
                        continue;
                    if (tick > position)
                    {
                        position = tick;
                        playedAtPosition = 0;
                    }
                    if (completed)
                        playing = false;
                }
                if (completed)
                {
                    PlayingCompleted?.Invoke(this, EventArgs.Empty);
                    break;
                }
                int nextTick = next < events.Count ? events[next].AbsoluteTicks : length;
                // An event 48 ticks ahead is 50 ms away at 500/480 ms per tick, so the sleep is
                // clamped to 10 ms; one 3 ticks ahead sleeps 3.125 ms. Stop and Position end the
                // sleep early through wake.
                wake.WaitOne(TimeSpan.FromMilliseconds(Math.Clamp((nextTick - tick) * MillisecondsPerTick(division), 0, LongestWaitMilliseconds)));
            }
            Release(sounding);
        }

        private double MillisecondsPerTick(double division)
        {
            // A tempo of 500000 and a division of 480 give 500 / 480, about 1.04 ms per tick; a
            // SpeedFactor of 2 doubles that and plays at half speed.
            return Clock.Tempo / 1000.0 / division * Clock.SpeedFactor;
        }

        private void Raise(SequenceEvent due, HashSet<(int Channel, int Note)> sounding)
        {
            ChannelMessage message = due.Message;
            if (message == null)
            {
                Clock.Tempo = due.Tempo;
                return;
            }
            // A NoteOn with velocity 0 counts as a NoteOff, as MIDI allows. A key struck twice is
            // held once and freed by one release.
            if (message.Command == ChannelCommand.NoteOn && message.Data2 > 0)
                sounding.Add((message.MidiChannel, message.Data1));
            else if (message.Command == ChannelCommand.NoteOn || message.Command == ChannelCommand.NoteOff)
                sounding.Remove((message.MidiChannel, message.Data1));
            ChannelMessagePlayed?.Invoke(this, new ChannelMessageEventArgs(message));
        }

        /// <summary>
        /// Sets the tempo in force at the tick and, after tick 0, raises Chased with the program
        /// changes and controller values in force there. Returns the index of the first event to
        /// play: the first at the tick, after the ones there that have played already.
        /// </summary>
        private int Chase(IReadOnlyList<SequenceEvent> events, double tick, int playedAtTick)
        {
            int next = 0;
            while (next < events.Count && events[next].AbsoluteTicks < tick)
                next++;
            next = Math.Min(events.Count, next + playedAtTick);

            int tempo = SequencerClock.DefaultTempo;
            // Keys keep the latest value per slot. On channel 0, controllers 7 and 10 have
            // separate keys, and a second controller 7 replaces the first. Program changes use 0
            // as the third part, so each channel keeps one.
            var inForce = new Dictionary<(int, ChannelCommand, int), ChannelMessage>();
            for (int i = 0; i < next; i++)
            {
                ChannelMessage message = events[i].Message;
                if (message == null)
                    tempo = events[i].Tempo;
                else if (message.Command == ChannelCommand.ProgramChange)
                    inForce[(message.MidiChannel, message.Command, 0)] = message;
                else if (message.Command == ChannelCommand.Controller)
                    inForce[(message.MidiChannel, message.Command, message.Data1)] = message;
            }
            Clock.Tempo = tempo;
            // At tick 0 every event before next also sits at tick 0 and was already raised at this
            // position, so only the tempo is reset. That reset also drops a tempo left over from
            // later in the song.
            if (tick > 0)
                Chased?.Invoke(this, new ChasedEventArgs(inForce.Values.ToList()));
            return next;
        }

        /// <summary>
        /// Raises Stopped with a NoteOff for each note still sounding.
        /// </summary>
        private void Release(HashSet<(int Channel, int Note)> sounding)
        {
            var messages = sounding.Select(note => new ChannelMessage(ChannelCommand.NoteOff, note.Channel, note.Note, 0)).ToList();
            sounding.Clear();
            Stopped?.Invoke(this, new StoppedEventArgs(messages));
        }
    }
}
