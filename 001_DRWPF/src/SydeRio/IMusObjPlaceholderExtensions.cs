/*
 * Walks IMusObjPlaceHolder relations, either climbing parents while a predicate holds or gathering
 * dependants transitively.
 */
using System.Collections.Generic;
using System.Linq;

namespace DRWPF.SydeRio {
    public static class IMusObjPlaceholderExtensions {
        public static IMusObjPlaceHolder GetHighestLevelParent(this IMusObjPlaceHolder m, System.Func<IMusObjPlaceHolder, bool> criteria) {
            IMusObjPlaceHolder parent = m.GetParent();
            // Stops at the first null or failing parent, so m itself is returned when its
            // immediate parent fails.
            if (null == parent || !criteria(parent))
                return m;
            return parent.GetHighestLevelParent(criteria);
        }
        public static List<IMusObjPlaceHolder> GetAllDependentsRecursive(this IMusObjPlaceHolder m) {
            List<IMusObjPlaceHolder> temp = new List<IMusObjPlaceHolder>(m.GetAllAOIDependants_NonMutual_Yield());
            // The list grows while it is being scanned, so newly added dependants are visited too.
            // Except skips entries already collected, which ends cycles.
            for (int i = 0; i < temp.Count; i++) {
                IEnumerable<IMusObjPlaceHolder> othersDependants = temp[i].GetAllAOIDependants_NonMutual_Yield().Except(temp);
                temp.AddRange(othersDependants);
            }
            return temp;
        }
    }
}
