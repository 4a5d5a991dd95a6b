namespace DRWPF.SydeRio
{
    // Ported from the 005 copy of Musician_Silverlight (left out of the build): read by Section when joining barlines.
    public partial class Musician_Silverlight
    {
        /// <summary>
        /// Defines whether this system should connect 'barlines' (top barline marks) with the muso above it. Is set last thing when sequence is created, so we just use it.. yeah
        /// </summary>
        public bool ConnectBarlinesWithMusoAbove = false;
    }
}
