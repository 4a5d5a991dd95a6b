/*
 * Builds a MIDI sequence from the loaded section's music and lets the user save it to a file.
 * GenerateMidi computes a repeat map from the first part's bars, derives a tempo map from it, and
 * writes one track per voice into the shared field s. On success a message window is shown whose
 * callback is SaveMidiFile, which writes s to the chosen file. Generation failures are logged and
 * reported to the user. An exception type and an IAsyncResult holder that disposes its wait handle
 * are also defined.
 */
using S = Sanford.Multimedia.Midi;
using System;
using DRWPF.ControlLibrary;
using DRWPF.SydeRio;
using System.Collections.Generic;
using System.Windows;
using DRWPF.HighLevel;
using Sanford.Multimedia.Midi;
using System.Threading;
using System.Runtime.CompilerServices;
using DRWPF.Sound;
using System.IO;
using System.Diagnostics.CodeAnalysis;

namespace DRWPF.Sound
{
    public class TimerStartException : System.ApplicationException
    {
        public TimerStartException(string message) : base(message) { }
    }

    public class MidiGenerator
    {
        S.Sequence s;

        public void GenerateMidi()
        {
            // Covers bar 0 up to the bar count of the first music entry's first part, with 1
            // passed as noRepeats.
            GenerateMidi(0, Session.SessionCurrent.LoadedSection.Music[0].Music[0].Bars.Count, 1);
        }

        public void GenerateMidi(int firstBar, int endingBarNumberExclusive, int noRepeats)
        {
            try
            {
                GenerateMidi_Inner(firstBar, endingBarNumberExclusive, noRepeats); //Sets up a MIDI Sequence, which is then storeds in the class variable this.s
                ChildWindowHelper.Show(new MessageWindow("Finished", "Your MIDI file has successfully been created. Press OK to save"),
                    SaveMidiFile
                    );
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError_NonFatal_OBSELETE(ex, false, true);
                ChildWindowHelper.ShowMessageWindow("Create MIDI Failed", "A MIDI file could not be created");
            }
        }

        private List<TrackGenerator> GenerateMidi_Inner(int firstBar, int endingBarNumberExclusive, int noRepeats) //Sets up a MIDI Sequence, which is then storeds in the class variable this.s
        {
            // Disposes any earlier sequence so it is not left open when a new one replaces it.
            if (s != null)
                s.Dispose();

            Section sec = Session.SessionCurrent.LoadedSection;

            // The repeat map must be built first because the tempo map is derived from it; every
            // TrackGenerator then shares both maps.
            List<int> repeatMap = TrackWriter_Base.GenerateMap_Repeats(sec.Music[0].Music[0], firstBar, endingBarNumberExclusive);
            SortedDictionary<float, int> tempoMap = TrackWriter_Base.GenerateMap_Tempo(repeatMap, sec);

            var trackGenerators = new List<TrackGenerator>();
            s = new S.Sequence();
            foreach (var voice in sec.GetAllVoices_Ienum())

            {
                var tv = new TrackGenerator(voice, tempoMap, repeatMap);
                S.Track track = tv.WriteTrack(noRepeats);
                s.Add(track);
                trackGenerators.Add(tv);
            }
            return trackGenerators;
        }

        public void SaveMidiFile()
        {
            Microsoft.Win32.SaveFileDialog sfd = IOManager.GetSaveFileDialog();
            sfd.DefaultExt = ".mid";
            // With an initial directory of C:\Music and a last known name of Song, this gives
            // C:\Music\Song; with no directory, it is just the name.
            sfd.FileName = (string.IsNullOrEmpty(sfd.InitialDirectory) ? "" : sfd.InitialDirectory + "\\") + Session.SessionCurrent.Doc.LastKnownFileName; //Default file name
            sfd.Filter = "MIDI Files (*.mid;*.midi)|*.mid;*.midi|All Files |*.*"; //Filter files by extension
            if (sfd.ShowDialog() == true)
            {

                try
                {
                    using (System.IO.Stream os = sfd.OpenFile())
                    {
                        s.Save(os);
                    }
                    s.Dispose();
                }
                catch
                {
                    // The retry window calls this method again, and s is not disposed here, so the
                    // same sequence can still be saved.
                    ChildWindowHelper.Show(new MessageWindow("Save Failed", "The file could not be saved.\nIf the file is open in another program, close that program and try again"), SaveMidiFile);
                }
            }
            else
            {
                // Cancelling the dialog disposes the sequence without writing it.
                s.Dispose();
            }
        }
    }

    class MidiOutAsyncResult : System.IDisposable, IAsyncResult
    {
        // Internal use only

        public object AsyncState { get; set; }

        public WaitHandle AsyncWaitHandle { get; set; }

        public bool CompletedSynchronously { get; set; }

        public bool IsCompleted { get; set; }

        /// <summary>
        /// This is an explicit interface implementation, so it can only be called through an
        /// IDisposable reference.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (AsyncWaitHandle != null)
            {
                AsyncWaitHandle.Dispose();
            }
        }
    }
}
