// Stands in for the Sanford.Multimedia.Midi toolkit: the arguments of its events.
using System;
using System.Collections.Generic;

namespace Sanford.Multimedia.Midi
{
    public class ChannelMessageEventArgs : EventArgs
    {
        public ChannelMessageEventArgs(ChannelMessage message)
        {
            Message = message;
        }

        public ChannelMessage Message { get; private set; }
    }

    /// <summary>
    /// The program changes and controller values in force where playing starts.
    /// </summary>
    public class ChasedEventArgs : EventArgs
    {
        public ChasedEventArgs(ICollection<ChannelMessage> messages)
        {
            Messages = messages;
        }

        public ICollection<ChannelMessage> Messages { get; private set; }
    }

    /// <summary>
    /// The messages that let go of the notes still sounding when playing stopped.
    /// </summary>
    public class StoppedEventArgs : EventArgs
    {
        public StoppedEventArgs(ICollection<ChannelMessage> messages)
        {
            Messages = messages;
        }

        public ICollection<ChannelMessage> Messages { get; private set; }
    }

    public class SysExMessageEventArgs : EventArgs
    {
    }
}
