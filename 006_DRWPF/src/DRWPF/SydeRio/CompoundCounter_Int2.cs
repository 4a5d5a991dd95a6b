using DRWPF;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;



namespace DRWPF.SydeRio {
    /// <summary>
    /// Running totals by beat. Each key holds the total from that beat until the next key. A key's
    /// step is its total minus the previous key's total, or minus 0 for the first key.
    /// </summary>
    public class CompoundCounter_Int2 {
        /// <summary>
        /// SortedDictionary finds keys through Compare only, so beats that BeatCompare treats as
        /// equal share one entry.
        /// </summary>
        public class KeyBeatComparer : IComparer<float> {
            public int Compare(float one, float two) {
                return one.BeatCompare(two);
            }

            public bool Equals(float one, float two) {
                return one.BeatsEqual(two);
            }

            public int GetHashCode(float one) {
                return one.Beat2HashCode();
            }
        }



        private SortedDictionary<float, int> Vals;
        private readonly KeyBeatComparer kC;



        public int Count { get { return this.Vals.Count; } }



        public CompoundCounter_Int2() {
            this.kC = new KeyBeatComparer();
            this.Vals = new SortedDictionary<float, int>(this.kC);
        }

        /// <summary>
        /// Increases the cumulative value at the given key.
        /// </summary>
        /// <param name="increaseBy">The value to increase by.</param>
        /// <param name="increaseAtKeyPos">The key at which the value is increased. If the beat has no key, one is added there.</param>
        /// <param name="updateCumulativeVals">The change gets written to the key you have given, but then doesn't change the next ones unless this is true.</param>
        public void Add(int increaseBy, float increaseAtKeyPos, bool updateCumulativeVals) {
            // A zero change returns before any key is added.
            if (increaseBy == 0)
                return;
            // Throws IndexOutOfRangeException when no key is at or before this beat, including on
            // an empty counter.
            int orgVal = Get(increaseAtKeyPos);
            int newVal = orgVal + increaseBy;
            this.Set(increaseAtKeyPos, newVal, updateCumulativeVals);
        }

        /// <summary>
        /// Example: with keys {0:2, 4:5}, Set(2, 3, true) adds key 2 with step 1, and key 4 becomes
        /// 6.
        /// </summary>
        public void Set(float key, int val, bool updateCumulativeVals) {
            int step;
            if (!this.Vals.ContainsKey(key)) {
                this.Vals.Add(key, val);
                // Throws when val is negative and no key comes before it.
                step = GetStep(key);
            }
            else {
                step = val - Vals[key];
                this.Vals[key] = val;
            }
            // A key that adds nothing over the one before it is dropped. The first key is kept
            // even at step 0.
            if (GetStep(key) == 0 && GetB4(key, true) != null)
                this.Vals.Remove(key);

            if (updateCumulativeVals) {
                if (this.Vals.Any()) {
                    float[] keys = Vals.Keys.ToArray();
                    // Only keys strictly after the set beat are shifted.
                    int subseqStart = keys.IndexOf(a => kC.Compare(a, key) > 0);
                    if (subseqStart != -1) {
                        for (int i = subseqStart; i < keys.Length; i++) {
                            this.Vals[keys[i]] += step;
                        }
                    }
                }
            }
        }

        public void SetFirst(float key, int val, bool updateCumulativeVals) {
            // The key must be at or before the current first key.
            if (this.Vals.Any() && kC.Compare(key, this.Vals.Keys.First()) > 0)
                throw new Exception("The key value is not less than or equal to the first value in the list");
            this.Set(key, val, updateCumulativeVals);
        }

        public void SetLast(float key, int val, bool updateCumulativeVals) {
            // The key must be at or after the current last key.
            if (this.Vals.Any() && kC.Compare(key, this.Vals.Keys.Last()) < 0)
                throw new Exception("The key value is not greater than or equal to the first value in the list");
            this.Set(key, val, updateCumulativeVals);
        }

        /// <summary>
        /// Gets the cumulative total as at a beat point, taken from the key at or just before it.
        /// </summary>
        public int Get(float key) {
            if (!this.Vals.ContainsKey(key))
                key = GetKeyB4(key, false);
            return this.Vals[key];
        }

        public int? GetB4(float key, bool returnNullIfNoneB4) {
            key = GetKeyB4(key, true);
            if (float.IsNaN(key)) {
                if (returnNullIfNoneB4)
                    return null;
                else
                    throw new IndexOutOfRangeException("No key which is smaller than that specified exists");
            }
            return this.Vals[key];
        }

        /// <summary>
        /// Returns the key strictly before the beat, found by a linear scan from the start.
        /// </summary>
        public float GetKeyB4(float key, bool returnNaNIfNoneB4) {
            float prev = float.NaN;
            foreach (float k in this.Vals.Keys) {
                if (kC.Compare(k, key) >= 0)
                    break;
                prev = k;
            }

            if (float.IsNaN(prev) && !returnNaNIfNoneB4)
                throw new IndexOutOfRangeException("The key is smaller than all keys in the object");

            return prev;
        }

        public float GetKeyAfter(float key, bool returnNaNIfNoneAfter) {
            float after = float.NaN;
            foreach (float k in this.Vals.Keys) {
                if (kC.Compare(k, key) > 0) {
                    after = k;
                    break;
                }
            }

            if (float.IsNaN(after) && !returnNaNIfNoneAfter)
                throw new IndexOutOfRangeException("No key which is larger than that specified exists");

            return after;
        }

        /// <summary>
        /// Gets the difference between cumulative total at key (or if there's no key, the key just before it), and the cumulative total at the key just before that, or if that doesn't exist, zero
        /// </summary>
        public int GetStep(float key) {
            // For a beat with no key of its own, both reads land on the same earlier key, so the
            // step is 0. With {0:2, 4:5}, GetStep(6) is 0 and GetStep(4) is 3.
            int? b4 = GetB4(key, true);
            int mine = Get(key);
            if (b4 == null) {
                if (mine < 0)
                    throw new Exception("This method cannot handle steps from negative numbers, if no number exists before the set key. It will return a negative step if this exception is removed (which may be incorrect)");
                b4 = 0;
            }
            return mine - (int)b4;
        }

        public int GetStepAfter(float key) {
            float after = this.GetKeyAfter(key, true);
            // No later key means no step.
            if (float.IsNaN(after))
                return 0;
            return GetStep(after);
        }

        public bool ContainsKey(float key) {
            return Vals.ContainsKey(key);
        }

        /// <summary>
        /// Later totals are not shifted, so the next key's step grows by the removed key's step.
        /// </summary>
        public bool RemoveKeyWithoutOffsetting(float beat) {
            return Vals.ContainsKey(beat) && Vals.Remove(beat);
        }

        public float[] GetAllKeys() {
            return Vals.Keys.ToArray();
        }
    }
}
