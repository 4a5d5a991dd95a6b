/*
 * Computes positions for a set of visual music objects and, recursively, for the objects whose
 * areas of influence (AOIs) depend on them. RefreshAOIs brackets the work between
 * CalcAOI_PerformRequest_Start and _End calls that receive the AOIs recorded beforehand. It sizes
 * the items, then hands each set of dependants to a fresh Arranger_Parent, so one level is
 * finished before the next is laid out. During a pass each item's Arranger points back here, so
 * AutoArrangeAOIDependent can place it beside objects ranked ahead of it. When the items include
 * noteheads, the chord's noteheads are aligned to the stem first and their AOIs are then passed
 * down as horizontal obstacles.
 */
using DRWPF.SydeRio;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using DRWPF.Windows;

namespace DRWPF.ControlLibrary
{
	/// <summary>
	/// Arranges AOIs
	/// </summary>
	public class Arranger_Parent
	{
		/// <summary>
		/// Kept sorted by Comparers.AAPComparer from the constructor, so index order is the order
		/// the lookups below rely on, e.g. items[0] as the reference notehead.
		/// </summary>
		VR_MusObj[] items;
		/// <summary>
		/// Set only on sub-arrangers built by RefreshAOIs_CallRecursively_Sub, and only non-null
		/// when the parent pass ran in notehead mode; on a top-level arranger it stays null.
		/// </summary>
		RectangleInt[] immovableObjects_Horiz;
		/// <summary>
		/// Never null after construction, so the Concat in
		/// AutoArrange_GetAoidepsAlreadyArranged_Base can always run.
		/// </summary>
		VR_MusObj[] immovableObjects;
		/// <summary>
		/// Recomputed at the start of every RefreshAOIs call.
		/// </summary>
		bool noteheadMode;
		Arranger_Control ac = new Arranger_Control(true);

		public Arranger_Parent(VR_MusObj[] visualReps, VR_MusObj[] immovables)
		{
			items = visualReps.OrderBy(a => a.MusicRepresentation, Comparers.AAPComparer).ToArray();
			// A null argument becomes an empty array; sub-arrangers always pass null.
			if (immovables == null) immovableObjects = new VR_MusObj[0];
			else immovableObjects = immovables;
		}

		/// <summary>
		/// Only items whose AutoArrangePriority exceeds AAPsLargerThan are sized and positioned;
		/// AAPsUpTo limits which dependants are refreshed in the recursive step.
		/// </summary>
		public void RefreshAOIs(bool forceDoEvenIfNotInvalid, short AAPsLargerThan, short AAPsUpTo)
		{
			// These snapshots are taken after each Start call and passed back to
			// CalcAOI_PerformRequest_End, which receives the before-and-after state of each item.
			var AoisPrior = new Dictionary<VR_MusObj, RectangleInt>(items.Length);
			var Yline2Graphs_X_AoisPrior = new Dictionary<VR_MusObj, RectangleInt>(items.Length);
			var Yline2Graphs_Y_AoisPrior = new Dictionary<VR_MusObj, RectangleInt>(items.Length);

			VR_MusObj[] itemsToPosition = items.Where(a => a.MusicRepresentation.AutoArrangePriority > AAPsLargerThan).ToArray();

			// True if at least one item is a notehead or notehead placeholder; items is then
			// non-empty, so items[0] below is safe.
			noteheadMode = items.Any(a => a.MusicRepresentation is Notehead || a.MusicRepresentation is MusObjPlaceHolder_Notehead);

			foreach (VR_MusObj visualRep in items)
			{
				// Assigned for this pass only and cleared at the end of the method.
				visualRep.Arranger = this;
				visualRep.CalcAOI_PerformRequest_Start(forceDoEvenIfNotInvalid);
				AoisPrior.Add(visualRep, visualRep.AreaOfInfluence);
				Yline2Graphs_X_AoisPrior.Add(visualRep, visualRep.AreaOfInfluence_Group_X);
				Yline2Graphs_Y_AoisPrior.Add(visualRep, visualRep.AreaOfInfluence_Group_YOffsetSuitable);
			}

			foreach (VR_MusObj NOrM_2Resize in itemsToPosition)
			{
				NOrM_2Resize.CalcAOI_Do_SetSize();
			}

			// In notehead mode the noteheads are positioned and aligned before dependants are
			// refreshed, because their final AOIs are handed down as obstacles.
			if (noteheadMode && itemsToPosition.Any())
			{
				foreach (VR_MusObj NOrM_2Resize in itemsToPosition) NOrM_2Resize.Position();

				RefreshAOIs_Notehead();
			}

			if (noteheadMode)
			{
				RectangleInt[] aoisOfNoteheads = items.Select(a => a.AreaOfInfluence).ToArray();
				int barNo = items[0].ParentContainer.b.BarNumber;
				// Dependants of every notehead in the chord are gathered into one sub-pass,
				// restricted to those whose container's b.BarNumber equals that of items[0].
				IEnumerable<IMusObjPlaceHolder> dependentsAllOverall = items.SelectMany(cur => cur.MusicRepresentation.GetAllAOIDependants_NonMutual_Yield()).Where(a => a.VR.ParentContainer.b.BarNumber == barNo);
				List<IMusObjPlaceHolder> refreshed = RefreshAOIs_CallRecursively_Sub(dependentsAllOverall, aoisOfNoteheads, AAPsLargerThan, AAPsUpTo);

				items.ForEach(cur => cur.Recalc_AOI_Groups(refreshed));
			}
			else
			{ 
				foreach (VR_MusObj visualRep in items)
				{
					// Outside notehead mode each item's dependants get their own sub-pass with no
					// horizontal obstacles.
					List<IMusObjPlaceHolder> refreshed = RefreshAOIs_CallRecursively_Sub(visualRep.MusicRepresentation.GetAllAOIDependants_NonMutual_Yield(), null, AAPsLargerThan, AAPsUpTo);

					visualRep.Recalc_AOI_Groups(refreshed);
				}
			}

			// Outside notehead mode items are positioned only after their dependants have been
			// refreshed.
			if (!noteheadMode) foreach (VR_MusObj NOrM_2Resize in itemsToPosition) NOrM_2Resize.Position();

			foreach (VR_MusObj visualRep in items) visualRep.CalcAOI_PerformRequest_End(AoisPrior[visualRep], Yline2Graphs_X_AoisPrior[visualRep], Yline2Graphs_Y_AoisPrior[visualRep]);

			foreach (VR_MusObj visualRep in items) 
				visualRep.Arranger = null;
		}
		/// <summary>
		/// Refreshes the dependants whose priority is at most AAPsUpTo through a new
		/// Arranger_Parent, which repeats the whole RefreshAOIs sequence one level down. It returns
		/// that filtered list, possibly empty, so the caller can recalculate its AOI groups.
		/// </summary>
		static List<IMusObjPlaceHolder> RefreshAOIs_CallRecursively_Sub(IEnumerable<IMusObjPlaceHolder> dependents, RectangleInt[] immovablesForSubsToAvoid_Horiz_AntiAircraft, short AAPsLargerThan, short AAPsUpTo)
		{
			// must force on parent, so that AOI_Group matches AOI if determining Mutual_AOI_Group before the call of 'RefreshAOIs_CallRecursively_Sub' on the child, because the 'AOI_Group_X' uses parent AOI
			List<IMusObjPlaceHolder> refreshed = dependents.Where(a => a.AutoArrangePriority <= AAPsUpTo).ToList();

			if (refreshed.Any())
			{
				refreshed.Sort(Comparers.AAPComparer);
				// The sub-arranger gets no immovables of its own; the only obstacles it sees are
				// the horizontal rectangles assigned on the next line.
				Arranger_Parent ap_ForSubChildren = new Arranger_Parent(refreshed.Select(a => a.VR).ToArray(), null);

				ap_ForSubChildren.immovableObjects_Horiz = immovablesForSubsToAvoid_Horiz_AntiAircraft;
				// The flag is raised only while the sub-pass runs and lowered right after it.
				refreshed.ForEach(a => a.VR.suppressParentAOIChangedNotification = true);

				ap_ForSubChildren.RefreshAOIs(true, AAPsLargerThan, AAPsUpTo);

				refreshed.ForEach(a => a.VR.suppressParentAOIChangedNotification = false);
			}

			return refreshed;
		}
		/// <summary>
		/// Moves each notehead marked Logical_Default so it lines up with the chord's stem
		/// position, and leaves the others where they are. An all-rest chord returns without doing
		/// anything.
		/// </summary>
		void RefreshAOIs_Notehead()
		{
			if (items.All(a => a.MusicRepresentation is Rest))
				return;

			// The reference notehead is the first item with a stem or stem placeholder among its
			// dependants.
			VR_Notehead notehead = items.First(mvr => mvr.MusicRepresentation.GetAllAOIDependants_Yield().Any(a => a is Stem || a is MusObjPlaceHolder_Stem)) as VR_Notehead;

			var withDisplacements = GetNoteDisplacements();

			float pos_Chord;
			// Stem up (singleUp) aligns noteheads by their left edge; any other direction aligns
			// them by their right edge.
			LeftOrRight stemDir = items[0].StemDir == StemDirection.singleUp ? LeftOrRight.right : LeftOrRight.left;

			// With an invisible stalk, the reference notehead's AOI edge on the stem side is used
			// in place of the child bind position.
			if (notehead.MRGeneric.SymbolType.StalkShouldBeInvisible())
				pos_Chord = notehead.StemDir == StemDirection.singleDown ? notehead.AreaOfInfluence.Left : notehead.AreaOfInfluence.Right;
			else
				pos_Chord = notehead.GetChildBindPositionX();

			for (int i = 0; i < items.Length; i++)
			{
				VR_Notehead cur = items[i] as VR_Notehead;
				if (withDisplacements[i].Item2 == NoteDisplacement.Logical_Default)
				{
					int movement;
					if (stemDir == LeftOrRight.left)
					{
						// Moves the right edge onto pos_Chord. With the other stem direction the
						// left edge is used: for pos_Chord 100 and a left edge of 88.6, the
						// movement is Math.Round(11.4) = 11.
						movement = (int)Math.Round(pos_Chord - cur.AreaOfInfluence.Right);
					}
					else
					{
						movement = (int)Math.Round(pos_Chord - cur.AreaOfInfluence.Left);
					}
					
					double shiftL;
					cur.MoveControl(new System.Windows.Point(movement, 0), null, out shiftL);
				}
			}
		}
		public Tuple<VR_MusObj, NoteDisplacement>[] GetNoteDisplacements()
		{
			var ret = new Tuple<VR_MusObj, NoteDisplacement>[items.Length];
			ret[0] = new Tuple<VR_MusObj, NoteDisplacement>(items[0], NoteDisplacement.Default);
			for (int i = 1; i < items.Length; i++)
			{
				VR_MusObj cur = items[i];
				NoteDisplacement nd;
				if (ret.Take(i).Where(a => Math.Abs(a.Item1.MusicRepresentation.GetLocationY().Line - cur.MusicRepresentation.GetLocationY().Line) <= 1).Select(a => a.Item2).ToArray().Any(a => a == NoteDisplacement.Default))
				{
					if (ret.Take(i).Where(a => a.Item1.MusicRepresentation.GetLocationY().Line == cur.MusicRepresentation.GetLocationY().Line).Select(a => a.Item2).ToArray().Any(a2 => a2 == NoteDisplacement.Logical_Default))
						nd = NoteDisplacement.Logical_Displaced;
					else
						nd = NoteDisplacement.Logical_Default;
				}
				else
					nd = NoteDisplacement.Default;
				ret[i] = new Tuple<VR_MusObj, NoteDisplacement>(cur, nd);
			}

			return ret;
		}

		/// <summary>
		/// Places c horizontally first and then vertically, passing on how far the horizontal step
		/// moved its AOI.
		/// </summary>
		public PointF AutoArrangeAOIDependent(VR_MusObj c)
		{
			float posX = AutoArrange_Horizontal(c);
									
			float posY = this.AutoArrangeNoteOrMark_Vertical_singular(c, posX - c.AreaOfInfluence.Left); // it's a child, so must position vertically after positioning horizontally
			return new PointF(posX, posY);
		}

		/// <summary>
		/// Uses the item's own parent and its own AutoArrangeDir.
		/// </summary>
		float AutoArrangeNoteOrMark_Vertical_singular(VR_MusObj NOrM_2Move, float shiftRight) { return AutoArrangeNoteOrMark_Vertical_singular(NOrM_2Move, NOrM_2Move.MusicRepresentation.GetParent().VR, shiftRight, NOrM_2Move.MusicRepresentation.AutoArrangeDir); }
		public float AutoArrangeNoteOrMark_Vertical_singular(VR_MusObj NOrM_2Move, VR_MusObj parent, float shiftRight, AutoArrangeDirection aadOverride) 
		{
			return AutoArrangeNoteOrMark_Vertical_singular(NOrM_2Move, NOrM_2Move.AreaOfInfluence, NOrM_2Move.AreaOfInfluence_Group_YOffsetSuitable.Height, parent, shiftRight, aadOverride);
		}
		/// <summary>
		/// Returns the new top for NOrM_2Move. Up stacks it past the largest bottom of objects
		/// ranked ahead of it and of its parent, plus 6. Down stacks it before the smallest of
		/// their tops, minus its group height and 6. For example, with Down, a parent top of 50, no
		/// others and a height of 12, the result is 50 - 12 - 6 = 32. None, Lateral and Forward
		/// keep the parent's top.
		/// </summary>
		public float AutoArrangeNoteOrMark_Vertical_singular(VR_MusObj NOrM_2Move, RectangleInt aoiOfNOrM, int aoiYGroupOfNOrM_Height, VR_MusObj parent, float shiftRight, AutoArrangeDirection aadOverride)
		{
			float top2Move; // thinking of the bind direction in some cases it may be more accurate to structure one BackToProportion two times, and set the x to the other of the two values. Not needed for now because that's worst case subtrated from shiftUpTotal
			switch (aadOverride)
			{
				case AutoArrangeDirection.None:
				case AutoArrangeDirection.Lateral:
				case AutoArrangeDirection.Forward:
				    top2Move = AutoArrangeNoteOrMark_GetTopDontMoveVertical(NOrM_2Move, parent);
					break;
				case AutoArrangeDirection.Up:
				{
					IEnumerable<VR_MusObj> AOIdependentsAlreadyArranged = AutoArrange_Vert_GetAoidepsAlreadyArranged(NOrM_2Move);
					
					if(AOIdependentsAlreadyArranged.Any())
					{
						// The rectangle is shifted horizontally to where the horizontal step
						// placed it, so the overlap test uses the new x.
						RectangleInt aoi = GenMethods.MoveRectangle((int)Math.Round(shiftRight + aoiOfNOrM.Left), 0, aoiOfNOrM);

						int maxBottomOfOthers = AOIdependentsAlreadyArranged.Max(a => a.GetBottomForArranging(aoi, NOrM_2Move.ParentContainer.b.BarNumber, NOrM_2Move.MusicRepresentation.beat, NOrM_2Move.MusicRepresentation.GnOrder)); // annoying problem here is that [the lead barline] may not have been moved yet, as it is when autoarranging after reading XML
						top2Move = Math.Max(maxBottomOfOthers, parent.AreaOfInfluence.Bottom);
					}
					else
					{
						top2Move = parent.AreaOfInfluence.Bottom;
					}
					
					if (NOrM_2Move.MusicRepresentation is Mark && parent is VR_Notehead)
					{
						// A Mark on a notehead may not go beyond the y given by its MinLine; in
						// the Down case MaxLine caps it in the same way.
						float minAllowable = NOrM_2Move.GetSession().Line2YPos(0, (NOrM_2Move.MusicRepresentation as Mark).MinLine, -NOrM_2Move.ShiftUpTotal); // only support one system which is sufficient given x position and 0
						if (top2Move < minAllowable)
							top2Move = minAllowable;
					}

					top2Move += 6; // you'd think this would be +2, but then it doesn't align nicely with screen/print. Actually before I fixed things, it was for beams, which followed the note, and now they don't. Still' confusing and bothers me. Could also put symbol to pos in resource, topfromline, rule used in editmode, but doing it for every symbol would be a pain
				}
					break;
				case AutoArrangeDirection.Down:
				{					
					IEnumerable<VR_MusObj> AOIdependentsAlreadyArranged = AutoArrange_Vert_GetAoidepsAlreadyArranged(NOrM_2Move);

					if (AOIdependentsAlreadyArranged.Any())
					{
						RectangleInt aoi = GenMethods.MoveRectangle((int)Math.Round(shiftRight + aoiOfNOrM.Left), 0, aoiOfNOrM);

						int minTopOfOthers = AOIdependentsAlreadyArranged.Min(a => a.GetTopForArranging(aoi, parent.ParentContainer.b.BarNumber, NOrM_2Move.MusicRepresentation.beat, NOrM_2Move.MusicRepresentation.GnOrder));
						top2Move = Math.Min(minTopOfOthers, parent.AreaOfInfluence.Top);
					}
					else
					{
						top2Move = parent.AreaOfInfluence.Top;					
					}		
					
					if (NOrM_2Move.MusicRepresentation is Mark && parent is VR_Notehead)
					{
						float maxAllowable = NOrM_2Move.GetSession().Line2YPos(0, (NOrM_2Move.MusicRepresentation as Mark).MaxLine, aoiYGroupOfNOrM_Height - NOrM_2Move.ShiftUpTotal);
						if (top2Move > maxAllowable)
							top2Move = maxAllowable;
					}

					top2Move -= aoiYGroupOfNOrM_Height;

					top2Move -= 6; // see the comment in the Up case.
				}
					break;
				default:
					// Directions with no case here keep the current top.
					top2Move = (float)NOrM_2Move.AreaOfInfluenceDouble.Bounds.Top;
					break;
			}
			return top2Move;
		}
		/// <summary>
		/// Parent's top adjusted by the difference in ShiftUp, e.g. a top of 20, parent ShiftUp 3
		/// and own ShiftUp 1 give 22.
		/// </summary>
		static float AutoArrangeNoteOrMark_GetTopDontMoveVertical(VR_MusObj NOrM_2Move, VR_MusObj parent) { return (float)(parent.AreaOfInfluenceDouble.Bounds.Top + parent.ShiftUp - NOrM_2Move.ShiftUp); }
		/// <summary>
		/// Works out posX as the target left edge of the item's horizontal AOI group. The return
		/// line converts this to a control position: with Bounds.Left 40, group left 35 and posX
		/// 100, it returns 105.
		/// </summary>
		float AutoArrange_Horizontal(VR_MusObj NOrM_2Move)
		{
			float posX;
			switch (NOrM_2Move.MusicRepresentation.AutoArrangeDir)
			{
				case AutoArrangeDirection.None:
				case AutoArrangeDirection.Up:
				case AutoArrangeDirection.Down:
					// None, Up and Down keep the parent's left edge, corrected for the difference
					// in ShiftL.
					VR_MusObj parent = NOrM_2Move.MusicRepresentation.GetParent().VR;
					posX = (float)(parent.AreaOfInfluenceDouble.Bounds.Left + parent.ShiftL - NOrM_2Move.ShiftL);
					break;
				case AutoArrangeDirection.Lateral:
					int leftOfLeftmostImmovabe, rightOfRightmostImmovable;
					VR_MusObj[] AOIdependentsAlreadyArranged = AutoArrange_Horiz_GetAoidepsAlreadyArranged(NOrM_2Move, false, out leftOfLeftmostImmovabe, out rightOfRightmostImmovable).ToArray();

					if (AOIdependentsAlreadyArranged.Any())
					{
						int maxPriority = AOIdependentsAlreadyArranged.Max(a => a.MusicRepresentation.AutoArrangePriority);
						// When the highest-ranked already-arranged object has the same priority as
						// this one, the same-priority objects are handed to ac, starting with the
						// group's right edge at their rightmost right edge. That edge never lies
						// beyond the leftmost immovable.
						if (maxPriority == NOrM_2Move.MusicRepresentation.AutoArrangePriority)
						{
							VR_MusObj[] overlapAndSamePriority = AOIdependentsAlreadyArranged.Where(a => a.MusicRepresentation.AutoArrangePriority == NOrM_2Move.MusicRepresentation.AutoArrangePriority).ToArray();

							int topToAvoid = (int)Math.Floor(AutoArrangeNoteOrMark_GetTopDontMoveVertical(NOrM_2Move, NOrM_2Move.MusicRepresentation.GetParent().VR));
							int rightOMostRight = Math.Min(overlapAndSamePriority.Max(a => a.AreaOfInfluence_Group_X.Right), leftOfLeftmostImmovabe);

							RectangleInt AOI_GroupX = new RectangleInt(rightOMostRight - NOrM_2Move.AreaOfInfluence_Group_X.Width, topToAvoid, NOrM_2Move.AreaOfInfluence_Group_X.Width, NOrM_2Move.AreaOfInfluence_Group_X.Height);							
							ac.AutoArrangeSingleItem(overlapAndSamePriority, NOrM_2Move, ref AOI_GroupX);

							posX = AOI_GroupX.Right;
							if (posX > leftOfLeftmostImmovabe)
							{
								posX = leftOfLeftmostImmovabe;
							}

							posX -= NOrM_2Move.AreaOfInfluence_Group_X.Width;
							// This break leaves the switch; every other path falls through to the
							// intersecting search below.
							break;
						}
					}

					// Fallback: places the group left of every vertically overlapping object and
					// of the parent, never right of the leftmost immovable.
					AOIdependentsAlreadyArranged = AutoArrange_Horiz_GetAoidepsAlreadyArranged(NOrM_2Move, true, out leftOfLeftmostImmovabe, out rightOfRightmostImmovable).ToArray();

					if (AOIdependentsAlreadyArranged.Any())
					{
						int min = AOIdependentsAlreadyArranged.Min(a => a.AreaOfInfluence_Group_X.Left);
						posX = Math.Min(min, NOrM_2Move.MusicRepresentation.GetParent().VR.AreaOfInfluence.Left);
					}
					else
					{
						posX = NOrM_2Move.MusicRepresentation.GetParent().VR.AreaOfInfluence.Left;
					}
					if (posX > leftOfLeftmostImmovabe)
					{
						posX = leftOfLeftmostImmovabe;
					}

					posX -= NOrM_2Move.AreaOfInfluence_Group_X.Width;
					break;
				case AutoArrangeDirection.Forward:
				{
					int leftOfLeftmostImmovabe2, rightOfRightmostImmovable2;
					IEnumerable<VR_MusObj> AOIdependentsAlreadyArranged2 = AutoArrange_Horiz_GetAoidepsAlreadyArranged(NOrM_2Move, true, out leftOfLeftmostImmovabe2, out rightOfRightmostImmovable2);

					if (AOIdependentsAlreadyArranged2.Any())
					{
						int max = AOIdependentsAlreadyArranged2.Max(a => a.AreaOfInfluence_Group_X.Right);
						// Forward places the group after the rightmost overlapping object or the
						// parent's right edge, and never before the rightmost immovable.
						posX = Math.Max(max, NOrM_2Move.MusicRepresentation.GetParent().VR.AreaOfInfluence.Right);
					}
					else
					{
						posX = NOrM_2Move.MusicRepresentation.GetParent().VR.AreaOfInfluence.Right;
					}
					if (posX < rightOfRightmostImmovable2)
						posX = rightOfRightmostImmovable2;
				}
					break;
				default:
					throw new NotSupportedException("AutoArrangeDirection type not supported in parent version");
			}

			return (float)(NOrM_2Move.AreaOfInfluenceDouble.Bounds.Left - NOrM_2Move.AreaOfInfluence_Group_X.Left + posX);
		}

		IEnumerable<VR_MusObj> AutoArrange_Vert_GetAoidepsAlreadyArranged(VR_MusObj NOrM_2Move)
		{
			Func<MusObj, bool> musObjTypeCriteria;
			if (NOrM_2Move.MusicRepresentation is MusObj)
				musObjTypeCriteria = (NOrM_2Move.MusicRepresentation as MusObj).AutoArrangeMoveIfOverlapping_Vertical;
			else
				musObjTypeCriteria = a => false;

			// Keeps only objects that Arranger_Control.SuitableForOffsettingY accepts.
			return AutoArrange_GetAoidepsAlreadyArranged_Base(NOrM_2Move, musObjTypeCriteria).Where(a => Arranger_Control.SuitableForOffsettingY(a.MusicRepresentation));
		}
		IEnumerable<VR_MusObj> AutoArrange_Horiz_GetAoidepsAlreadyArranged(VR_MusObj NOrM_2Move, bool mustIntersectVertically, out int leftOfLeftmostImmovable, out int rightOfRightmostImmovable)
		{
			Func<MusObj, bool> musObjTypeCriteria;
			if (NOrM_2Move.MusicRepresentation is MusObj)
				musObjTypeCriteria = (NOrM_2Move.MusicRepresentation as MusObj).AutoArrangeMoveIfOverlapping_Horiz;
			else
				musObjTypeCriteria = a => false;

			// Vertical overlap is tested at the top the item would have if it kept its parent's
			// vertical position.
			int top = (int)Math.Floor(AutoArrangeNoteOrMark_GetTopDontMoveVertical(NOrM_2Move, NOrM_2Move.MusicRepresentation.GetParent().VR));			

			var toRet = AutoArrange_GetAoidepsAlreadyArranged_Base(NOrM_2Move, musObjTypeCriteria).Where(a =>
				{
					if(Arranger_Control.SuitableForOffsettingX_type(a.MusicRepresentation))
						return (!mustIntersectVertically || a.AreaOfInfluence_Group_X.IntersectsWith_Vert(top, NOrM_2Move.AreaOfInfluence.Height));
					return false;
				});

			// Marks whose type reports OnlyOffsetByParentsDeps ignore the horizontal immovables.
			bool onlyOffsetByParent = NOrM_2Move.MusicRepresentation is Mark && (NOrM_2Move.MusicRepresentation as Mark).Marktype.OnlyOffsetByParentsDeps();
			if (immovableObjects_Horiz != null && immovableObjects_Horiz.Any() && !onlyOffsetByParent)
			{
				leftOfLeftmostImmovable = immovableObjects_Horiz.Min(a => a.Left);
				rightOfRightmostImmovable = immovableObjects_Horiz.Max(a => a.Right);
			}
			else
			{
				// With no immovables, these extremes make the later clamps against them have no
				// effect.
				leftOfLeftmostImmovable = int.MaxValue;
				rightOfRightmostImmovable = int.MinValue;
			}

			return toRet;
		}

		/// <summary>
		/// Candidates come from both items and immovableObjects and must rank ahead of NOrM_2Move
		/// by CompareByAAPEtc (a positive result) and pass the type filter. A null filter accepts
		/// everything, and non-MusObj callers pass one that rejects everything.
		/// </summary>
		IEnumerable<VR_MusObj> AutoArrange_GetAoidepsAlreadyArranged_Base(VR_MusObj NOrM_2Move, Func<MusObj, bool> musObjTypeCriteria)
		{
			var toRet = items.Concat(immovableObjects).Where(a => CompareByAAPEtc.CompareStatic(NOrM_2Move.MusicRepresentation, a.MusicRepresentation, true) > 0 
				&& (musObjTypeCriteria == null || musObjTypeCriteria(a.MusicRepresentation as MusObj)));

			if (NOrM_2Move.MusicRepresentation is Mark)
			{
				Mark NOrM_2MoveAsMark = NOrM_2Move.MusicRepresentation as Mark;
				if (NOrM_2MoveAsMark.Marktype.OnlyOffsetByParentsDeps())
				{
					MusObj par = NOrM_2MoveAsMark.GetParent_LeftMost();
					// Such marks only avoid their leftmost parent and that parent's direct
					// children.
					toRet = toRet.Where(a => a.MusicRepresentation == par || a.MusicRepresentation.GetParent() == par);
				}
			}

			return toRet;
		}
	}
}
