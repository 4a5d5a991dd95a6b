using DRWPF.SydeRio;

namespace DRWPF.Sound
{
    /// <summary>
    /// A note, rest or mark of the score together with where it falls in the playback: beats since
    /// the playback (or the written track) started, with bars laid out in the order of the bar map.
    /// </summary>
    public class TimingWrapper<T> where T : MusObj
    {
        internal T M;
        internal float BeatsSincePlaybackStart;

        internal TimingWrapper(T m, float beatsSincePlaybackStart)
        {
            M = m;
            BeatsSincePlaybackStart = beatsSincePlaybackStart;
        }
    }
}
