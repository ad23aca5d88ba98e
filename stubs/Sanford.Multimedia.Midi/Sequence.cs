// Stands in for the Sanford.Multimedia.Midi toolkit: a MIDI file read with NAudio.Midi into one
// list of timed events, in the order they play.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using NAudio.Midi;

namespace Sanford.Multimedia.Midi
{
    /// <summary>
    /// A channel message, or a tempo in microseconds per quarter note, at its tick.
    /// </summary>
    public class SequenceEvent
    {
        public SequenceEvent(int absoluteTicks, ChannelMessage message, int tempo)
        {
            AbsoluteTicks = absoluteTicks;
            Message = message;
            Tempo = tempo;
        }

        public int AbsoluteTicks { get; private set; }

        /// <summary>
        /// Null for a tempo event.
        /// </summary>
        public ChannelMessage Message { get; private set; }

        public int Tempo { get; private set; }
    }

    public class Sequence : IDisposable
    {
        private const int DefaultDivision = 480;

        private readonly BackgroundWorker loader = new BackgroundWorker { WorkerReportsProgress = true };
        private int length;

        public Sequence()
        {
            Clear();
            loader.DoWork += Load;
            loader.ProgressChanged += (sender, e) => LoadProgressChanged?.Invoke(this, e);
            loader.RunWorkerCompleted += HandleLoaded;
        }

        public event ProgressChangedEventHandler LoadProgressChanged;
        public event EventHandler<AsyncCompletedEventArgs> LoadCompleted;

        public int Format { get; set; }

        /// <summary>
        /// Ticks per quarter note.
        /// </summary>
        public int Division { get; private set; }

        /// <summary>
        /// Replaced whole by a load or Clear, never changed in place, so a player may keep it.
        /// </summary>
        public IReadOnlyList<SequenceEvent> Events { get; private set; }

        /// <summary>
        /// The tick of the last event; 0 while empty or loading.
        /// </summary>
        public int GetLength()
        {
            return length;
        }

        public void Clear()
        {
            Division = DefaultDivision;
            Events = new SequenceEvent[0];
            length = 0;
        }

        /// <summary>
        /// Reads the file in the background; the events are raised on the calling
        /// SynchronizationContext.
        /// </summary>
        public void LoadAsync(string fileName)
        {
            loader.RunWorkerAsync(fileName);
        }

        public void Dispose()
        {
            loader.Dispose();
        }

        private void Load(object sender, DoWorkEventArgs e)
        {
            var file = new MidiFile((string)e.Argument, false);
            var events = new List<SequenceEvent>();
            int end = 0;
            for (int track = 0; track < file.Tracks; track++)
            {
                foreach (MidiEvent fileEvent in file.Events[track])
                {
                    int tick = (int)fileEvent.AbsoluteTime;
                    end = Math.Max(end, tick);
                    var tempo = fileEvent as TempoEvent;
                    ChannelMessage message = ChannelMessage.FromShortMessage(fileEvent.GetAsShortMessage());
                    if (tempo != null)
                        events.Add(new SequenceEvent(tick, null, tempo.MicrosecondsPerQuarterNote));
                    else if (message != null)
                        events.Add(new SequenceEvent(tick, message, 0));
                }
                loader.ReportProgress((track + 1) * 100 / file.Tracks);
            }
            // OrderBy is stable: events at one tick keep their order within and across tracks.
            e.Result = Tuple.Create(file.DeltaTicksPerQuarterNote, events.OrderBy(x => x.AbsoluteTicks).ToArray(), end);
        }

        private void HandleLoaded(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                var loaded = (Tuple<int, SequenceEvent[], int>)e.Result;
                Division = loaded.Item1;
                Events = loaded.Item2;
                length = loaded.Item3;
            }
            LoadCompleted?.Invoke(this, new AsyncCompletedEventArgs(e.Error, false, null));
        }
    }
}
