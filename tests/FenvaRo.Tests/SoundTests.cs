using System;
using DRWPF.Sound;
using DRWPF.SydeRio;
using Xunit;

namespace FenvaRo.Tests
{
    /// <summary>
    /// MIDI export and playback (001 Sound).
    /// </summary>
    [Collection("Session")]
    public class SoundTests
    {
        [Fact]
        public void RecordingIsRefusedInThisEdition()
        {
            // As the start has it, an error logger is registered before MidiOutManager is made.
            if (DRWPF.HighLevel.RegisteredManagers.instance.TryGetManager<ST.HighLevel.IErrorLogger>() == null)
                DRWPF.HighLevel.RegisteredManagers.instance.Register<ST.HighLevel.IErrorLogger>(new DRWPF.HighLevel.ErrorLogger(null));
            Assert.Throws<ArgumentException>(() => new MidiOutManager().TogglePlay(new Location_Doc_Short(), 0, 1, true));
        }
    }
}
