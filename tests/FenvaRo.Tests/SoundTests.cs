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
            // Made without its field initialisers: its List<PlayWriter> needs PlayWriter, which
            // Mono can't set up once another test has failed to load Voice. The gate is the
            // first thing TogglePlay does, before any field is read.
            var midi = (MidiOutManager)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(MidiOutManager));
            Assert.Throws<ArgumentException>(() => midi.TogglePlay(new Location_Doc_Short(), 0, 1, true));
        }
    }
}
