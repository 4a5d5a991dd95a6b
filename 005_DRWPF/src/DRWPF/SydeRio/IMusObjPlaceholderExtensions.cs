/*
 * Walks the parent chain and the dependants graph of IMusObjPlaceHolder objects, either climbing
 * parents while each meets the criteria or gathering every dependant breadth-first into one list.
 */
using ST.DRShared;
using System;
using System.Collections.Generic;
using System.Linq;

#nullable enable

namespace DRWPF.SydeRio
{
    public static class IMusObjPlaceholderExtensions
    {
        public static IMusObjPlaceHolder GetHighestLevelParent(this IMusObjPlaceHolder m, Func<IMusObjPlaceHolder, bool> criteria)
        {
            var parent = m.GetParent();
            if (parent == null || !criteria(parent))
            {
                return m;
            }
            else
            {
                var f = parent.GetHighestLevelParent(criteria);
                return f;
            }
        }

        public static List<IMusObjPlaceHolder> GetAllDependentsRecursive(this IMusObjPlaceHolder m)
        {
            List<IMusObjPlaceHolder> ls = new List<IMusObjPlaceHolder>(m.GetAllAOIDependants_NonMutual_Yield());

            // Count is re-read each pass, so appended items are visited too; Except keeps already
            // listed items out, so cycles end.
            for (int i = 0; i < ls.Count; i++)
            {
                var candidates = ls[i].GetAllAOIDependants_NonMutual_Yield().Except(ls);

                ls.AddRange(candidates);
            }

            return ls;

        }
    }
}
