/*
 * Names percussion sounds by fixed integer values in two runs, 27 through 34 and 82 through 88,
 * leaving 35 to 81 unnamed.
 */
namespace DRWPF.Sound
{
    public enum PercussionPitches_GM2
    {
        HighQ = 27,
        Slap = 28,
        ScratchPush = 29,
        ScratchPull = 30,
        Sticks = 31,
        SquareClick = 32,
        MetronomeClick = 33,
        MetronomeBell = 34,

        Shaker = 82,
        JingleBell = 83,
        BellTree = 84,
        Castanets = 85,
        MuteSurdo = 86,
        OpenSurdo = 87,
        Applause = 88,
    }
}
