// Stands in for the Sanford.Multimedia.Midi toolkit: a MIDI channel message.
namespace Sanford.Multimedia.Midi
{
    public enum ChannelCommand
    {
        NoteOff = 0x80,
        NoteOn = 0x90,
        Controller = 0xB0,
        ProgramChange = 0xC0
    }

    public class ChannelMessage
    {
        public ChannelMessage(ChannelCommand command, int midiChannel, int data1, int data2)
        {
            Command = command;
            MidiChannel = midiChannel;
            Data1 = data1;
            Data2 = data2;
        }

        public ChannelMessage(ChannelCommand command, int midiChannel, int data1)
            : this(command, midiChannel, data1, 0)
        {
        }

        public ChannelCommand Command { get; private set; }

        /// <summary>
        /// Counts from 0, so channel 10, the drums, is 9.
        /// </summary>
        public int MidiChannel { get; private set; }

        public int Data1 { get; private set; }
        public int Data2 { get; private set; }

        /// <summary>
        /// The message packed as the devices take it: status in the lowest byte, then the data.
        /// </summary>
        internal int ShortMessage
        {
            get { return (int)Command | MidiChannel | (Data1 << 8) | (Data2 << 16); }
        }

        /// <summary>
        /// Unpacks a short message, or returns null for one that is not a channel message.
        /// </summary>
        internal static ChannelMessage FromShortMessage(int message)
        {
            int command = message & 0xF0;
            if (command < 0x80 || command > 0xE0)
                return null;
            return new ChannelMessage((ChannelCommand)command, message & 0x0F, (message >> 8) & 0x7F, (message >> 16) & 0x7F);
        }
    }
}
