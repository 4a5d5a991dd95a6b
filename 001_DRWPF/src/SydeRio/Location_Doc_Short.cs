/*
 * A position as bar number and beat, plus grace-note ordering data that shifts grace notes
 * slightly earlier. When built from a MusObj it records how many grace notes share that beat, and
 * ActualBeat subtracts 0.125 for each grace note counted before this one. Every comparison uses
 * the bar number first and then ActualBeat. GetLocationBetween1AndBarEnd and AddToBeat move a
 * position across bar lines using the voice's bars and time signatures.
 */
using System;

namespace DRWPF.SydeRio
{
    public class Location_Doc_Short : IComparable<Location_Doc_Short>
    {
        public int barNum;
        float beat;

        public float Beat
        {
            set { beat = value; }
        }

        public float ActualBeat
        {
            get
            {
                return beat + GetAmountToShiftDueToGnPosition();
            }
        }

        public int noGnsOnBeat;

        /// <summary>
        /// 255 marks a position that is not a grace note; every grace-note branch tests against it.
        /// </summary>
        public byte gnOrder = 255;

        public Location_Doc_Short() { }


        public Location_Doc_Short(MusObj m)
        {
            barNum = m.ParentBar.BarNumber;
            beat = m.beat;
            gnOrder = m.GnOrder;

            // For a grace note, the loop climbs parents, going through a tail's left parent, to
            // the owning grace notehead, and its main notehead supplies the count. Without one,
            // the bar's grace-note owner at this beat is asked instead, and if there is none,
            // gnOrder itself is used as the count.
            if (gnOrder != 255)
            {
                MusObj mostViableParent = m;
                while (mostViableParent != null && !(mostViableParent is Notehead_Grace))
                {
                    if (mostViableParent is Tail)
                    {
                        mostViableParent = (mostViableParent as Tail).GetParentLeft() as MusObj;
                    }
                    else
                    {
                        mostViableParent = mostViableParent.Parent;
                    }
                }

                if (mostViableParent == null)
                {
                    var assocNh = m.ParentBar.GetGraceNoteOwner(m.beat);
                    if (assocNh == null)
                    {
                        noGnsOnBeat = gnOrder;
                    }
                    else
                    {
                        noGnsOnBeat = assocNh.NoAssocGns;
                    }
                }
                else
                {
                    noGnsOnBeat = (mostViableParent as Notehead_Grace).AssocNh.NoAssocGns;
                }
            }
        }

        /// <summary>
        /// Crosses bar lines if needed. Won't return 0 for the beat, unless a music object pure on a bar start, so won't accidentally split a Location_Doc_Short pair across bar lines.
        /// </summary>
        public Location_Doc_Short GetLocationBetween1AndBarEnd(Voice v)
        {
            // Example: bar 5 at ActualBeat 0.5, where bar 4 has 4 quarters. The amount is 0.5;
            // stepping back to bar 4 leaves -3.5, so the result is bar 4, beat 4.5. The new
            // location carries no grace data because the shift is already folded into its beat.
            if (ActualBeat.BeatSmallerThan(1f) && barNum > 0)
            {
                int barNo = barNum;
                var fltAmountToTakeOffOldBar = 1f - ActualBeat;
                while (barNo > 0 && fltAmountToTakeOffOldBar.BeatLargerThan(0f))
                {
                    barNo -= 1;
                    var barLength = v.Bars[barNo].TimeSig.noQuartersPerBar;
                    fltAmountToTakeOffOldBar -= barLength;
                }

                var newBeat = 1 - fltAmountToTakeOffOldBar;

                return new Location_Doc_Short()
                {
                    barNum = barNo,
                    beat = newBeat
                };
            }
            else
            {
                return DeepClone();
            }
        }

        public Location_Doc_Short DeepClone()
        {
            return new Location_Doc_Short()
            {
                barNum = this.barNum,
                beat = this.beat,
                gnOrder = this.gnOrder,
                noGnsOnBeat = this.noGnsOnBeat
            };
        }


        /// <summary>
        /// Without a bar, only the raw beat changes and the bar number is kept; with a bar, that
        /// bar carries the beat across bar lines and its reported bar and beat are taken.
        /// </summary>
        public void AddToBeat(float addAmount, Bar barOfThis)
        {
            if (barOfThis == null)
            {
                beat += addAmount;
                return;
            }

            barOfThis.IncrementNumberOfBeats(this.beat, addAmount, true, out Bar retBar, out float newBeat);
            this.beat = newBeat;
            this.barNum = retBar.BarNumber;
        }

        public bool ComesAfter(MusObj m)
        {
            return this.CompareTo(m) > 0;
        }

        public bool ComesAfter(Location_Doc_Short m)
        {
            return this.CompareTo(m) > 0;
        }

        /// <summary>
        /// Builds a temporary location from the object, so the object's grace-note shift counts in
        /// the comparison.
        /// </summary>
        public int CompareTo(MusObj other)
        {
            Location_Doc_Short other_asLDS = new Location_Doc_Short(other);
            return CompareTo(other_asLDS);
        }

        public int CompareTo(Location_Doc_Short other)
        {
            return CompareTo(other.barNum, other.ActualBeat);
        }

        /// <summary>
        /// Bar numbers decide first; shifted beats are compared with BeatCompare only when the bars
        /// match.
        /// </summary>
        public int CompareTo(int other_barNo, float other_ActualBeat)
        {
            int res = barNum.CompareTo(other_barNo);
            if (res == 0)
            {
                res = ActualBeat.BeatCompare(other_ActualBeat);
            }
            return res;
        }


        /// <returns>Zero if there is no noted grace note on that beat</returns>
        public int GetNoGnsBeforeBeat()
        {
            if (gnOrder != 255)
            {
                return noGnsOnBeat - gnOrder;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// So (if Grace) will render with the correct order on the screen
        /// </summary>
        public float GetAmountToShiftDueToGnPosition()
        {
            // Example: three grace notes on the beat, this one with gnOrder 1, gives 3 - 1 = 2, so
            // the shift is -0.25.
            return (-GetNoGnsBeforeBeat()) * 0.125f;
        }

        public float GetBeat_NotShifted()
        {
            return beat;
        }

        /// <summary>
        /// Compares bar and ActualBeat only, so the raw beat and grace fields matter only through
        /// the shift.
        /// </summary>
        public bool Equals(Location_Doc_Short obj)
        {
            return CompareTo(obj) == 0;
        }

        public string ToString_BarBeat()
        {
            // Prints the raw beat, not ActualBeat.
            return "Bar " + barNum.ToString() + " Beat " + beat.ToString();
        }
    }
}
