/*
 * Pairs data items with reusable controls across repeated generation passes. During a pass,
 * GetOrGenerateNext is called for each item to show. An item that is already realised keeps its
 * control; otherwise a control is popped from the recycled stack or newly constructed, then
 * attached to the item. FinishGeneration then recycles every realised item not requested during
 * the pass, detaching and pooling its control, and clears the record for the next pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
    public class ItemControlGenerator<TControl, TClass> where TControl : IRecyclable<TClass>, new()
    {
        private System.Action<TControl> OnItemGenerated;
        private System.Action<KeyValuePair<TClass, TControl>> OnItemRecycled;
        public IEnumerable<KeyValuePair<TClass, TControl>> RealisedItems { get { return realised.AsEnumerable(); } }
        /// <summary>
        /// Maps each realised item to the single control attached to it, with keys compared through
        /// Equals.
        /// </summary>
        private readonly Dictionary<TClass, TControl> realised = new Dictionary<TClass, TControl>(new LambdaComparer<TClass>(
            delegate(TClass a, TClass b)
            {
                return a.Equals(b);
            }));
        /// <summary>
        /// Detached controls waiting for reuse; the most recently recycled control is reused first.
        /// </summary>
        private readonly Stack<TControl> recycled = new Stack<TControl>();
        private readonly List<TClass> givenContainer = new List<TClass>();
        /// <summary>
        /// When false, nothing is recorded, so FinishGeneration recycles every realised item.
        /// </summary>
        public bool RecordItemsGivenContainer = true;

        public ItemControlGenerator(System.Action<KeyValuePair<TClass, TControl>> DoWhenItemRecycledOrNull = null)
        {
            OnItemRecycled = DoWhenItemRecycledOrNull;
        }
        
        public ItemControlGenerator(System.Action<TControl> DoWhenItemFirstCreatedOrNull, System.Action<KeyValuePair<TClass, TControl>> DoWhenItemRecycledOrNull)
        {
            OnItemGenerated = DoWhenItemFirstCreatedOrNull;
            OnItemRecycled = DoWhenItemRecycledOrNull;
        }

        public KeyValuePair<TClass, TControl>[] FinishGeneration()
        {
            // Collects realised items not requested since the last finish; for example, realised
            // {A,B,C} with given {A,C} recycles B. ToArray runs first because Recycle removes
            // entries from the dictionary being queried.
            KeyValuePair<TClass, TControl>[] toRemove = (from a in realised where !givenContainer.Contains(a.Key, new LambdaComparer<TClass>((c,d)=>c.Equals(d))) select a).ToArray();
            Recycle(toRemove);
            givenContainer.Clear();
            return toRemove;
        }

        private void Recycle(IEnumerable<KeyValuePair<TClass, TControl>> toRecycle)
        {
            foreach (KeyValuePair<TClass, TControl> k in toRecycle)
                Recycle(k);
        }
        internal void Recycle(TClass tc)
        {
            // First throws if tc is not currently realised.
            Recycle(realised.First(a => a.Key.Equals(tc)));
        }
        private void Recycle(KeyValuePair<TClass, TControl> cur)
        {
            // Removed from realised before the control is pooled, so asking for this item again
            // gives it a control through the recycle path.
            realised.Remove(cur.Key);
            cur.Value.Detach();
            recycled.Push(cur.Value);
            if (OnItemRecycled != null)
                OnItemRecycled(cur);
        }

        public KeyValuePair<TClass, TControl>[] RecycleAll()
        {
            KeyValuePair<TClass, TControl>[] pairs = realised.ToArray();
            Recycle(pairs);
            return pairs;
        }

        /// <summary>
        /// The out value is false only when the item already had a control and true for both pooled
        /// and new controls. OnItemGenerated runs only for brand-new controls, before Attach.
        /// </summary>
        public TControl GetOrGenerateNext(TClass contents, out bool newlyCreatedOrReused)
        {
            TControl newTControl;
            if (realised.ContainsKey(contents))
            {
                newlyCreatedOrReused = false;
                newTControl = realised[contents];
            }
            else
            {
                newlyCreatedOrReused = true;
                TControl recyclingVal;
                if (recycled.Any())
                    recyclingVal = recycled.Pop();
                else
                {
                    recyclingVal = new TControl();
                    if (OnItemGenerated != null)
                        OnItemGenerated(recyclingVal);
                }
                realised.Add(contents, recyclingVal);
                newTControl = recyclingVal;
                newTControl.Attach(contents);
            }

            if (RecordItemsGivenContainer)
                givenContainer.Add(contents);
            return newTControl;
        }
    }
}
