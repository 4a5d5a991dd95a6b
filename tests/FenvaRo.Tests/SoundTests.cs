using System;
using DRWPF.Sound;
using DRWPF.SydeRio;
using Xunit;

namespace FenvaRo.Tests
{
    /// <summary>
    /// MIDI playback (001 Sound). Export and playback turn a Voice's bars into messages, and Mono
    /// cannot load Voice (its VoiceEditorControl2 field needs PresentationFramework), nor Bar,
    /// MusObj or the writers that hold one; so only the recording gate, checked before any of
    /// them, is run here.
    /// </summary>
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
