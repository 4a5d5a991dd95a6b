/*
 * Lays out a group of score symbols and their dependants horizontally and vertically. RefreshAOIs
 * is the entry point: it brackets each item's area-of-influence (AOI) recalculation with start and
 * end calls, positions the items, and builds sub-arrangers for dependants so each layer is
 * arranged against the one before it. The Vertical_singular and Horizontal methods compute a
 * target from the items already arranged ahead of the mover. Static guide-offset fields persist
 * between calls; EnsureGuideDoesNotOffsetRHS later turns the accumulated right-barline shifts into
 * dynamic guide padding.
 */
using DRWPF.SydeRio;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;

namespace DRWPF.ControlLibrary
{
    public class Arranger_Parent
    {
        /// <summary>
        /// Guide from the previous safe action; its padding is undone or re-applied when the
        /// current guide differs.
        /// </summary>
        static VR_MusObj lastGuideOffset;
        static XPosCalculator2 lastGuideOffset_PosX;
        static int lastGuideOffset_SetOnSafeActionNo;
        /// <summary>
        /// The setter also stores guideOffset_PosX as it stands at assignment. At the only
        /// assignment shown, in RefreshAOIs_Notehead, that is the position calculator of the guide
        /// being retired.
        /// </summary>
        public static VR_MusObj LastGuideOffset
        {
            get { return lastGuideOffset; }
            set {
                lastGuideOffset = value;
                lastGuideOffset_PosX = value is null ? null : guideOffset_PosX;
            }
        }
        static VR_MusObj guideOffsetHorizontally;
        public static VR_MusObj GuideOffsetHorizontally
        {
            get{ return guideOffsetHorizontally; }
        }
        /// <summary>
        /// Set by SetGuideOffsetHorizontally and cleared by EnsureGuideDoesNotOffsetRHS, so padding
        /// is applied at most once per guide change.
        /// </summary>
        static bool guideOffsetHorizontally_ChangedSinceLastUsed;
        static XPosCalculator2 guideOffset_PosX;

        /// <summary>
        /// Barline shifts in units of PosOfRightBarline, accumulated in RefreshAOIs. The old one is
        /// for the previous guide and the new one is for the current guide.
        /// </summary>
        static int oldGOHOffsetRightBy;
        static int newGOHOffsetRightBy;
        /// <summary>
        /// Although this is an instance method, it changes only static state. It resets the new
        /// guide's accumulated shift to zero and flags the change.
        /// </summary>
        void SetGuideOffsetHorizontally(VR_MusObj value)
        {
            guideOffsetHorizontally = value;
            guideOffset_PosX = value is null ? null : value.posX;
            newGOHOffsetRightBy = 0;
            guideOffsetHorizontally_ChangedSinceLastUsed = true;
        }

        /// <summary>
        /// Converts the barline shifts recorded in RefreshAOIs into dynamic guide padding on the
        /// affected bars. It returns early when no guide exists or nothing changed since the last
        /// call.
        /// </summary>
        public static void EnsureGuideDoesNotOffsetRHS()
        {
            if((guideOffsetHorizontally is null && LastGuideOffset is null) || !guideOffsetHorizontally_ChangedSinceLastUsed)
            {
                return;
            }
            bool stableLastGuideOffset = true;
            bool differentGuides = guideOffsetHorizontally != LastGuideOffset;
            bool lastGuideIsDeleted = false;
            // A guide change counts as a deletion when the old guide is disposed, no new guide
            // exists, or the new guide's bar uses a different PosX. In that case the old bar's
            // padding is reset rather than adjusted.
            if (differentGuides && !(lastGuideOffset_PosX is null))
            {
                if(LastGuideOffset.IsDisposed || 
                    guideOffsetHorizontally is null || 
                    lastGuideOffset_PosX != guideOffsetHorizontally.ParentContainer.b.PosX)
                {
                    lastGuideOffset_PosX.ResetDynamicGuidePadding();
                    stableLastGuideOffset = false;
                    lastGuideIsDeleted = true;
                }
            }

            // If the same bar keeps a guide but the guide changed, both shifts are cancelled on it
            // in one step. For example, new 8 plus old -3 gives padding -5.
            if (stableLastGuideOffset & differentGuides)
            {
                int toApply = newGOHOffsetRightBy + oldGOHOffsetRightBy;
                if (lastGuideIsDeleted && toApply < 0)
                {
                    toApply = 0;
                }
                if (toApply != 0)
                {
                    guideOffsetHorizontally.ParentContainer.b.PosX.AddDynamicGuidePadding(-toApply);
                }
            }
            else
            {
                // Otherwise the new guide's shift is cancelled on its own bar, and the old guide's
                // shift is added back on its bar.
                if (!(guideOffsetHorizontally is null))
                {
                    guideOffsetHorizontally.ParentContainer.b.PosX.AddDynamicGuidePadding(-newGOHOffsetRightBy);
                }
                if (!(LastGuideOffset is null) && !LastGuideOffset.IsDisposed && !lastGuideIsDeleted)
                {
                    lastGuideOffset_PosX.AddDynamicGuidePadding(oldGOHOffsetRightBy);
                }
            }
            guideOffsetHorizontally_ChangedSinceLastUsed = false;
        }

        
        /// <summary>
        /// Used only by the Prev branch of AutoArrange_Horizontal to resolve a collision among
        /// items of equal priority.
        /// </summary>
        Arranger_Control ac = new Arranger_Control(true);

        VR_MusObj[] items;
        /// <summary>
        /// Left null for top-level arrangers. RefreshAOIs_CallRecursively_Sub fills it so a
        /// sub-arranger's items stay clear of their parents' AOIs horizontally.
        /// </summary>
        RectangleInt[] immovableObjects_Horiz;
        VR_MusObj[] immovableObjects;


        /// <summary>
        /// Items are sorted by auto-arrange priority, so an item's index matches the order it is
        /// arranged and displaced in. Null immovables become an empty array so the Concat in the
        /// base filter works.
        /// </summary>
        public Arranger_Parent(VR_MusObj[] visualReps, VR_MusObj[] immovables)
        {
            items = visualReps.OrderBy(
                a => a.MusicRepresentation, Comparers.AAPComparer).ToArray();
            if (immovables == null)
            {
                immovableObjects = new VR_MusObj[0];
            }
            else
            {
                immovableObjects = immovables;
            }
        }

        /// <summary>
        /// Runs in fixed phases. First each AOI request is started and the prior AOIs are
        /// snapshotted. Then sizes are set and items positioned, before the dependants in notehead
        /// mode and after them otherwise. Dependants are refreshed recursively, and finally each
        /// request is ended against its snapshot. Only items with priority above AAPsLargerThan are
        /// sized and positioned here.
        /// </summary>
        public void RefreshAOIs(bool forceDoEvenIfNotInvalid, short AAPsLargerThan, short AAPsUpTo)
        {
            Dictionary<VR_MusObj, RectangleInt> prevAOIs = new Dictionary<VR_MusObj, RectangleInt>(items.Length);
            Dictionary<VR_MusObj, RectangleInt> prevAOIs_XGroup = new Dictionary<VR_MusObj, RectangleInt>(items.Length);
            Dictionary<VR_MusObj, RectangleInt> prevAOIs_YGroup = new Dictionary<VR_MusObj, RectangleInt>(items.Length);

            VR_MusObj[] toArrangeHorizontally = items.Where(
                a => a.MusicRepresentation.AutoArrangePriority > AAPsLargerThan).ToArray();

            noteheadMode = items.Any(a => a.MusicRepresentation is Notehead || 
                                          a.MusicRepresentation is MusObjPlaceHolder_Notehead);

            // Arranger is set for the whole run and cleared at the end. The snapshot is taken
            // after Start so End can compare against the pre-change AOIs.
            foreach (VR_MusObj cur in items)
            {
                cur.Arranger = this;
                cur.CalcAOI_PerformRequest_Start(forceDoEvenIfNotInvalid);
                prevAOIs.Add(cur, cur.AreaOfInfluence);
                prevAOIs_XGroup.Add(cur, cur.AreaOfInfluence_Group_X);
                prevAOIs_YGroup.Add(cur, cur.AreaOfInfluence_Group_YOffsetSuitable);
            }
            
            foreach (VR_MusObj c in toArrangeHorizontally)
            {
                c.CalcAOI_Do_SetSize();
            }

            // Noteheads must be positioned before RefreshAOIs_Notehead, because displacement and
            // stem alignment read their current AOIs.
            if (noteheadMode && toArrangeHorizontally.Any())
            {
                foreach (VR_MusObj c in toArrangeHorizontally)
                {
                    c.Position();
                }
                RefreshAOIs_Notehead();
            }


            if (noteheadMode)
            {
                // In notehead mode, dependants from every item are pooled and restricted to the
                // first item's bar. Their sub-arranger receives the noteheads' AOIs as horizontal
                // obstacles.
                RectangleInt[] immovables = items.Select(a => a.AreaOfInfluence).ToArray();
                int barNo = items[0].ParentContainer.b.BarNumber;
                IEnumerable<IMusObjPlaceHolder> MOPH_dependents = items.SelectMany(
                    cur => cur.MusicRepresentation.GetAllAOIDependants_NonMutual_Yield()).Where(
                    a => a.VR.ParentContainer.b.BarNumber == barNo);
                List<IMusObjPlaceHolder> refreshed = RefreshAOIs_CallRecursively_Sub(MOPH_dependents, immovables, AAPsLargerThan, AAPsUpTo);
                items.ForEach(cur => cur.Recalc_AOI_Groups(refreshed));
            }
            else
            {
                // Outside notehead mode, each item's dependants get their own sub-arranger with no
                // horizontal obstacles.
                foreach (VR_MusObj cur in items)
                {
                    List<IMusObjPlaceHolder> refreshed = RefreshAOIs_CallRecursively_Sub(
                        cur.MusicRepresentation.GetAllAOIDependants_NonMutual_Yield(), 
                        null, AAPsLargerThan, AAPsUpTo);
                    cur.Recalc_AOI_Groups(refreshed);
                }
            }

            if (!noteheadMode)
            {
                foreach (VR_MusObj c in toArrangeHorizontally)
                {
                    c.Position();
                }
            }

            // For the current and last guide items, the right barline is read before and after
            // CalcAOI_PerformRequest_End. The difference is added to the matching shift total. For
            // example, 120 before and 132 after adds 12.
            XPosCalculator2 guideOffsetClone = null;
            foreach (VR_MusObj cur in items)
            {
                bool needBarWidthUpdate = cur == GuideOffsetHorizontally;
                int barWidthBefore = 0;
                bool needLastGuideOffsetUpdate = cur == LastGuideOffset;

                if (needBarWidthUpdate || needLastGuideOffsetUpdate)
                {
                    if (guideOffsetClone == null)
                    {
                        // The first item's posX is used for every measurement, so all items are
                        // assumed to share one bar's calculator.
                        guideOffsetClone = items.First().posX;
                    }
                    barWidthBefore = guideOffsetClone.PosOfRightBarline;
                }

                cur.CalcAOI_PerformRequest_End(prevAOIs[cur], prevAOIs_XGroup[cur], prevAOIs_YGroup[cur]);

                if (needBarWidthUpdate || needLastGuideOffsetUpdate)
                {
                    int diff = guideOffsetClone.PosOfRightBarline - barWidthBefore;
                    if (needBarWidthUpdate)
                    {
                        newGOHOffsetRightBy += diff;
                    }
                    if (needLastGuideOffsetUpdate)
                    {
                        oldGOHOffsetRightBy += diff;
                    }
                }
            }
            foreach (VR_MusObj cur in items)
            {
                cur.Arranger = null;
            }

        }
        /// <summary>
        /// Keeps only dependants with priority up to AAPsUpTo and sorts them. It arranges them with
        /// a new Arranger_Parent, which recurses into their own dependants. Returns the list it
        /// arranged, which may be empty, so callers can rebuild AOI groups.
        /// </summary>
        private static List<IMusObjPlaceHolder> RefreshAOIs_CallRecursively_Sub(IEnumerable<IMusObjPlaceHolder> dependents, RectangleInt[] immovablesForSubsToAvoid_Horiz_AntiAircraft, short AAPsLargerThan, short AAPsUpTo)
        {
            List<IMusObjPlaceHolder> refreshed = dependents.Where(
                a => a.AutoArrangePriority <= AAPsUpTo).ToList();
            if (refreshed.Any())
            {
                refreshed.Sort(Comparers.AAPComparer);
                
                List<Rect> immovablesHoriz = new List<Rect>(refreshed.Count + 1);
                List<Rect> immovablesVert = new List<Rect>(refreshed.Count + 1);

                Arranger_Parent subArranger = new Arranger_Parent(refreshed.Select(
                    a => a.VR).ToArray(), null);
                subArranger.immovableObjects_Horiz = immovablesForSubsToAvoid_Horiz_AntiAircraft;
                // Parent AOI-change notifications are suppressed only while the sub-arranger
                // forces its refresh, then restored.
                refreshed.ForEach(a => a.VR.suppressParentAOIChangedNotification = true);
                subArranger.RefreshAOIs(true, AAPsLargerThan, AAPsUpTo);
                refreshed.ForEach(a => a.VR.suppressParentAOIChangedNotification = false);
            }
            return refreshed;
        }



        public Tuple<VR_MusObj, NoteDisplacement>[] GetNoteDisplacements()
        {
            Tuple<VR_MusObj, NoteDisplacement>[] toReturn = new Tuple<VR_MusObj, NoteDisplacement>[items.Length];
            toReturn[0] = new Tuple<VR_MusObj, NoteDisplacement>(items[0], NoteDisplacement.None);
            for(int i = 1; i < items.Length; i++)
            {
                VR_MusObj cur = items[i];
                NoteDisplacement toAssign;
                if (
                    toReturn.Take(i).Where(a => Math.Abs(a.Item1.MusicRepresentation.GetLocationY().Line -
                                                         cur.MusicRepresentation.GetLocationY().Line) <= 1
                                                         ).Select(a => a.Item2).ToArray().Any(
                                                         a => a == NoteDisplacement.None
                                                         )
                    )
                {
                    if (toReturn.Take(i).Where(
                            a => a.Item1.MusicRepresentation.GetLocationY().Line ==
                                                         cur.MusicRepresentation.GetLocationY().Line
                                                         ).Select(a => a.Item2).ToArray().Any(
                                                         a => a == NoteDisplacement.Forwards
                                                         ))
                    {
                        toAssign = NoteDisplacement.Both;
                    }
                    else
                    {
                        toAssign = NoteDisplacement.Forwards;
                    }
                }
                else
                {
                    toAssign = NoteDisplacement.None;
                }
                toReturn[i] = new Tuple<VR_MusObj, NoteDisplacement>(cur, toAssign);
            }
            return toReturn;
        }
        /// <summary>
        /// Decides only for the first item. It scans visible noteheads and rests in the bar at the
        /// same beat. A notehead within one line, or a rest occupying the item's exact line, makes
        /// it Forwards.
        /// </summary>
        public Tuple<VR_MusObj, NoteDisplacement>[] GetNoteDisplacement_Guide()
        {
            float timing = items[0].Beat_Arrange_From;
            sbyte origLine = items[0].MusicRepresentation.GetLocationY().Line;
            IEnumerable<MusObj_NoteType> possOtherNote = items[0].ParentContainer.b.MyNotes.Where(
                a => (a is Notehead || a is Rest) && 
                !a.DontDraw &&
                GenMethods.BeatEquals(a.beat, timing));
            NoteDisplacement toAssign = NoteDisplacement.None;

            
            foreach(MusObj_NoteType othr in possOtherNote)
            {
                if (othr is Notehead && Math.Abs(othr.line - origLine) <= 1)
                {
                    toAssign = NoteDisplacement.Forwards;
                    break;
                }
                else if (othr is Rest)
                {
                    Rest rst = othr as Rest;
                    int[] otherLines = BarVisualRep.Symbol2LinesTaken(rst);
                    if(otherLines.Any(a => (a - origLine) == 0))
                    {
                        toAssign = NoteDisplacement.Forwards;
                        break;
                    }
                }
            }
            

            return new Tuple<VR_MusObj, NoteDisplacement>[] {
                new Tuple<VR_MusObj, NoteDisplacement>(items[0], toAssign) };
        }




        /// <summary>
        /// Returns the target X and the target vertical value. The vertical arrangement receives
        /// how far the horizontal step moved the AOI's left edge, so it checks overlaps at the new
        /// X.
        /// </summary>
        public PointF AutoArrangeAOIDependent(VR_MusObj c)
        {
            float adjX = AutoArrange_Horizontal(c);
            return new PointF(adjX, AutoArrangeNoteOrMark_Vertical_singular(c, adjX - c.AreaOfInfluence.Left));
        }
        private float AutoArrangeNoteOrMark_Vertical_singular(VR_MusObj NOrM_2Move, float shiftRight)
        {
            return AutoArrangeNoteOrMark_Vertical_singular(NOrM_2Move, NOrM_2Move.MusicRepresentation.GetParent().VR, shiftRight, NOrM_2Move.MusicRepresentation.AutoArrangeDir);
        }
        /// <summary>
        /// AOI has to be passed here because the notehead calc needs to have two points in time AOI visibile at once
        /// </summary>
        public float AutoArrangeNoteOrMark_Vertical_singular(VR_MusObj NOrM_2Move, VR_MusObj parent, float shiftRight, AutoArrangeDirection aadOverride)
        {
            return AutoArrangeNoteOrMark_Vertical_singular(NOrM_2Move, NOrM_2Move.AreaOfInfluence, NOrM_2Move.AreaOfInfluence_Group_YOffsetSuitable.Height, parent, shiftRight, aadOverride);
        }
        /// <summary>
        /// Next, Prev and Since_Start keep the vertical position relative to the parent. Up and
        /// Down stack the mover past the extreme edge of the parent and of already-arranged
        /// dependants that overlap its shifted AOI, with a 6-unit gap. Any other direction keeps
        /// the current top.
        /// </summary>
        public float AutoArrangeNoteOrMark_Vertical_singular(VR_MusObj NOrM_2Move, RectangleInt aoiOfNOrM, int aoiYGroupOfNOrM_Height, VR_MusObj parent, float shiftRight, AutoArrangeDirection aadOverride)
        {
            float toReturn;

            switch (aadOverride)
            {
                case AutoArrangeDirection.Next:
                case AutoArrangeDirection.Prev:
                case AutoArrangeDirection.Since_Start:
                    toReturn = AutoArrangeNoteOrMark_GetTopDontMoveVertical(NOrM_2Move, parent);
                    break;
                case AutoArrangeDirection.Up:
                    IEnumerable<VR_MusObj> aoidepsY_above = AutoArrange_Vert_GetAoidepsAlreadyArranged(NOrM_2Move);
                    if (aoidepsY_above.Any())
                    {
                        // The AOI is shifted horizontally by shiftRight only, so overlap tests use
                        // the post-horizontal-arrangement X.
                        RectangleInt aoi = GenMethods.MoveRectangle((int)Math.Round(shiftRight + aoiOfNOrM.Left), 0, aoiOfNOrM);
                        int aboveY = aoidepsY_above.Max(a =>
                            a.GetBottomForArranging(aoi, NOrM_2Move.ParentContainer.b.BarNumber, NOrM_2Move.MusicRepresentation.beat, NOrM_2Move.MusicRepresentation.GnOrder));
                        toReturn = Math.Max(aboveY, parent.AreaOfInfluence.Bottom);
                    }
                    else
                    {
                        toReturn = parent.AreaOfInfluence.Bottom;
                    }
                    

                    
                    // A mark on a notehead is held at least at the Y of its minimum line,
                    // corrected by its total upward shift.
                    if (NOrM_2Move.MusicRepresentation is Mark mk && parent is VR_Notehead)
                    {
                        float markBottomYMinLn = NOrM_2Move.GetSession().Line2YPos(0, mk.MinLine, - NOrM_2Move.ShiftUpTotal);
                        if (toReturn < markBottomYMinLn)
                        {
                            toReturn = markBottomYMinLn;
                        }
                    }
                    toReturn += 6;
                    break;
                case AutoArrangeDirection.Down:
                    IEnumerable<VR_MusObj> aoidepsY_below = AutoArrange_Vert_GetAoidepsAlreadyArranged(NOrM_2Move);
                    float below;
                    if (aoidepsY_below.Any())
                    {
                        RectangleInt aoi = GenMethods.MoveRectangle((int)Math.Round(shiftRight + aoiOfNOrM.Left), 0, aoiOfNOrM);
                        int belowY = aoidepsY_below.Min(a =>
                            a.GetTopForArranging(aoi, parent.ParentContainer.b.BarNumber, NOrM_2Move.MusicRepresentation.beat, NOrM_2Move.MusicRepresentation.GnOrder));
                        below = Math.Min(belowY, parent.AreaOfInfluence.Top);
                    }
                    else
                    {
                        below = parent.AreaOfInfluence.Top;
                    }

                    if (NOrM_2Move.MusicRepresentation is Mark mkBelow && parent is VR_Notehead)
                    {
                        float markBottomYMaxLn = NOrM_2Move.GetSession().Line2YPos(0, mkBelow.MaxLine, aoiYGroupOfNOrM_Height - NOrM_2Move.ShiftUpTotal);
                        if (below > markBottomYMaxLn)
                        {
                            below = markBottomYMaxLn;
                        }
                    }

                    // The target is the top of the mover, so its group height is subtracted. For
                    // example, below 100 and height 20 give 100 - 20 - 6 = 74.
                    toReturn = below - aoiYGroupOfNOrM_Height;
                    toReturn -= 6;
                    break;
                default:
                    Rectangle_ControlAOI aoi2 = NOrM_2Move.AreaOfInfluenceDouble;
                    toReturn = (float)aoi2.Bounds.Top;
                    break;
            }
            return toReturn;
        }
        /// <summary>
        /// Keeps the mover's offset relative to the parent: the parent's top plus the parent's
        /// ShiftUp minus the mover's ShiftUp.
        /// </summary>
        private static float AutoArrangeNoteOrMark_GetTopDontMoveVertical(VR_MusObj NOrM_2Move, VR_MusObj parent)
        {
            Rectangle_ControlAOI parentAOI = parent.AreaOfInfluenceDouble;
            return (float)(parentAOI.Bounds.Top + parent.ShiftUp - NOrM_2Move.ShiftUp);
        }

        /// <summary>
        /// Set in RefreshAOIs when any item is a notehead or notehead placeholder. It selects the
        /// phase order used there.
        /// </summary>
        bool noteheadMode;
        private void RefreshAOIs_Notehead()
        {
            // Guide state rolls over once per safe action. The current guide becomes the last one,
            // and both shift totals restart, so several refreshes within one action share the same
            // guide.
            int currSNo = Session.SessionCurrent.SafeActionHelper_Global.SafeActionNumber;
            if (currSNo != lastGuideOffset_SetOnSafeActionNo)
            {
                LastGuideOffset = GuideOffsetHorizontally;
                lastGuideOffset_SetOnSafeActionNo = currSNo;
                oldGOHOffsetRightBy = 0;
                SetGuideOffsetHorizontally(null);
            }
            
            // A chord made only of rests needs no displacement or stem alignment.
            if (items.All(a => a.MusicRepresentation is Rest))
            {
                return;
            }

            // The reference notehead is the first item with a stem among its dependants.
            // Forwards-displaced notes are aligned to its stem or edge.
            VR_Notehead noteHead = items.First(mvr => mvr.MusicRepresentation.GetAllAOIDependants_Yield().Any(a => a is Stem || a is MusObjPlaceHolder_Stem)) as VR_Notehead;
            
            List<VR_Notehead> histOfNoteHeads = new List<VR_Notehead>();
            histOfNoteHeads.Add(noteHead);
            
            Tuple<VR_MusObj, NoteDisplacement>[] noteDispls;
            float xPos;
            LeftOrRight alignDir;
            // A placeholder guide is checked against the real notes at its beat. If it is
            // displaced, it becomes the current horizontal guide and is aligned to the right edge
            // of the reference notehead.
            if(items[0].MusicRepresentation is MusObjPlaceHolder_Notehead)
            {
                xPos = noteHead.AreaOfInfluence.Right;
                noteDispls = GetNoteDisplacement_Guide();
                VR_MusObj opted = noteDispls[0].Item1;
                if (noteDispls[0].Item2 == NoteDisplacement.Forwards)
                {
                    SetGuideOffsetHorizontally(opted);
                }
                alignDir = LeftOrRight.Right;
            }
            else
            {
                noteDispls = GetNoteDisplacements();
                // A StemDir value of 0 aligns by the right side, and any other value aligns by the
                // left. With an invisible stalk, the reference edge follows the stem direction
                // instead of the bind position.
                alignDir = (byte)items[0].StemDir == 0 ? LeftOrRight.Right : LeftOrRight.Left;
                if (SymbolAndEnumMethods.StalkShouldBeInvisible(noteHead.MRGeneric.SymbolType))
                {
                    xPos = noteHead.StemDir == StemDirection.Up ? noteHead.AreaOfInfluence.Left : noteHead.AreaOfInfluence.Right;
                }
                else
                {
                    xPos = noteHead.GetChildBindPositionX();
                }
            }
            //Aligning by left is the same as by right without some additional pixel math

            for(int i = 0; i < items.Length; i++)
            {
                VR_Notehead self = items[i] as VR_Notehead;
                // Only Forwards entries are moved. Both and None stay put. For example, with xPos
                // 40, right alignment and a note left of 28, the note moves 12 to the right.
                if (noteDispls[i].Item2 == NoteDisplacement.Forwards)
                {
                    int howRight;
                    if (alignDir == LeftOrRight.Left)
                    {
                        howRight = (int)Math.Round(xPos - self.AreaOfInfluence.Right);
                    }
                    else
                    {
                        howRight = (int)Math.Round(xPos - self.AreaOfInfluence.Left);
                    }
                    self.MoveControl(new System.Windows.Point(howRight, 0), null, out double overshootX);
                }
            }
        }

        /// <summary>
        /// Computes a target left edge for the mover's X-group AOI according to its direction. The
        /// return statement converts that target into a left for its own AOI.
        /// </summary>
        float AutoArrange_Horizontal(VR_MusObj NOrM_2Move)
        {
            float arrangeTo;
            VR_MusObj parent = NOrM_2Move.MusicRepresentation.GetParent().VR;
            AutoArrangeDirection dir = NOrM_2Move.MusicRepresentation.AutoArrangeDir;
            switch (dir)
            {
                // These directions keep the horizontal offset relative to the parent, using the
                // same ShiftL correction as the vertical case.
                case AutoArrangeDirection.Down:
                case AutoArrangeDirection.Next:
                case AutoArrangeDirection.Up:
                    Rectangle_ControlAOI parentAOI = parent.AreaOfInfluenceDouble;
                    arrangeTo = (float)(parentAOI.Bounds.Left + parent.ShiftL - NOrM_2Move.ShiftL);
                    break;
                case AutoArrangeDirection.Prev:
                    VR_MusObj[] aoiDependentsAlreadyArranged = AutoArrange_Horiz_GetAoidepsAlreadyArranged(NOrM_2Move, false, 
                        out int leftOfLeftmostImmovable, out _).ToArray();
                    float prev;
                    // When the highest-priority arranged dependant shares the mover's priority,
                    // the mover starts just left of the rightmost one. That start is capped at the
                    // leftmost obstacle, and Arranger_Control resolves the overlap. The resolved
                    // right edge becomes the boundary.
                    if (aoiDependentsAlreadyArranged.Any() &&
                        aoiDependentsAlreadyArranged.Max(a => a.MusicRepresentation.AutoArrangePriority) == NOrM_2Move.MusicRepresentation.AutoArrangePriority)
                    {
                        VR_MusObj[] samePriority = aoiDependentsAlreadyArranged.Where(a => a.MusicRepresentation.AutoArrangePriority == NOrM_2Move.MusicRepresentation.AutoArrangePriority).ToArray();
                        int topToUse = (int)Math.Floor(AutoArrangeNoteOrMark_GetTopDontMoveVertical(NOrM_2Move, NOrM_2Move.MusicRepresentation.GetParent().VR));
                        int rightMost = Math.Min(samePriority.Max(a => a.AreaOfInfluence_Group_X.Right), leftOfLeftmostImmovable);
                        
                        
                        RectangleInt fauxAOI = new RectangleInt(
                            rightMost - NOrM_2Move.AreaOfInfluence_Group_X.Width,
                            topToUse,
                            NOrM_2Move.AreaOfInfluence_Group_X.Width,
                            NOrM_2Move.AreaOfInfluence_Group_X.Height);
                        ac.AutoArrangeSingleItem(samePriority, NOrM_2Move, ref fauxAOI);
                        prev = fauxAOI.Right;
                    }
                    else
                    {
                        // Otherwise only vertically overlapping dependants are considered. The
                        // boundary is the leftmost of their groups and the parent. The out value
                        // is the same as before, because it does not depend on the intersection
                        // flag.
                        aoiDependentsAlreadyArranged = AutoArrange_Horiz_GetAoidepsAlreadyArranged(NOrM_2Move, true, out leftOfLeftmostImmovable, out _).ToArray();
                        if (aoiDependentsAlreadyArranged.Any())
                        {
                            int leftMost = aoiDependentsAlreadyArranged.Min(a => a.AreaOfInfluence_Group_X.Left);
                            prev = Math.Min(leftMost, parent.AreaOfInfluence.Left);
                        }
                        else
                        {
                            prev = parent.AreaOfInfluence.Left;
                        }
                    }
                    // Without obstacles, leftOfLeftmostImmovable is int.MaxValue, so this cap has
                    // no effect. The mover is then placed its width to the left. For example, prev
                    // 100 and width 12 give 88.
                    if (prev > leftOfLeftmostImmovable)
                    {
                        prev = leftOfLeftmostImmovable;
                    }
                    arrangeTo = prev - NOrM_2Move.AreaOfInfluence_Group_X.Width;
                    break;
                case AutoArrangeDirection.Since_Start:
                    IEnumerable<VR_MusObj> aoiDependentsAlreadyArranged2 = AutoArrange_Horiz_GetAoidepsAlreadyArranged(NOrM_2Move, true,
                        out _, out int rightOfRightmostImmovable);
                    float since;
                    if (aoiDependentsAlreadyArranged2.Any())
                    {
                        
                        // The mover starts at the rightmost edge of the vertically overlapping
                        // groups and the parent, and at least at the rightmost obstacle.
                        since = Math.Max(aoiDependentsAlreadyArranged2.Max(a => a.AreaOfInfluence_Group_X.Right), parent.AreaOfInfluence.Right);
                    }
                    else
                    {
                        since = parent.AreaOfInfluence.Right;
                    }
                    if(since < rightOfRightmostImmovable)
                    {
                        since = rightOfRightmostImmovable;
                    }
                    //due to aoi validitiy checks, we may not int-fy the result yet.
                    arrangeTo = since;
                    break;

                default:
                    throw new NotSupportedException("AutoArrangeDirection type not supported in parent version");
            }
            // For example, an own AOI left of 50, a group left of 45 and arrangeTo of 88 give 93.
            Rectangle_ControlAOI subAOI = NOrM_2Move.AreaOfInfluenceDouble;
            float toReturn = (float)(subAOI.Bounds.Left - NOrM_2Move.AreaOfInfluence_Group_X.Left + arrangeTo);
            return toReturn;
        }

        /// <summary>
        /// Arranged items that may push the mover vertically. Its criterion comes from the mover's
        /// vertical-overlap rule. A mover that is not a MusObj gets a criterion rejecting
        /// everything, so it yields nothing.
        /// </summary>
        private IEnumerable<VR_MusObj> AutoArrange_Vert_GetAoidepsAlreadyArranged(VR_MusObj NOrM_2Move)
        {
            Func<MusObj, bool> movingAble;
            if (NOrM_2Move.MusicRepresentation is MusObj mo)
            {
                movingAble = mo.AutoArrangeMoveIfOverlapping_Vertical;
            }
            else
            {
                movingAble = a => false;
            }
            return AutoArrange_GetAoidepsAlreadyArranged_Base(NOrM_2Move, movingAble).Where(a => Arranger_Control.SuitableForOffsettingY(a.MusicRepresentation));
        }
        /// <summary>
        /// Arranged items that may push the mover horizontally. It also reports the outer edges of
        /// the horizontal obstacles, or int.MaxValue and int.MinValue when there are none or when
        /// the mark is offset only by its parent's dependants.
        /// </summary>
        private IEnumerable<VR_MusObj> AutoArrange_Horiz_GetAoidepsAlreadyArranged(VR_MusObj NOrM_2Move, bool mustIntersectVertically, 
            out int leftOfLeftmostImmovable, out int rightOfRightmostImmovable)
        {
            Func<MusObj, bool> horizMovingAble;
            if(NOrM_2Move.MusicRepresentation is MusObj mo)
            {
                horizMovingAble = mo.AutoArrangeMoveIfOverlapping_Horiz;
            }
            else
            {
                horizMovingAble = a => false;
            }
            // The band tested for vertical intersection starts at the unshifted top from
            // AutoArrangeNoteOrMark_GetTopDontMoveVertical and spans the mover's own AOI height.
            int leftm = (int)Math.Floor(AutoArrangeNoteOrMark_GetTopDontMoveVertical(NOrM_2Move, NOrM_2Move.MusicRepresentation.GetParent().VR));

            IEnumerable<VR_MusObj> unfiltered = AutoArrange_GetAoidepsAlreadyArranged_Base(NOrM_2Move, horizMovingAble).Where(a =>
            {
                if (Arranger_Control.SuitableForOffsettingX_type(a.MusicRepresentation))
                {
                    if(mustIntersectVertically)
                    {
                        RectangleInt aoi_2 = a.AreaOfInfluence_Group_X;
                        return aoi_2.IntersectsWith_Vert(leftm, NOrM_2Move.AreaOfInfluence.Height);
                    }
                    return true;
                }
                return false;
            });

            bool isMarkWithOnlyParentsAsDeps = NOrM_2Move.MusicRepresentation is Mark markWithDeps &&
                SymbolAndEnumMethods.OnlyOffsetByParentsDeps(markWithDeps.Marktype);
            if (immovableObjects_Horiz != null && immovableObjects_Horiz.Any()
                && !isMarkWithOnlyParentsAsDeps)
            {
                leftOfLeftmostImmovable = immovableObjects_Horiz.Min(a => a.Left);
                rightOfRightmostImmovable = immovableObjects_Horiz.Max(a => a.Right);
                return unfiltered; 
            }

            leftOfLeftmostImmovable = int.MaxValue;
            rightOfRightmostImmovable = int.MinValue;
            return unfiltered;
        }



        /// <summary>
        /// Items and immovables that CompareByAAPEtc places before the mover, so they count as
        /// already arranged, filtered by the type criterion. Marks of a restricted type see only
        /// their leftmost parent and that parent's other children.
        /// </summary>
        private IEnumerable<VR_MusObj> AutoArrange_GetAoidepsAlreadyArranged_Base(VR_MusObj NOrM_2Move, Func<MusObj, bool> musObjTypeCriteria)
        {
            IEnumerable<VR_MusObj> toReturn = items.Concat(immovableObjects).Where(
                a => CompareByAAPEtc.CompareStatic(NOrM_2Move.MusicRepresentation, a.MusicRepresentation, true) > 0 &&
                     (musObjTypeCriteria is null || musObjTypeCriteria(a.MusicRepresentation as MusObj)));
            if(NOrM_2Move.MusicRepresentation is Mark mk)
            {
                if (SymbolAndEnumMethods.OnlyOffsetByParentsDeps(mk.Marktype))
                {
                    MusObj par = mk.GetParent_LeftMost();
                    toReturn = toReturn.Where(a => a.MusicRepresentation == par || a.MusicRepresentation.GetParent() == par);
                }
            }
            return toReturn;
        }
    }
}
