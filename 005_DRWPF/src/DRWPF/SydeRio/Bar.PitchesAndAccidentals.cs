/*
 * Moves notes and marks between staff lines and keeps their accidentals consistent when pitches,
 * clefs or key signatures change. Pitch-keeping edits collect the affected items and pair each
 * with its current pitch. SetPitches then turns each pitch back into a line and an accidental
 * under the clef and key signature in force at that item. Accidental edits go through the Notify
 * methods, which adjust the next note on the same line in the bar so it keeps sounding as before.
 * Those methods return early while SuppressAccidentalRefresh.Suppress is set, and most of them set
 * it around their own mark changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRWPF.ControlLibrary;

namespace DRWPF.SydeRio
{
  public partial class Bar : DRWPF.ControlLibrary.SafeActionObjectDud, IDisposable, IProtoSerialisable_HeirachialPostMod, IDocumentComponent, DRWPF.ControlLibrary.IBubbleGetParent, IComparable<Bar>
  {

    public void RetainPitches_Clef_SetLine(
      int addThisManyLines,
      float beatsFromInclusive,
      float beatsToInclusive,
      bool transposeRests,
      MusObj[] excludedFromTransposition)
    {
      // Skips AOI children and explicitly excluded objects. Marks are kept only when their type is
      // not standalone, and text marks are skipped. Rests move only when transposeRests is set.
      Func<MusObj, bool> func = a =>
      {
        if (a.IsAOIChild || excludedFromTransposition != null && excludedFromTransposition.Contains<MusObj>(a))
          return false;
        if (a is Mark)
          return !((Mark) a).Marktype.IsStandalone();
        if (a is TextMark)
          return false;
        return transposeRests || !(a is Rest);
      };
      // The moves share one safe action. Refresh is suppressed so that the Notify methods return
      // early while lines change, and the suppression is rolled back before the action ends.
      this.VR.StartSafeAction(new UndoLevel?(default(UndoLevel)), SafeActionType.Unspecified);
      this.SuppressAccidentalRefresh.Suppress = true;
      foreach (MusObj musObj in this.GetAOIDependents_BeatsRangeBetween(beatsFromInclusive, beatsToInclusive).Where<MusObj>(func))
        musObj.SetLine((sbyte) (musObj.line + addThisManyLines));
      this.SuppressAccidentalRefresh.RollBack();
      this.VR.EndSafeAction();
    }

    /// <summary>
    /// Pairs each note, grace note and (optionally) rest affected by a clef or key signature change
    /// with the pitch it has at the time of the call. SetPitches can later give each item that same
    /// pitch under whatever clef and key signature then apply.
    /// </summary>
    private Tuple<MusObj_NoteType, Pitch>[] GetRetainPitchesMap(
      Mark KS2BChanged,
      bool includeRests)
    {
      return this.GetItemsAffectedByClefOrKSChange(KS2BChanged, includeRests).Select<MusObj_NoteType, Tuple<MusObj_NoteType, Pitch>>(a => new Tuple<MusObj_NoteType, Pitch>(a, PitchMethods.GetPitch(a))).ToArray<Tuple<MusObj_NoteType, Pitch>>();
    }

    /// <summary>
    /// Collects items from the changed mark's beat up to, but not including, the next key signature
    /// change (for a key signature) or the next clef (otherwise), across bars. Bar numbers are used
    /// directly as indices into parentVoice.Bars.
    /// </summary>
    private List<MusObj_NoteType> GetItemsAffectedByClefOrKSChange(
      Mark item2Change,
      bool includeRests)
    {
      float untilBeat;
      int untilBarNumber;
      if (item2Change is KeySignature)
      {
        KeySigManager.GetNextKSChange(item2Change.beat, out untilBarNumber, out untilBeat);
      }
      else
      {
        Mark nextClef = this.GetNextClef(item2Change.beat, item2Change, false);
        // With no later clef, the range runs to the end of the voice's last bar.
        if (nextClef == null)
        {
          untilBeat = float.PositiveInfinity;
          untilBarNumber = this.parentVoice.Bars.Count - 1;
        }
        else
        {
          untilBeat = nextClef.beat;
          untilBarNumber = nextClef.ParentBar.BarNumber;
        }
      }
      List<MusObj_NoteType> items = new List<MusObj_NoteType>();
      // Example: a clef at bar 3 beat 2.5 with the next clef at bar 5 beat 2 covers bar 3 from
      // beat 2.5, all of bar 4, and bar 5 up to beat 2 exclusive. Beat 1 and positive infinity
      // stand for a bar's start and end.
      for (int barNumber = this.BarNumber; barNumber <= untilBarNumber; ++barNumber)
      {
        float currBeatFrom = barNumber == this.BarNumber ? item2Change.beat : 1f;
        float currBeatTo = barNumber == untilBarNumber ? untilBeat : float.PositiveInfinity;
        Bar bar = this.parentVoice.Bars[barNumber];
        IEnumerable<Notehead> source = bar.MyNotes.Notes.Where<Notehead>(a => a.beat.BeatLargerThanOrEqual(currBeatFrom) && a.beat.BeatSmallerThan(currBeatTo));
        // For a key signature change, a notehead whose tie chain reaches back before the change is
        // left out, so it keeps the pitch of the note it is tied from.
        if (item2Change is KeySignature)
          source = source.Where<Notehead>(cur => !cur.GetTiedTo_Chain(Strictness.Strict).Any<INoteheadOrGracenote>(a => a.IsBefore(this, item2Change.beat)));
        items.AddRange(source);
        items.AddRange(bar.MyNotes.GraceNotes.Where<Notehead_Grace>(a => a.beat.BeatLargerThanOrEqual(currBeatFrom) && a.beat.BeatSmallerThan(currBeatTo)));
        if (includeRests)
          items.AddRange(bar.MyNotes.Rests.Where<Rest>(a => a.beat.BeatLargerThanOrEqual(currBeatFrom) && a.beat.BeatSmallerThan(currBeatTo)));
      }
      // Noteheads, grace notes and rests are appended in separate passes for each bar, so the
      // combined list is re-sorted with BeatComparer_M.
      items.Sort(Comparers.BeatComparer_M);
      return items;
    }

    /// <summary>
    /// Every involved bar has refresh suppressed and a safe action open before any pitch is
    /// applied. These are closed only after all items are set, so items spread over several bars
    /// form one batch. An empty map returns before anything is opened.
    /// </summary>
    internal static void SetPitches(Tuple<MusObj_NoteType, Pitch>[] map)
    {
      if (!map.Any<Tuple<MusObj_NoteType, Pitch>>())
        return;
      // Each bar is opened once, even when it holds several items.
      Bar[] array = map.Select<Tuple<MusObj_NoteType, Pitch>, Bar>(a => a.Item1.ParentBar).Distinct<Bar>().ToArray<Bar>();
      foreach (Bar bar in array)
      {
        bar.SuppressAccidentalRefresh.Suppress = true;
        bar.VR.StartSafeAction(new UndoLevel?(default(UndoLevel)), SafeActionType.Unspecified);
      }
      // Each item is pitched against the key signature in force at its own bar and beat.
      for (int index = 0; index < map.Length; ++index)
      {
        Tuple<MusObj_NoteType, Pitch> tuple = map[index];
        KeySignature prevKs = tuple.Item1.ParentBar.GetPrevKS(tuple.Item1.beat, null);
        sbyte line = PitchMethods.Pitch2Line(tuple.Item1.ParentBar.GetPrevClef(tuple.Item1.beat, null, false), tuple.Item2, prevKs);
        tuple.Item1.SetLine(line);
        MarkType accidentalRequired = PitchMethods.GetAccidentalRequired(tuple.Item2, prevKs);
        tuple.Item1.ParentBar.ApplyAccidental_Unsafe(tuple.Item1, accidentalRequired);
      }
      foreach (Bar bar in array)
      {
        bar.SuppressAccidentalRefresh.RollBack();
        bar.VR.EndSafeAction();
      }
    }

    /// <summary>
    /// Sets the line and accidental for one item without opening a safe action or suppressing
    /// refresh itself. Rests get only a line. No accidental is applied in a bar where
    /// GetMarriedBars yields two or more bars.
    /// </summary>
    public static void SetPitch_Unsafe(MusObj_NoteType m, Pitch p)
    {
      KeySignature prevKs = m.ParentBar.GetPrevKS(m.beat, null);
      sbyte line = PitchMethods.Pitch2Line(m.ParentBar.GetPrevClef(m.beat, null, false), p, prevKs);
      m.SetLine(line);
      if (m is Rest || !m.ParentBar.Legal2AddAccidentalsToBar())
        return;
      MarkType accidentalRequired = PitchMethods.GetAccidentalRequired(p, prevKs);
      m.ParentBar.ApplyAccidental_Unsafe(m, accidentalRequired);
    }

    public bool Legal2AddAccidentalsToBar()
    {
      return this.parentVoice.ParentMuso.GetMarriedBars(this).Count<Bar>() < 2;
    }

    /// <summary>
    /// True only for noteheads and grace notes whose current accidental differs from
    /// accidental2Add; rests and other types always give false.
    /// </summary>
    public bool Legal2AddAccidental(MusObj_NoteType m, MarkType accidental2Add)
    {
      return (m is Notehead || m is Notehead_Grace) && PitchMethods.GetAccidental(m) != accidental2Add;
    }

    public void ApplyAccidental_Unsafe(MusObj_NoteType nh, MarkType accidentalOrNone)
    {
      this.ApplyAccidental_Unsafe(nh, accidentalOrNone, false);
    }

    /// <summary>
    /// If the note already sounds with the wanted accidental, an explicit mark is removed only when
    /// the note would read the same without it. None (no accidental asked for) takes the key
    /// signature's accidental or a natural, and other types replace or add a mark.
    /// </summary>
    private void ApplyAccidental_Unsafe(
      MusObj_NoteType nh,
      MarkType accidentalOrNone,
      bool forceApply)
    {
      if (PitchMethods.GetAccidental(nh) == accidentalOrNone)
      {
        Mark markOfAccidental = this.GetAccidentalMark(nh);
        if (markOfAccidental == null || PitchMethods.GetAccidental(nh, true) != accidentalOrNone)
          return;
        this.RemoveMark(markOfAccidental, true);
      }
      else if (accidentalOrNone == MarkType.None)
        this.ApplyAccidentalOfKeySignature(nh);
      else
      {
        // An existing mark is removed when the note already reads as wanted without it, and is
        // retyped otherwise, rather than a second mark being added.
        Mark mark = this.GetAccidentalMark(nh);
        if (mark != null)
        {
          if (mark != null && PitchMethods.GetAccidental(nh, true) == accidentalOrNone)
            this.RemoveMark(mark, true);
          else
            mark.Marktype = accidentalOrNone;
        }
        else
          this.AddMark(new Mark(accidentalOrNone, nh.line, nh.beat, nh.beat, nh, this.GetSession()), false);
      }
    }

    public void ApplyAccidentalOfKeySignature(MusObj_NoteType nh)
    {
      // Opens its own safe action, unlike the _Unsafe methods, so it can be called on its own.
      this.VR.StartSafeAction(new UndoLevel?(default(UndoLevel)), SafeActionType.Unspecified);
      KeySignature prevKs = this.GetPrevKS(nh.beat, null);
      // When the key signature covers this line, its accidental is applied; otherwise a natural.
      this.ApplyAccidental_Unsafe(nh, prevKs.AccidentalLines.Contains<sbyte>(nh.line) ? prevKs.Accidental : MarkType.Unknown, false);
      this.VR.EndSafeAction();
    }

    /// <summary>
    /// Disposes any accidental already on the same line, beat and grace order, so a new accidental
    /// replaces rather than stacks. The matches are copied with ToArray before any of them is
    /// disposed.
    /// </summary>
    public void AccidentalAboutToBeAdded(Mark accid)
    {
      this.MyMarks.Marks.Where<Mark>(a => a.line == accid.line && a.Marktype.IsAccidental() && a.beat.BeatEquals(accid.beat) && a.GnOrder == accid.GnOrder).ToArray<Mark>().ForEach<Mark>(a => a.DeepDispose());
    }

    /// <summary>
    /// Keeps the next note on the same line in this bar sounding as it did before the new
    /// accidental. A matching accidental on that note becomes redundant and is disposed. A note
    /// without one gets the accidental that was in force before this one. The accidental's own note
    /// is excluded from the search.
    /// </summary>
    public void NotifyAccidentalAdded(Mark accid)
    {
      // Returns while suppressed, so this method does nothing during a batch or while another
      // notification is running.
      if (this.SuppressAccidentalRefresh.Suppress)
        return;
      this.SuppressAccidentalRefresh.Suppress = true;
      MusObj_NoteType nextNh = this.Accidental_GetNextNH(accid.beat, accid.GnOrder, accid.line, true, accid.GetParent_RightMost() as MusObj_NoteType);
      if (nextNh != null)
      {
        Mark markOfAccidental = this.GetAccidentalMark(nextNh);
        if (markOfAccidental != null)
        {
          if (markOfAccidental.Marktype == accid.Marktype)
            markOfAccidental.DeepDispose();
        }
        else
        {
          // Example: with a sharp earlier on the line and a natural added at beat 2, the next note
          // on that line at beat 3 gets a sharp mark.
          Mark newM = new Mark(this.GetPrevAccidental(accid.beat, accid.GnOrder, accid.line), nextNh.line, nextNh.beat, nextNh.beat, nextNh, this.GetSession());
          this.AddMark(newM, false);
        }
      }
      this.SuppressAccidentalRefresh.RollBack();
    }

    private Mark GetAccidentalMark(MusObj_NoteType m)
    {
      return m.AOIDeps_Marks.FirstOrDefault<Mark>(a => a.Marktype.IsAccidental());
    }

    /// <summary>
    /// When a note with an accidental leaves oldLine, its mark is disposed. The next note left on
    /// oldLine is then either given the old accidental type or has a now-redundant mark removed,
    /// through NotifyAccidentalChanged_AddMark2Subsequent with an inclusive start.
    /// </summary>
    public void NotifyNoteheadOrGNMoved(MusObj_NoteType nh, sbyte oldLine)
    {
      if (this.SuppressAccidentalRefresh.Suppress)
        return;
      this.SuppressAccidentalRefresh.Suppress = true;
      Mark mark = nh.AOIDeps_Marks.FirstOrDefault<Mark>(a => a.Marktype.IsAccidental());
      if (mark != null)
      {
        mark.DeepDispose();
        this.NotifyAccidentalChanged_AddMark2Subsequent(nh.beat, nh.GnOrder, oldLine, mark.Marktype, false);
      }
      this.SuppressAccidentalRefresh.RollBack();
    }

    public void NotifyAccidentalChanged_MarkType(Mark changed, MarkType old)
    {
      this.NotifyAccidentalChanged_MarkType(changed.beat, changed.GnOrder, changed.line, changed.Marktype, old);
    }

    /// <summary>
    /// After an accidental changes type, the next note on the line is pinned to the old type. If
    /// the accidental in force before this position already equals the new type, the changed mark
    /// itself is redundant and is disposed. No suppression is set here, apart from what
    /// AddMark2Subsequent sets around AddMark.
    /// </summary>
    public void NotifyAccidentalChanged_MarkType(
      float timing,
      byte gnOrder,
      sbyte line,
      MarkType newMt,
      MarkType old)
    {
      if (this.SuppressAccidentalRefresh.Suppress)
        return;
      this.NotifyAccidentalChanged_AddMark2Subsequent(timing, gnOrder, line, old, true);
      if (this.GetPrevAccidental(timing, gnOrder, line) != newMt)
        return;
      this.MyMarks.Marks.First<Mark>(a => a.Marktype.IsAccidental() && a.line == line && a.BeatOn(timing, gnOrder)).DeepDispose();
    }

    /// <summary>
    /// After an accidental is removed, the next note on the line that had no mark gets the removed
    /// type through ApplyAccidental_Unsafe, so its pitch is unchanged. A next note whose mark now
    /// equals the prevailing accidental loses that mark as redundant.
    /// </summary>
    public void NotifyAccidentalRemoved(Mark m)
    {
      if (this.SuppressAccidentalRefresh.Suppress)
        return;
      this.SuppressAccidentalRefresh.Suppress = true;
      MusObj_NoteType nextNh = this.Accidental_GetNextNH(m.beat, m.GnOrder, m.line, true);
      if (nextNh != null)
      {
        Mark markOfAccidental = this.GetAccidentalMark(nextNh);
        if (markOfAccidental == null)
          this.ApplyAccidental_Unsafe(nextNh, m.Marktype);
        else if (markOfAccidental.Marktype == this.GetPrevAccidental(nextNh.beat, nextNh.GnOrder, nextNh.line))
          markOfAccidental.DeepDispose();
      }
      this.SuppressAccidentalRefresh.RollBack();
    }

    /// <summary>
    /// Finds the accidental in force on a line just before (timing, gnOrderExclusive). It uses the
    /// latest accidental marks on that line after the previous key signature, otherwise the key
    /// signature's accidental for that line, otherwise Unknown. With no earlier key signature,
    /// keySigBeat is 0, so every beat counts.
    /// </summary>
    private MarkType GetPrevAccidental(float timing, byte gnOrderExclusive, sbyte line)
    {
      KeySignature prevKsExlcusive = this.GetPrevKS_Exlcusive(timing, null);
      float keySigBeat = prevKsExlcusive == null ? 0.0f : prevKsExlcusive.beat;
      IEnumerable<IGrouping<float, Mark>> source = this.MyMarks.Marks.Where<Mark>(a => a.beat.BeatLargerThan(keySigBeat) && a.BeatB4(timing, gnOrderExclusive) && a.Marktype.IsAccidental() && a.line == line).GroupBy<Mark, float>(a => a.beat);
      // Marks are grouped by beat, and the last group in Marks order is taken as the latest beat.
      Mark[] array = source.Any<IGrouping<float, Mark>>() ? source.Last<IGrouping<float, Mark>>().ToArray<Mark>() : null;
      if (array != null && array.Any<Mark>())
      {
        // At one beat, a main-note mark wins over grace-note marks, and among grace notes the
        // highest GnOrder wins. For example, a sharp on grace order 1 and a flat on grace order 2
        // at beat 2 give a flat.
        if (array.Any<Mark>(a => a.GetParent_LeftMost() is Notehead))
          return array.First<Mark>(a => a.GetParent_LeftMost() is Notehead).Marktype;
        return GenMethods.Max<Mark, byte>(array, a => (a.GetParent_LeftMost() as Notehead_Grace).GnOrder).Marktype;
      }
      return prevKsExlcusive != null && prevKsExlcusive.AccidentalLines.Contains<sbyte>(line) ? prevKsExlcusive.Accidental : MarkType.Unknown;
    }

    /// <summary>
    /// Makes the next note on the line keep the accidental old after a change at timing. With no
    /// mark, that note gets an old mark, added under suppression. With a mark that already matches
    /// what now precedes it, that mark is redundant and is disposed.
    /// </summary>
    private void NotifyAccidentalChanged_AddMark2Subsequent(
      float timing,
      byte timing_gnOrder,
      sbyte line,
      MarkType old,
      bool timingIsExclusive)
    {
      MusObj_NoteType nextNh = this.Accidental_GetNextNH(timing, timing_gnOrder, line, timingIsExclusive);
      if (nextNh == null)
        return;
      Mark markOfAccidental = this.GetAccidentalMark(nextNh);
      if (markOfAccidental == null)
      {
        this.SuppressAccidentalRefresh.Suppress = true;
        Mark newM = new Mark(old, nextNh.line, nextNh.beat, nextNh.beat, nextNh, this.GetSession());
        this.AddMark(newM, false);
        this.SuppressAccidentalRefresh.RollBack();
      }
      else
      {
        if (this.GetPrevAccidental(markOfAccidental.beat, markOfAccidental.GnOrder, markOfAccidental.line) != markOfAccidental.Marktype)
          return;
        markOfAccidental.DeepDispose();
      }
    }

    /// <summary>
    /// Finds the next notehead or grace note on a line within this bar. The search stops at the
    /// earlier of the next clef change or the next key signature change in the bar.
    /// </summary>
    private MusObj_NoteType Accidental_GetNextNH(
      float timing,
      byte timing_gnOrder,
      sbyte line,
      bool timingIsExclusive,
      MusObj_NoteType mustNotMatch = null)
    {
      Mark changeExclusive = this.GetNextClefChange_ThisBarOnly_Exclusive(timing);
      // A value of -1 is treated as no key change. For example, a clef at beat 3 and a key change
      // at beat 2.5 end the window at 2.5; with neither, the window runs to the end of the bar.
      float num = this.KeySigManager.GetNextKSChange_ThisBarOnly(timing);
      float getUntilExclusive;
      if (changeExclusive != null)
        getUntilExclusive = !num.BeatEquals(-1f) ? Math.Min(changeExclusive.beat, num) : changeExclusive.beat;
      else
        getUntilExclusive = !num.BeatEquals(-1f) ? num : float.PositiveInfinity;
      MusObj_NoteType nextNoteOrGrace;
      if (timingIsExclusive)
        this.Accidentals_GetNotesAndGrace_ExclusiveExclusive(timing, timing_gnOrder, line, getUntilExclusive, 0, mustNotMatch, out nextNoteOrGrace);
      else
        this.Accidentals_GetNotesAndGrace_Exclusive(timing, timing_gnOrder, line, getUntilExclusive, 0, mustNotMatch, out nextNoteOrGrace);
      return nextNoteOrGrace;
    }

    /// <summary>
    /// Both finders return the first match in MyNotes order among noteheads and grace notes on the
    /// line before the end beat, skipping mustNotMatch. This one excludes the start position, and
    /// the next one includes it.
    /// </summary>
    private void Accidentals_GetNotesAndGrace_ExclusiveExclusive(
      float fromExclusive,
      byte fromExclusive_GnOrder,
      sbyte line,
      float getUntilExclusive,
      byte getUntilExclusive_GnOrder,
      MusObj_NoteType mustNotMatch,
      out MusObj_NoteType nextNoteOrGrace)
    {
      nextNoteOrGrace = this.MyNotes.FirstOrDefault<MusObj_NoteType>(a =>
      {
        if (a is Notehead || a is Notehead_Grace)
        {
          if (a.line == line && a.BeatAfter(fromExclusive, fromExclusive_GnOrder) && a.BeatB4(getUntilExclusive, getUntilExclusive_GnOrder))
            return a != mustNotMatch;
        }
        return false;
      });
    }

    private void Accidentals_GetNotesAndGrace_Exclusive(
      float fromInclusive,
      byte fromInclusive_GnOrder,
      sbyte line,
      float getUntilExclusive,
      byte getUntilExclusive_GnOrder,
      MusObj_NoteType mustNotMatch,
      out MusObj_NoteType nextNoteOrGrace)
    {
      nextNoteOrGrace = this.MyNotes.FirstOrDefault<MusObj_NoteType>(a =>
      {
        if (a is Notehead || a is Notehead_Grace)
        {
          if (a.line == line && a.BeatOnOrAfter(fromInclusive, fromInclusive_GnOrder) && a.BeatB4(getUntilExclusive, getUntilExclusive_GnOrder))
            return a != mustNotMatch;
        }
        return false;
      });
    }
  }
}
