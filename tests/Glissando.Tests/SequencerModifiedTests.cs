/*
 * Tests SequencerModified against real MIDI files. WriteFile exports a file with NAudio to a
 * temporary path, Load loads it into a Sanford Sequence and gives it to the sequencer, and each
 * test then starts playback with Continue. The ChannelMessagePlayed, PlayingCompleted and Stopped
 * events fill the shared list and TaskCompletionSources that the tests await, each wait limited to
 * ten seconds. NAudio channels count from 1 and Sanford channels from 0, so channel 1 is reported
 * as 0 and channel 10 as 9.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NAudio.Midi;
using Sanford.Multimedia.Midi;
using Xunit;

namespace Glissando.Tests
{
    public class SequencerModifiedTests : IDisposable
    {
        private const int Division = 96;
        private readonly string path = Path.GetTempFileName();
        private readonly SequencerModified sequencer = new SequencerModified();
        private readonly List<string> played = new List<string>();
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting test code from running inside the
        /// sequencer's event handler when the result is set.
        /// </summary>
        private readonly TaskCompletionSource<bool> completed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Not readonly, because the stop test makes a new one to await the second Stopped event.
        /// </summary>
        private TaskCompletionSource<List<string>> stopped = new TaskCompletionSource<List<string>>(TaskCreationOptions.RunContinuationsAsynchronously);

        public SequencerModifiedTests()
        {
            sequencer.ChannelMessagePlayed += (sender, e) => played.Add(Describe(e.Message));
            sequencer.PlayingCompleted += (sender, e) => completed.SetResult(true);
            // Stopped carries the messages sent on stopping, such as note-offs for notes still
            // held.
            sequencer.Stopped += (sender, e) => stopped.SetResult(e.Messages.Select(Describe).ToList());
        }

        public void Dispose()
        {
            // GetTempFileName creates the file, so it is deleted after every test, even one that
            // never wrote to it.
            File.Delete(path);
        }

        private static string Describe(ChannelMessage message)
        {
            return string.Format("{0} {1} {2} {3}", message.Command, message.MidiChannel, message.Data1, message.Data2);
        }

        /// <summary>
        /// Writes a format 1 file: the tempos in track 0, the rest in track 1; at 100000
        /// microseconds a quarter note, 96 ticks last a tenth of a second.
        /// </summary>
        private void WriteFile(int length, params NAudio.Midi.MidiEvent[] events)
        {
            var collection = new MidiEventCollection(1, Division);
            collection.AddTrack();
            collection.AddTrack();
            // The tempo at tick 0 sets the speed whenever a test adds no other tempo event.
            collection.AddEvent(new TempoEvent(100000, 0), 0);
            foreach (NAudio.Midi.MidiEvent midiEvent in events)
                collection.AddEvent(midiEvent, midiEvent is TempoEvent ? 0 : 1);
            // Both tracks end at the given tick, so the sequence length equals length; 96 in these
            // tests.
            collection.AddEvent(new MetaEvent(MetaEventType.EndTrack, 0, length), 0);
            collection.AddEvent(new MetaEvent(MetaEventType.EndTrack, 0, length), 1);
            // PrepareForExport readies the collection for export, which MidiFile.Export requires.
            collection.PrepareForExport();
            MidiFile.Export(path, collection);
        }

        private static NAudio.Midi.MidiEvent Note(int tick, int channel, MidiCommandCode command, int note, int velocity)
        {
            return new NoteEvent(tick, channel, command, note, velocity);
        }

        /// <summary>
        /// Loads and hands on the sequence as MainViewModel does.
        /// </summary>
        private async Task<AsyncCompletedEventArgs> Load(Sequence sequence)
        {
            var loaded = new TaskCompletionSource<AsyncCompletedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The format, position and sequencer assignment are set before loading begins.
            sequence.Format = 1;
            sequencer.Position = 0;
            sequencer.Sequence = sequence;
            // The handler is attached before LoadAsync so that a load that ends quickly still sets
            // the result.
            sequence.LoadCompleted += (sender, e) => loaded.SetResult(e);
            sequence.LoadAsync(path);
            // WaitAsync throws a TimeoutException if the load never reports back within ten
            // seconds.
            return await loaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        [Fact]
        public async Task PlaysTheFileInOrderThenCompletes()
        {
            WriteFile(96,
                Note(0, 1, MidiCommandCode.NoteOn, 60, 100),
                Note(24, 10, MidiCommandCode.NoteOn, 36, 90),
                Note(48, 1, MidiCommandCode.NoteOff, 60, 0),
                Note(72, 10, MidiCommandCode.NoteOn, 36, 0));
            var sequence = new Sequence();
            Assert.Null((await Load(sequence)).Error);
            Assert.Equal(96, sequence.GetLength());
            Assert.Equal(Division, sequence.Division);

            sequencer.Continue();
            await completed.Task.WaitAsync(TimeSpan.FromSeconds(10));

            // The messages come in file order; a NoteOn with velocity 0 is reported as a NoteOn,
            // not converted to a NoteOff.
            Assert.Equal(new[] { "NoteOn 0 60 100", "NoteOn 9 36 90", "NoteOff 0 60 0", "NoteOn 9 36 0" }, played);
            // After completion the position rests at the end, tick 96.
            Assert.Equal(96, sequencer.Position);
        }

        [Fact]
        public async Task StopLetsGoOfTheNoteAndContinueGoesOnFromThere()
        {
            WriteFile(96,
                Note(24, 1, MidiCommandCode.NoteOn, 60, 100),
                Note(48, 1, MidiCommandCode.NoteOff, 60, 0),
                Note(72, 1, MidiCommandCode.NoteOn, 62, 100),
                Note(84, 1, MidiCommandCode.NoteOff, 62, 0));
            await Load(new Sequence());
            sequencer.ChannelMessagePlayed += (sender, e) =>
            {
                // Stops playback on the first note, at tick 24, while that note is still sounding.
                if (e.Message.Data1 == 60 && e.Message.Command == ChannelCommand.NoteOn)
                    sequencer.Stop();
            };

            sequencer.Continue();
            // On stopping, the sequencer sends a note-off for the held note 60 and stays at tick
            // 24.
            Assert.Equal(new[] { "NoteOff 0 60 0" }, await stopped.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal(24, sequencer.Position);
            sequencer.Stop();

            stopped = new TaskCompletionSource<List<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
            sequencer.Continue();
            await completed.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // The test expects a second Stopped event after completion, with no messages, since no
            // note is held at the end.
            Assert.Empty(await stopped.Task.WaitAsync(TimeSpan.FromSeconds(10)));

            // Continuing from tick 24 does not send the note at 24 again, so each message appears
            // once.
            Assert.Equal(new[] { "NoteOn 0 60 100", "NoteOff 0 60 0", "NoteOn 0 62 100", "NoteOff 0 62 0" }, played);
        }

        [Fact]
        public async Task PlayingFromALaterPositionChasesWhatIsInForceThere()
        {
            WriteFile(96,
                new PatchChangeEvent(0, 1, 5),
                new ControlChangeEvent(10, 1, MidiController.MainVolume, 100),
                new PatchChangeEvent(24, 1, 7),
                new TempoEvent(200000, 30),
                Note(72, 1, MidiCommandCode.NoteOn, 60, 100),
                Note(84, 1, MidiCommandCode.NoteOff, 60, 0));
            await Load(new Sequence());
            List<string> chased = null;
            int tempo = 0;
            sequencer.Chased += (sender, e) =>
            {
                // Sorting makes the comparison independent of the order in which the chased
                // messages are sent.
                chased = e.Messages.Select(Describe).OrderBy(x => x).ToList();
                tempo = sequencer.Clock.Tempo;
            };

            // At tick 60 the later program 7 has replaced program 5, volume 100 from tick 10 still
            // holds, and the tempo from tick 30 is in force.
            sequencer.Position = 60;
            sequencer.Continue();
            await completed.Task.WaitAsync(TimeSpan.FromSeconds(10));

            // Controller 7 is main volume; only the latest program change per channel is chased.
            Assert.Equal(new[] { "Controller 0 7 100", "ProgramChange 0 7 0" }, chased);
            // The Chased handler reads the clock tempo while the event is raised; the tempo set at
            // tick 30 is then 200000.
            Assert.Equal(200000, tempo);
            // Events before tick 60 are chased, not played, so only the note after that point is
            // heard.
            Assert.Equal(new[] { "NoteOn 0 60 100", "NoteOff 0 60 0" }, played);
        }

        [Fact]
        public async Task AFileThatIsNotMidiEndsTheLoadWithAnError()
        {
            File.WriteAllText(path, "not a MIDI file");
            var sequence = new Sequence();

            // The load failure arrives as an Error in LoadCompleted rather than as a thrown
            // exception, and leaves the sequence empty.
            Assert.NotNull((await Load(sequence)).Error);
            Assert.Equal(0, sequence.GetLength());
        }
    }
}
