/*
 * Holds one settable callback that takes a Section and a Bar; it stays null until GRSetUp assigns
 * it.
 */
using System;
using System.Linq;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// Generates Methods Lookup
    /// </summary>
    public static class GR
    {
        public static Action<Section, Bar> BarVRGenerator;

        public static void GRSetUp(Action<Section, Bar> BarVRGeneratorAndAttacher)
        {
            BarVRGenerator = BarVRGeneratorAndAttacher;
        }
    }
}
