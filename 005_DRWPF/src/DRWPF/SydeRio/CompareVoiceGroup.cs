/*
 * Orders voices, or music objects by their parent voice, first by musician number and then by
 * voice group. When both voices have group -1, the voice number breaks the tie.
 */
using System.Collections.Generic;

namespace DRWPF.SydeRio
{
    public class CompareVoiceGroup : IComparer<Voice>, IComparer<MusObj>
    {
        public int Compare(Voice a, Voice b)
        {
            return  CompareStatic(a, b);
        }
        public int Compare(MusObj a, MusObj b)
        {
            return CompareStatic(a, b);
        }
        public static int CompareStatic(MusObj a,MusObj b)
        {
            // Reaches through ParentBar.parentVoice without null checks, so both objects must sit
            // in a bar that has a voice.
            return CompareStatic(a.ParentBar.parentVoice, b.ParentBar.parentVoice);
        }
        public static int CompareStatic(Voice a, Voice b)
        {
            int retval;
            retval = a.ParentMuso.MusicianNumber.CompareTo(b.ParentMuso.MusicianNumber);
            if (retval == 0)
            {
                if (a.VoiceGroup == -1 && b.VoiceGroup == -1)
                {
                    retval = a.VoiceNumber.CompareTo(b.VoiceNumber);
                }
                else
                {
                    // When only one voice has group -1, that -1 still takes part in the
                    // comparison, which puts it ahead of any non-negative group.
                    retval = a.VoiceGroup.CompareTo(b.VoiceGroup);
                }
            }

            return retval;

        }
    }
}
