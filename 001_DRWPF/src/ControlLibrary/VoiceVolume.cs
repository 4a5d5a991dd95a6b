namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Volume levels the voice editor shows; VoiceSettings.Volume runs from 0 (muted) upward, 100
    /// being the default.
    /// </summary>
    public static class VoiceVolume
    {
        /// <summary>
        /// Muted: the volume toggle is shown checked (red).
        /// </summary>
        public const int Red = 0;
    }
}
