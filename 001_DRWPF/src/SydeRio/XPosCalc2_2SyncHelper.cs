/*
 * Keeps a group of XPosCalculator2 instances aligned on a common left barline offset and a common
 * right barline position. Each calculator's last reported minimum is cached in lists that run
 * parallel to synced by index. The shared position is the maximum of those cached values; on the
 * right side ForceStretchTo is also included. Synchronise fixes the left side first, because
 * shifting a calculator changes its right-barline minimum. A flag in the shared
 * XPosCalcSuppressions object blocks re-entrant synchronisation while calculators are being
 * adjusted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace DRWPF.SydeRio
{
    public class XPosCalc2SyncHelper
    {
        private int minDistBtweenQuarters;
        private int currentRBarlinePosition;
        private int currentLBarlinePosition;
        public IEnumerable<XPosCalculator2> Synced { get { return synced.AsEnumerable(); } }
        private List<XPosCalculator2> synced = new List<XPosCalculator2>();
        /// <summary>
        /// Index i matches synced[i]. Add and remove keep all three lists in step.
        /// </summary>
        private List<int> cachedRBarlineMinPositions = new List<int>();
        private List<int> cachedLBarlineMinPositions = new List<int>();
        private XPosCalcSuppressions sups = new XPosCalcSuppressions();
        private int forceStretchTo;
        /// <summary>
        /// The least position of the shared right barline: publishing stretches the bars of a row
        /// with it so the row fills its width. Setting it re-synchronises every calculator.
        /// </summary>
        public int ForceStretchTo
        {
            get { return forceStretchTo; }
            set
            {
                forceStretchTo = value;
                Synchronise(null);
            }
        }

        public XPosCalc2SyncHelper(int minDistanceBtweenQuarters)
        {
            this.minDistBtweenQuarters = minDistanceBtweenQuarters;
        }

        /// <summary>
        /// The zero placeholders keep the indices aligned until Synchronise(addMe) writes this
        /// calculator's real minimums.
        /// </summary>
        public void AddCalc(XPosCalculator2 addMe)
        {
            synced.Add(addMe);
            // insert cached lengths
            cachedRBarlineMinPositions.Add(0);
            cachedLBarlineMinPositions.Add(0);
            
            addMe.syncHelper = this;
            addMe.Sups = this.sups;
            Synchronise(addMe);
        }

        public void RemoveCalc(XPosCalculator2 addMe)
        {
            // The index is looked up in synced, so the cache entries must be removed before the
            // calculator leaves that list.
            cachedRBarlineMinPositions.RemoveAt(synced.IndexOf(addMe)); // do it before the below
            cachedLBarlineMinPositions.RemoveAt(synced.IndexOf(addMe));

            synced.Remove(addMe);
            addMe.syncHelper = null;
            // The detached calculator gets its own copy of the suppression flags, so later toggles
            // by this helper do not reach it.
            addMe.Sups = (this.sups.DeepClone() as XPosCalcSuppressions);
            if (synced.Count > 1) { Synchronise(null); }
        }
        
        public bool Synchronise(XPosCalculator2 itemChanged)
        {
            bool alteredSomething = false;
            // Adjusting a calculator may call back into Synchronise; the flag turns those nested
            // calls into no-ops that return false.
            if (!sups.suppressSyncronisation)
            {
                sups.suppressSyncronisation = true;
                Synchronise_LeftBarline(itemChanged, ref alteredSomething);
                Synchronise_RightBarline(itemChanged, ref alteredSomething);

                sups.suppressSyncronisation = false;
            }
            return alteredSomething;
        }

        /// <summary>
        /// If the maximum is unchanged and a specific calculator changed, only that calculator is
        /// realigned. Otherwise the new maximum is stored and every calculator is realigned.
        /// </summary>
        private void Synchronise_LeftBarline(XPosCalculator2 itemChanged, ref bool altered)
        {
            if (itemChanged != null)
            {
                int indx_ic = synced.IndexOf(itemChanged);
                cachedLBarlineMinPositions[indx_ic] = itemChanged.GetBeforeDynamicPadding1();
            }
            int newMax = cachedLBarlineMinPositions.Max();

            if (newMax == currentLBarlinePosition && itemChanged != null)
            {
                int indx_ic = synced.IndexOf(itemChanged);
                altered = Synchronise_LeftBarline_Sub(indx_ic);
            }
            else
            {
                currentLBarlinePosition = newMax;
                for (int i = 0; i < synced.Count; i++)
                {                    
                    Synchronise_LeftBarline_Sub(i);
                }
            }
        }
        private bool Synchronise_LeftBarline_Sub(int index)
        {
            bool alteredSomething = false;
            XPosCalculator2 itemToAdjust = synced[index];
            int dynamicPadding = itemToAdjust.GetAfterDynamicPadding1();
            // For example, a shared position of 40 and padding of 32 give a difference of 8, so
            // the calculator is shifted by 8.
            int difference = currentLBarlinePosition - dynamicPadding;
            if (difference != 0)
            {
                itemToAdjust.AddOffset_CheckPrevBeat(0.28f, difference);
                // Shifting moves the calculator's last beat, so its right-barline minimum must be
                // recomputed before the right side is synchronised.
                UpdateCached_R(itemToAdjust, index);
                alteredSomething = true;
            }

            return alteredSomething;
        }


        private void Synchronise_RightBarline(XPosCalculator2 itemChanged, ref bool altered)
        {
            if (itemChanged != null)
            {
                int indx_ic = synced.IndexOf(itemChanged);
                UpdateCached_R(itemChanged, indx_ic);
            }
            // For example, cached values of 300 and 340 with forceStretchTo 400 give 400. With
            // forceStretchTo 0 the widest calculator sets the position.
            int newMax = Math.Max(cachedRBarlineMinPositions.Max(), forceStretchTo);

            if (newMax == currentRBarlinePosition && itemChanged != null)
            {
                if (itemChanged.PosOfRightBarline != currentRBarlinePosition)
                { itemChanged.PosOfRightBarline = currentRBarlinePosition; altered = true; }
            }
            else
            {
                currentRBarlinePosition = newMax;
                for (int i = 0; i < synced.Count; i++)
                {
                    if (synced[i].PosOfRightBarline != currentRBarlinePosition)
                    { synced[i].PosOfRightBarline = currentRBarlinePosition; }
                }
            }
        }

        private void UpdateCached_R(XPosCalculator2 itemChanged, int index)
        {
            int a;
            // The position of the bar's last timing break at the minimum quarter spacing is
            // rounded up, so 312.2 gives 313.
            cachedRBarlineMinPositions[index] = (int)Math.Ceiling(itemChanged.GetOnBeat_SpecDistBtween_DontRound(itemChanged.TSOfParentBar.TimingBreaks.Last(), minDistBtweenQuarters, out a));
        }

    }

    /// <summary>
    /// Every synced calculator holds the same instance, so a flag set here is seen by all of them.
    /// </summary>
    internal class XPosCalcSuppressions : IDeepCloneable // is a class so passing by reference works
    {
        public bool suppressRecalcEvents;
        public bool suppressSyncronisation;
        public IDeepCloneable DeepClone() { return this.MemberwiseClone() as IDeepCloneable; }
        public SuppressionStateHolder suppressAddObject = new SuppressionStateHolder(false);
    }
}
