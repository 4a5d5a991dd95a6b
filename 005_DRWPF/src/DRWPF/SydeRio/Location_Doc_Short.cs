/*
 * Holds a position in a voice as a bar number and a beat, plus grace-note ordering that can pull
 * the effective beat earlier. Construction from a MusObj fills the fields from its bar, beat and
 * grace-note context. Comparisons order by bar, then by ActualBeat, which is the raw beat shifted
 * back 0.125 for each grace note that follows this one on the same beat.
 */
using System;

namespace DRWPF.SydeRio
{
    public class Location_Doc_Short : IComparable<Location_Doc_Short>
    {
        public int barNum;
        private float beat;
        /// <summary>
        /// Number of grace notes attached to the beat; used with gnOrder to work out the shift.
        /// </summary>
        public int noGnsOnBeat = 0;
        public float Beat { set { beat = value; } }

        public Location_Doc_Short() : base() { }
        public Location_Doc_Short(MusObj m)
        {
            barNum = m.ParentBar.BarNumber;
            beat = m.beat;
            gnOrder = m.GnOrder;
            // A gnOrder of 255 means the object has no grace-note order, so no count is gathered
            // and the shift stays zero.
            if (gnOrder != 255)
            {
                MusObj nh = m;
                // Walks up the parent chain to find the owning grace notehead, stepping from a
                // tail to its left parent, since a tail is not reached through Parent here.
                while (nh != null && !(nh is Notehead_Grace))
                {
                    if (nh is Tail)
                    {
                        nh = ((nh as Tail).GetParentLeft()) as MusObj;
                    }
                    else nh = nh.Parent;
                }

                if (nh == null) // then this is about a GN cue, handle
                {
                    var r = m.ParentBar.GetGraceNoteOwner(m.beat);
                    // With no owner found, the count equals the object's own order, so
                    // GetNoGnsBeforeBeat gives zero and nothing is shifted.
                    if (r == null) noGnsOnBeat = gnOrder;
                    else
                    {
                        noGnsOnBeat = r.NoAssocGns;
                    }
                }
                else noGnsOnBeat = (nh as Notehead_Grace).AssocNh.NoAssocGns;
            }
        }

        public Location_Doc_Short GetLocationBetween1AndBarEnd(Voice v)
        {
            // Beats start at 1, so a shifted beat below 1 lies in earlier bars; e.g. bar 3 at
            // ActualBeat 0.75 gives diff 0.25, bar 2 of 4 quarters leaves diff -3.75, result bar 2
            // beat 4.75.
            if (ActualBeat.BeatSmallerThan(1f) && barNum > 0)
            {
                int newBarNum = barNum;
                float newBeatNum;
                float diff = 1f - ActualBeat;
                while (newBarNum > 0 && diff.BeatLargerThan(0))
                {
                    newBarNum--;
                    float newBarSize = v.Bars[newBarNum].TimeSig.noQuartersPerBar;
                    diff -= newBarSize; // when new size is less than ^difference, nbn=nbn-1
                }
                newBeatNum = 1f - diff;

                // The result keeps the default gnOrder of 255, so its beat is not shifted again.
                return new Location_Doc_Short() { barNum = newBarNum, beat = newBeatNum };
            }
            return DeepClone();
        }

        public Location_Doc_Short DeepClone()
        {
            return new Location_Doc_Short() { barNum = barNum, beat = beat, gnOrder = gnOrder, noGnsOnBeat = noGnsOnBeat };
        }

        public void AddToBeat(float addAmount, Bar barOfThis)
        {
            if (barOfThis == null)
            {
                beat += addAmount; return;
            }

            // With a bar given, the increment is passed to that bar, which returns the bar and
            // beat reached; without one, the beat simply grows.
            barOfThis.IncrementNumberOfBeats(beat, addAmount, true, out Bar b, out float f);
            beat = f; barNum = b.BarNumber;
        }

        public bool ComesAfter(MusObj m)
        {
            return CompareTo(m) > 0;
        }
        public bool ComesAfter(Location_Doc_Short m)
        {
            return CompareTo(m) > 0;
        }
        public int CompareTo(MusObj other)
        {
            Location_Doc_Short other2 = new Location_Doc_Short(other);
            return CompareTo(other2);
        }

        public int CompareTo(Location_Doc_Short other)
        {
            return CompareTo(other.barNum, other.ActualBeat);
        }

        public int CompareTo(int other_barNo, float other_ActualBeat)
        {
            var r = barNum.CompareTo(other_barNo);
            if (r == 0) r = ActualBeat.BeatCompare(other_ActualBeat);
            return r;
        }

        public int GetNoGnsBeforeBeat()
        {
            // E.g. 3 grace notes on the beat and order 1 gives 2 still to come, a shift of -0.25.
            if (gnOrder != 255) return noGnsOnBeat - gnOrder;
            return 0;
        }

        public float GetAmountToShiftDueToGnPosition()
        {
            return -GetNoGnsBeforeBeat() * 0.125f;
        }

        public float GetBeat_NotShifted()
        {
            return beat;
        }

        public float ActualBeat // replaces the raw property so it can fetch 'shifted' positions for gns
        {
            get { return beat + GetAmountToShiftDueToGnPosition(); }
        }          

        public byte gnOrder = 255;

        public bool Equals(Location_Doc_Short obj)
        {
            return CompareTo(obj) == 0;
        }

        public string ToString_BarBeat()
        {
            // Shows the raw beat, not ActualBeat.
            return "Bar " + barNum.ToString() + " Beat " + beat.ToString();
        }
    }
}
