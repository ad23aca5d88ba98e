// Stands in for the Sanford.Multimedia.Midi toolkit: the Windows MIDI devices, opened through
// NAudio.WinMM.
using System;
using System.Threading;
using NAudio.Midi;

namespace Sanford.Multimedia.Midi
{
    /// <summary>
    /// Here the structure carries only the product name, as does MidiOutCaps; the toolkit's
    /// capability structures also hold the manufacturer and product IDs and the driver version.
    /// </summary>
    public struct MidiInCaps
    {
        public string name;
    }

    public struct MidiOutCaps
    {
        public string name;
    }

    public class InputDevice
    {
        private readonly MidiIn device;
        private readonly SynchronizationContext context;

        /// <summary>
        /// Messages are raised on the SynchronizationContext that opens the device.
        /// </summary>
        public InputDevice(int deviceID)
        {
            context = SynchronizationContext.Current;
            device = new MidiIn(deviceID);
            device.MessageReceived += HandleMessageReceived;
        }

        public event EventHandler<ChannelMessageEventArgs> ChannelMessageReceived;

        public static int DeviceCount
        {
            get { return MidiIn.NumberOfDevices; }
        }

        public static MidiInCaps GetDeviceCapabilities(int deviceID)
        {
            return new MidiInCaps { name = MidiIn.DeviceInfo(deviceID).ProductName };
        }

        public void StartRecording()
        {
            device.Start();
        }

        public void Close()
        {
            device.Dispose();
        }

        private void HandleMessageReceived(object sender, MidiInMessageEventArgs e)
        {
            ChannelMessage message = ChannelMessage.FromShortMessage(e.RawMessage);
            if (message == null)
                return;
            if (context == null)
                Raise(message);
            else
                context.Post(state => Raise(message), null);
        }

        private void Raise(ChannelMessage message)
        {
            EventHandler<ChannelMessageEventArgs> handler = ChannelMessageReceived;
            if (handler != null)
                handler(this, new ChannelMessageEventArgs(message));
        }
    }

    public class OutputDevice
    {
        private readonly MidiOut device;

        public OutputDevice(int deviceID)
        {
            device = new MidiOut(deviceID);
        }

        public static int DeviceCount
        {
            get { return MidiOut.NumberOfDevices; }
        }

        public static MidiOutCaps GetDeviceCapabilities(int deviceID)
        {
            return new MidiOutCaps { name = MidiOut.DeviceInfo(deviceID).ProductName };
        }

        public void Send(ChannelMessage message)
        {
            device.Send(message.ShortMessage);
        }

        public void Close()
        {
            device.Dispose();
        }
    }
}
