using System;
using System.Collections.Generic;

namespace DRWPF.ControlLibrary
{
    public static partial class DependantsExtensionMethods
    {
        /// <summary>
        /// GetAllDeps for a visual representation, whose dependants are visual representations of
        /// any kind.
        /// </summary>
        public static List<VR_MusObj> GetAllDeps(this VR_MusObj me, Func<VR_MusObj, IEnumerable<VR_MusObj>> getDependants)
        {
            return GetAllDeps<VR_MusObj>(me, getDependants);
        }

        public static void TrickleDown(this VR_MusObj me, Action<VR_MusObj> act, Func<VR_MusObj, IEnumerable<VR_MusObj>> getDependants)
        {
            TrickleDown<VR_MusObj>(me, act, getDependants);
        }
    }
}
