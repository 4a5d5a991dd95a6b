namespace DRWPF.ControlLibrary
{
    using System.Linq;
    using System.Windows;
    using DRWPF.SydeRio;
    using DRWPF.HighLevel;

    /// <summary>
    /// The zoom ladder, the editor lookup and the bubbling link to the page that hosts the control.
    /// </summary>
    public partial class MainControl
    {
        /// <summary>
        /// The steps ZoomIn and ZoomOut move between, in rising order; the zoom starts at 1, which
        /// is one of them.
        /// </summary>
        private static readonly double[] zoomLevels = { 0.5, 0.625, 0.75, 0.875, 1, 1.25, 1.5, 1.75, 2, 2.5, 3 };

        private static double zoom = 1;

        /// <summary>
        /// The editor shown for the musician, or null when the musician is scrolled out of view
        /// and has no editor.
        /// </summary>
        public MusicianEditor GetMusoEditor(Musician_Silverlight muso)
        {
            return generator_editors.RealisedItems.FirstOrDefault(a => a.Key == muso).Value;
        }

        /// <summary>
        /// Scrolls the music so the bar (by number) is at the left edge of the view. selectBar
        /// (Go To Bar) also selects that bar in every voice; playback scrolls without selecting.
        /// </summary>
        public void ScrollToBar(int barNumber, bool selectBar)
        {
            Voice[] voices = Session.SessionCurrent.LoadedSection.GetAllVoices().ToArray();
            sb_Horiz.Value = voices[0].VR_Display.LeftPositions_LastCalculated.ElementAt(barNumber);
            if (selectBar)
                ModeManager.SetSelected_Bar(voices.Select(a => a.VR_Display.GetItemsAsBar().ElementAt(barNumber).VR));
        }

        private bool StartBarPickerMode(BarPickerMode newMode, bool multipleClicksAllowed)
        {
            // Without a level given, the mode's end is recorded at the level it falls back on
            // when none was set.
            return StartBarPickerMode(newMode, multipleClicksAllowed, UndoLevel.NotUndoable);
        }

        private bool StartBeatPickerMode(BeatPickerMode bpm)
        {
            return StartBeatPickerMode(bpm, false);
        }

        /// <summary>
        /// The first ancestor in the visual tree that takes part in bubbling (the main page).
        /// </summary>
        public IBubbleGetParent GetBubbleParent()
        {
            return this.GetFirstParentOfType_AnyType<IBubbleGetParent>(true) as IBubbleGetParent;
        }

        /// <summary>
        /// Requests from the voices and bars are not handled here: they bubble on to the parent.
        /// </summary>
        public void HandleBubbledEvent(object sender, RoutedEventArgsCustom<IBubbleGetParent, ActionRequest> args)
        {
        }
    }
}
