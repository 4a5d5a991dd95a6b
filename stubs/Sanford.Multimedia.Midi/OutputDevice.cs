// Stand-in for the Sanford.Multimedia.Midi library (a modified fork of the C# MIDI Toolkit),
// holding only what this program calls: a MIDI output device. This is a plain stand-in: there is
// one device, and it accepts every message without sounding it.
using System;

namespace Sanford.Multimedia
{
    public class DeviceException : Exception
    {
        public int ErrorCode { get; }

        public DeviceException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}

namespace Sanford.Multimedia.Midi
{
    public class OutputDeviceException : DeviceException
    {
        public OutputDeviceException(int errorCode, string message) : base(errorCode, message) { }
    }

    public struct MidiOutCaps
    {
        public string name;
    }

    public class OutputDevice : IDisposable
    {
        private const int BadDeviceId = 2;

        public static int DeviceCount => 1;

        public static MidiOutCaps GetDeviceCapabilities(int deviceID)
        {
            Check(deviceID);
            return new MidiOutCaps { name = "Stand-in MIDI output" };
        }

        public OutputDevice(int deviceID)
        {
            Check(deviceID);
        }

        private static void Check(int deviceID)
        {
            if (deviceID < 0 || deviceID >= DeviceCount)
            {
                throw new OutputDeviceException(BadDeviceId, "The specified device identifier is out of range.");
            }
        }

        public void Send(ChannelMessage message) { }

        /// <summary>The fork's second argument is passed as true by every caller; its meaning
        /// does not show in them, and the stand-in does not use it.</summary>
        public void Send(int message, bool flag) { }

        public void Dispose() { }
    }
}
