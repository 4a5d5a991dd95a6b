/*
 * Lays out a scrolling music editor panel. The measure pass works out which voices fit in the
 * viewport, starting from the vertical scroll offset. It then realises a viewer for each visible
 * voice and an editor grid for each visible musician, using generators that hand back existing or
 * new elements, and sizes the brackets, scrollbars and toolbar. The arrange pass stacks the editor
 * grids, aligns each voice viewer to the row its grid reports, and places brackets against the
 * stave lines of the voices they span. Both passes get row heights from GetTopPositions and
 * CalcRowHeight, and arrange reads the VoiceControls, MusicianControls and firstIndexShown that
 * measure fills. The remaining methods switch, add and delete sections and create new documents
 * inside safe-action registrations and long-running tasks.
 */
using DRWPF.SydeRio;
using DRWPF.HighLevel;
using PdfSharp.Xps;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Xps;
using System.Xml.Serialization;

namespace DRWPF.ControlLibrary
{
	public partial class MainControl : Panel, ICustomRoutedEventBubbler<RoutedEventArgsCustom<IBubbleGetParent, ActionRequest>>, IBubbleGetParent, IDocumentComponentSurrogate, ISafeActionObject
	{
		/// <summary>
		/// Vertical scrolling moves by whole voices: MusicOffsetDown picks the first voice shown,
		/// and voices are added until the stacked row heights reach the viewport bottom. The
		/// horizontal range is the widest voice extent minus the music area width.
		/// </summary>
		private Size MeasureOverride_Sub(Size availableSize)
		{
			if ((!double.IsNaN(MaxWidth)) && MaxWidth < availableSize.Width)
			{
				availableSize.Width = MaxWidth;
			}

			// A height smaller than the scrollbar thickness is raised to it, so the scrollbar row
			// always has room.
			if (availableSize.Height < scrollBarThickness)
			{
				availableSize = new Size(availableSize.Width, scrollBarThickness);
			}

			double leftWidth = 0.0;

			double width = 0.0;

			double height = 0.0;

			Voice[] allVoices = Session.SessionCurrent.LoadedSection == null ? new Voice[0] : Session.SessionCurrent.LoadedSection.GetAllVoices();

			// The widest voice extent sets the horizontal scroll range; it is 0 when the section
			// has no voices.
			var totalWidth = allVoices.Any() ? allVoices.Max((a) => a.VR_Display.ExtentWidth) : 0.0;

			var isL8tWidth_false8htWidth_true = false;

			var isLastVoice = false;

			double leftOfBrackets = 0.0;

			if (Session.SessionCurrent.LoadedSection != null && Session.SessionCurrent.LoadedSection.CountAllVoices() > 0)
			{
				// The scrollbar thickness is reserved on the right for the vertical bar and at the
				// bottom for the horizontal bar.
				var componentsAvailableSize = new Size(Math.Max(availableSize.Width - scrollBarThickness, 0.0), Math.Max(availableSize.Height - scrollBarThickness, 0.0));
				firstIndexShown = GetFirstVisibleIndex();
				CalcLeftWidth(out leftWidth, out leftOfBrackets, out var leftOfCurlyBraces, componentsAvailableSize, firstIndexShown);
				// The music grids get the width left after the left column that CalcLeftWidth
				// sizes (a fixed editor area plus the bracket width).
				var availableSize4Grids = new Size(Math.Max(componentsAvailableSize.Width - leftWidth, 0.0), componentsAvailableSize.Height);
				height = availableSize4Grids.Height;
				width = availableSize4Grids.Width;
				var measured = new List<VirtualisedPanel_Voice>();
				// Viewers above firstIndexShown are skipped here and are not put back into
				// VoiceControls below.
				for (var i = 0; i < VoiceControls.Count; i++)  // want to do this for all items on display because they might not get generated again and they need re-measuring because the ViewPortSize might have changed.
				{
					var viewer = VoiceControls[i];
					if (allVoices.IndexOf(x => x == viewer.VR.Music) >= firstIndexShown)
					{
						measured.Add(viewer);
						MeasureVoiceViewer(availableSize4Grids, viewer);
					}
				}

				// lastVisibleIndexPlus1 is the index of the last voice whose top falls inside the
				// viewport, inclusive. isLastVoice comes from this first estimate only.
				GetLastVisibleIndex(allVoices, firstIndexShown, componentsAvailableSize.Height, out var lastVisibleIndexPlus1, out var lastVisibleMusicianEditor, out isL8tWidth_false8htWidth_true);
				isLastVoice = lastVisibleIndexPlus1 == allVoices.Length - 1;
				// Both lists are rebuilt for the visible range. A voice whose viewer already
				// exists comes back with wasAdded false and is not added to Children again.
				VoiceControls.Clear();
				MusicianControls.Clear();
				var tallestOfEachRow = new List<double[]>();
				var curRow = -1;
				// The upper bound is recomputed at the end of each pass, because
				// GetLastVisibleIndex reads the voices' current display heights, which may differ
				// once viewers are measured.
				for (var i = firstIndexShown; i <= lastVisibleIndexPlus1; i++)
				{
					var voiceViewer = generator_viewers.GetOrGenerateNext(allVoices[i].VR_Display, out var wasAdded);
					if (wasAdded)
					{
						Children.Add(voiceViewer);
						SetZIndex(voiceViewer, 10);
					}
					VoiceControls.Add(voiceViewer);
					if ((wasAdded || !measured.Any((a) => a == voiceViewer)))
					{
						MeasureVoiceViewer(availableSize4Grids, voiceViewer);
					}
					var v = allVoices[i];
					var music = v.ParentMuso.Music;
					// tallestOfEachRow holds one array per musician shown, with one slot per voice
					// of that musician. A new array starts at each musician's first voice.
					if (music[0] == v)
					{
						curRow++;
						tallestOfEachRow.Add(GenMethods.ArrayOf(double.NaN, music.Count));
					}
					else
						if (i == firstIndexShown)
					{
						curRow++;  // could be on the top line but not first voice
						// Slots for this musician's voices above the view get the minimum row
						// height. For example, with three voices and the view starting at the
						// second, slot 0 becomes HeightMin and slot 1 is filled just below.
						tallestOfEachRow.Add(new double[music.Count]);
						for (var x = 0; x < music.Count; x++)
						{
							if (music[x] == v)
							{
								break;
							}

							tallestOfEachRow[curRow][x] = MusicianEditor.HeightMin_OfEachRow_NoPadding;// Editors HeightMin_OfEachRow_NoPadding
						}
					}

					// Each visible voice stores its viewer's desired height, so the editor grid
					// can match its row heights to the viewers.
					tallestOfEachRow[curRow][music.IndexOf(v)] = voiceViewer.DesiredSize.Height;
					// When the view ends partway through a musician, that musician's remaining
					// unseen voices get the minimum row height instead of NaN.
					if (i == lastVisibleIndexPlus1 && music.IndexOf(v) < tallestOfEachRow[curRow].Length - 1)
					{
						for (var x = music.IndexOf(v) + 1; x < music.Count; x++)
						{
							tallestOfEachRow[curRow][x] = MusicianEditor.HeightMin_OfEachRow_NoPadding;// Editors HeightMin_OfEachRow_NoPadding
						}
					}

					GetLastVisibleIndex(allVoices, firstIndexShown, componentsAvailableSize.Height, out lastVisibleIndexPlus1, out lastVisibleMusicianEditor, out isL8tWidth_false8htWidth_true);
				}

				// The horizontal offset is only clamped while the music is scrolled. It goes to 0
				// when everything fits, and otherwise is capped at the widest extent minus the
				// visible width; for example, totalWidth 1200 and width 800 allow at most 400.
				if (MusicOffsetRight_Zoom1 != 0.0)
				{
					var changedSBH = false;
					if (totalWidth < width)
					{
						sb_Horiz.Value = 0.0; changedSBH = true;
					}
					else
					{
						var maxMusicOffsetR = totalWidth - width;
						if (-MusicOffsetRight > maxMusicOffsetR)
						{
							sb_Horiz.Value = maxMusicOffsetR;
							changedSBH = true;
						}
					}

					// Viewers are measured again after the scrollbar value changes, because
					// MeasureVoiceViewer passes MusicOffsetRight_Zoom1 to each viewer.
					if (changedSBH)
					{
						foreach (var cur in VoiceControls)
						{
							availableSize4Grids = MeasureVoiceViewer(availableSize4Grids, cur);
						}
					}
				}

				// Editor grids start at the musician that owns the first shown voice and run to
				// the lastVisibleMusicianEditor returned by GetLastVisibleIndex.
				var firstItemIndex = VoiceControls.Any() ? Session.SessionCurrent.LoadedSection.Music.IndexOf(VoiceControls[0].VR.Music.ParentMuso) : 0;
				var vForMatchingMusoGrids = GenMethods.SubArray_Ienum(Session.SessionCurrent.LoadedSection.Music, firstItemIndex, lastVisibleMusicianEditor).ToArray();
				for (var i = 0; i < vForMatchingMusoGrids.Length; i++)
				{
					var m = vForMatchingMusoGrids[i];
					var grid = generator_editors.GetOrGenerateNext(m, out var wasAdded);
					grid.IsEnabled = !stuffDisabledForSpecialMode;
					if (wasAdded)
					{
						Children.Add(grid);
						syncHelper_ExpandedState.Add(grid);
						SetZIndex(grid, 50);  // above brackets and information at top
					}

					double[] tallestOfRow;
					// A grid past the last collected row, such as the extra musician that
					// GetLastVisibleIndex may add, gets an all-NaN array sized to its voice
					// controls.
					if (tallestOfEachRow.Count <= i)
					{
						tallestOfRow = GenMethods.ArrayOf(double.NaN, grid.GetVoiceControls().Count());
					}
					else
					{
						tallestOfRow = tallestOfEachRow[i];
					}
					// Grids are measured against the full component area, not the width left after
					// the left column.
					grid.MeasureMe(componentsAvailableSize, tallestOfRow);
					MusicianControls.Add(grid);
				}

				// Square brackets and curly braces use separate generators, so they are measured
				// in two passes.
				MeasureBrackets(true);
				MeasureBrackets(false);
			}

			int sbv = VoiceControls.Count;
			// When the section's final voice is shown but cut off at the bottom, it is not counted
			// as shown, so the vertical bar can move one step further. Example: 10 voices with 4
			// realised and the last cut off gives viewport 3 and maximum 7.
			if (isL8tWidth_false8htWidth_true && isLastVoice)
			{
				sbv--;
			}

			generator_viewers.FinishGeneration();
			generator_editors.FinishGeneration();
			generator_Brackets.FinishGeneration();
			generator_Braces_Curly.FinishGeneration();
			// Setting Maximum on a WPF scrollbar coerces Value into the new range, so the previous
			// value is captured first and written back afterwards. scrolledForPlayback is set
			// before each of these changes.
			var originalhvalue = sb_Horiz.Value;
			scrolledForPlayback = true;
			sb_Horiz.Maximum = Math.Max(totalWidth - width, 0.0);
			scrolledForPlayback = true;
			sb_Horiz.Value = originalhvalue;
			var scrollSize = new Size(width, scrollBarThickness);
			sb_Horiz.Measure(scrollSize);
			// Vertical units are voices: ViewportSize is the number shown and Maximum is the
			// largest first index, so 10 voices with 4 shown gives 6. Each is only assigned when
			// its value differs.
			if (sb_Vert.ViewportSize != sbv)
			{
				sb_Vert.ViewportSize = sbv;
			}

			if (sb_Vert.Maximum != allVoices.Length - sbv)
			{
				sb_Vert.Maximum = allVoices.Length - sbv;
			}

			var scrollSizev = new Size(scrollBarThickness, height);
			sb_Vert.Measure(scrollSizev);
			toolBar.Measure(new Size(leftWidth, scrollBarThickness));
			MusicViewPort = new Size(width, height);
			// The desired size is the left column plus the music area plus the scrollbar, capped
			// to what was offered. With no voices, only the scrollbar thickness is requested.
			var v1 = height + scrollBarThickness;
			v1 = Math.Min(v1, availableSize.Height);
			var v2 = Math.Min(leftWidth + width + scrollBarThickness, availableSize.Width);

			OnVirtualisationCompleted();

			return new Size(v2, v1);
		}

		/// <summary>
		/// Realises one element per stave range the loaded section reports for the requested kind.
		/// New elements get their kind set once and are added to Children, and every element is
		/// refreshed and measured at its own width and minimum height. The actual height is given
		/// in ArrangeOverride.
		/// </summary>
		private void MeasureBrackets(bool sqTrueCurlyFalse)
		{
			foreach (var r in Session.SessionCurrent.LoadedSection.GetStaveBracketRanges(sqTrueCurlyFalse))
			{
				var generator = sqTrueCurlyFalse ? generator_Brackets : generator_Braces_Curly;
				var b = generator.GetOrGenerateNext(r, out var wasAdded);
				if (wasAdded)
				{
					b.BracketType_SQType_CurlyFalse = sqTrueCurlyFalse;
					Children.Add(b);
				}

				b.Refresh();
				b.Measure(new Size(b.Width, b.MinHeight));
			}
		}

		/// <summary>
		/// Passes the current horizontal offset and the minimum editor row height to the viewer.
		/// The size is returned unchanged, so the reassignment in the clamp step keeps
		/// availableSize4Grids as it was.
		/// </summary>
		private Size MeasureVoiceViewer(Size s, VirtualisedPanel_Voice cur)
		{
			cur.MeasureMe(s, MusicOffsetRight_Zoom1, MusicianEditor.HeightMin_OfEachRow_NoPadding);
			return s;
		}

		/// <summary>
		/// Runs the beat or bar picker handling only while one of those modes is active; otherwise
		/// it does nothing.
		/// </summary>
		private void OnVirtualisationCompleted()
		{
			if (BeatPickerModeCurrent == BeatPickerMode.None &&
				_barPickerMode == BarPickerMode.None)
			{
				return;
			}

			BeatOrBarPickerMode_OnVirtualisation();
		}

		/// <summary>
		/// Aligns everything to the rows the editor grids lay out. The grids are arranged first,
		/// and each voice viewer then takes the top and height of the row its grid reported.
		/// </summary>
		protected override Size ArrangeOverride(Size finalSizee)
		{
			// If the safe-action helper refuses, nothing is arranged and the size from the last
			// measure is returned.
			if (!SafeActionHelper.RequestMeasurePermission_Static(this, true))
			{
				return DesiredSize;
			}

			if (finalSizee.Height < scrollBarThickness)
			{
				finalSizee = new Size(finalSizee.Width, scrollBarThickness);
			}

			var availableSize4ComponentsAvailability = new Size(Math.Max(finalSizee.Width - scrollBarThickness, 0.0), Math.Max(finalSizee.Height - scrollBarThickness, 0.0));

			double height = availableSize4ComponentsAvailability.Height,
				width = availableSize4ComponentsAvailability.Width,
				leftWidth = 0.0,
				leftOfBracket_AsDown = 0.0,
				leftOfBracket_AsUp = 0.0;

			if (VoiceControls.Any())
			{
				// Bit complicated here to handle the scrolled down / firstIndexShown > 0 situation.
				// The task is to set the tops of the edit grids so that they are the same as the tops of the view grids, then also to set the brackets according to the CONTAINED DisplayVoiceGrids
				// tops not the contained edit grids.
				CalcLeftWidth(out leftWidth, out leftOfBracket_AsDown, out leftOfBracket_AsUp, availableSize4ComponentsAvailability, firstIndexShown);
				var availableSize4Grids = new Size(Math.Max(availableSize4ComponentsAvailability.Width - leftWidth, 0.0), availableSize4ComponentsAvailability.Height);
				width = availableSize4Grids.Width;
				// This is a running vertical top despite the x prefix; each grid starts where the
				// previous one ended.
				double xTopSoFar = 0.0;
				var top_sofar = new List<double>();
				var height_edit = new List<double>();
				for (int i = 0; i < MusicianControls.Count; i++)
				{
					var curMuso = MusicianControls[i];
					// Only the first grid can start partway through a musician. It skips to the
					// row of the first shown voice, so its rows line up with VoiceControls[0].
					var firstToDisplay = i == 0 ? curMuso.GetVoiceControls().IndexOf(a => a == VoiceControls[0].VR.Music.VR_Editor) : 0;
					curMuso.ArrangeMe(xTopSoFar, height, firstToDisplay, out xTopSoFar, out var geninfo);
					// The flattened row list must line up one-to-one with VoiceControls, because
					// viewer i takes entry i below.
					top_sofar.AddRange(geninfo.Select((a) => a.Top));
					height_edit.AddRange(geninfo.Select((a) => a.Height - 1.0 - 1.0));  // To allow topBorder and bottom border to appear.
				}
				for (var i = 0; i < VoiceControls.Count; i++)
				{
					VoiceControls[i].ArrangeMe(leftWidth, top_sofar[i], height_edit[i], new Size(width, height));
				}

				if (generator_Brackets.RealisedItems.Any() || generator_Braces_Curly.RealisedItems.Any())
				{
					var allVoices = Session.SessionCurrent.LoadedSection.GetAllVoices();
					// Tops for every voice are computed as if unscrolled, starting from voice 0,
					// so brackets spanning voices above or below the view still get positions.
					GetTopPositions(allVoices, 0, MusicianEditor.Expanded_Static, (a) => true, out var tops, out var _);// Editor is Expanded_Static
					var lastIndex = firstIndexShown + VoiceControls.Count - 1;
					// y shifts the voices above the view and ac shifts those below it, so the
					// computed tops meet the arranged ones at each end of the visible range.
					// Example: computed tops [0,50,100,150] with firstIndexShown 1 arranged at 6
					// give y = -44, placing voice 0 at -44, above the viewport.
					var y = top_sofar[0] - tops[firstIndexShown];
					var ac = top_sofar[lastIndex - firstIndexShown] - tops[lastIndex];
					for (var i = 0; i < tops.Count; i++)
					{
						// Visible voices take the arranged tops exactly.
						if (i >= firstIndexShown && i <= lastIndex)
						{
							tops[i] = top_sofar[i - firstIndexShown];
						}
						else if (i >= lastIndex)
						{
							tops[i] = tops[i] + ac;
						}
						else
						{
							tops[i] = tops[i] + y;
						}
					}

					var editorExpandedHeight = MusicianEditor.HeightMin_OfEachRow_IncPadding;
					foreach (var b in generator_Brackets.RealisedItems.Concat(generator_Braces_Curly.RealisedItems))
					{
						// The key's From and To index musicians. The bracket runs from the first
						// voice of the From musician to the last voice of the To musician.
						var v_Top = Session.SessionCurrent.LoadedSection.Music[b.Key.From].Music[0];
						var index_Top = allVoices.IndexOf(a => a == v_Top);
						var top_Startoffset = ArrangeBracket_GetTopOfVoicePanel(tops, editorExpandedHeight, v_Top, index_Top);
						var top_Start = v_Top.VR_Display.Line2YPos(v_Top.StaveLine_Top, 0) + top_Startoffset;
						var v_Bottom = Session.SessionCurrent.LoadedSection.Music[b.Key.To].Music.Last();
						var index_Bottom = allVoices.IndexOf(a => a == v_Bottom);
						var top_Endoffset = ArrangeBracket_GetTopOfVoicePanel(tops, editorExpandedHeight, v_Bottom, index_Bottom);
						var top_End = v_Bottom.VR_Display.Line2YPos(v_Top.StaveLine_Bottom, 0) + top_Endoffset;
						// The bracket extends HeightAboveTopLine past both ends: a start of 100,
						// an end of 300 and 8 above give a top of 92 and a height of 216.
						var top_ThisOne = top_Start - b.Value.HeightAboveTopLine;
						var height_ThisOne = top_End + b.Value.HeightAboveTopLine - top_ThisOne;
						// Square brackets use CalcLeftWidth's bracket position and curly braces
						// its brace position.
						var left = b.Value.BracketType_SQType_CurlyFalse ? leftOfBracket_AsDown : leftOfBracket_AsUp;
						b.Value.Arrange(new Rect(left, top_ThisOne, b.Value.DesiredSize.Width, height_ThisOne));
						// The clip is in the bracket's own coordinates. Offsetting it by
						// -top_ThisOne makes it cover the music area from the panel's top, so any
						// part outside that area is hidden.
						var clip = new RectangleGeometry();
						clip.Rect = new Rect(0, -top_ThisOne, width, height);
						b.Value.Clip = clip;
					}
				}
			}

			MusicViewPort = new Size(width, height);
			// The scrollbars and toolbar overlap the music area by one pixel. The horizontal bar
			// starts after the left column, and the toolbar fills the bottom strip of the left
			// column.
			var v1 = new Rect(leftWidth, height - 1.0, width, scrollBarThickness);
			sb_Horiz.Arrange(v1);
			var v2 = new Rect(leftWidth + width - 1.0, 0.0, scrollBarThickness, height);
			sb_Vert.Arrange(v2);
			toolBar.Arrange(new Rect(0.0, height - 1.0, leftWidth, scrollBarThickness));
			var right = v2.Right;
			var bottom = v1.Bottom;
			return new Size(right, bottom);
		}

		/// <summary>
		/// Returns the top of a voice's viewer within its row: the row is at least editorHeight
		/// tall and the viewer is centred in it. For example, top 200, editorHeight 60 and viewer
		/// 40 give 210; a viewer 60 or taller gets no offset.
		/// </summary>
		private static double ArrangeBracket_GetTopOfVoicePanel(List<double> allTops, double editorHeight, Voice v_Top, int index_Top)
		{
			var y2 = allTops[index_Top];
			var h = v_Top.VR_Display.Size.Height;
			return y2 + (Math.Max(editorHeight, h) / 2.0) - (h / 2);
		}

		/// <summary>
		/// The left column is a fixed editor area (185 when editors are expanded, else 44) plus the
		/// bracket width the section reports for the current zoom. The brace position comes back
		/// relative to that area and is shifted to panel coordinates here. Example: expanded with
		/// bracket width 30 gives a column of 215 and brackets at 185.
		/// </summary>
		private void CalcLeftWidth(out double widthOfLeft, out double leftOfBrackets, out double leftOfCurlyBrace, Size availableSize4Grids, int firstIndexShown)
		{
			widthOfLeft = 0.0;
			leftOfBrackets = 0.0;
			var left = MusicianEditor.Expanded_Static ? (185) : (44);
			if (left > leftOfBrackets)
			{
				leftOfBrackets = left;
			}

			widthOfLeft = leftOfBrackets + Session.SessionCurrent.LoadedSection.CalcBracketWidth(zoom, out leftOfCurlyBrace);
			leftOfCurlyBrace = leftOfCurlyBrace + leftOfBrackets;
		}

		/// <summary>
		/// Returns -1 for a section with no voices, otherwise MusicOffsetDown capped at the last
		/// voice index; an offset of 12 with 8 voices gives 7.
		/// </summary>
		private int GetFirstVisibleIndex()
		{
			var total = Session.SessionCurrent.LoadedSection.CountAllVoices();
			if (total < 1)
			{
				return -1;
			}

			return Math.Min(MusicOffsetDown, total - 1);
		}

		/// <summary>
		/// Runs the layout twice from the first visible voice. The first run uses headers as shown
		/// and decides the last visible voice and whether it is cut off. The second treats every
		/// musician as squashed, whose smaller padding fits more voices, and decides how far editor
		/// grids are realised.
		/// </summary>
		private void GetLastVisibleIndex(Voice[] allVoices, int firstvisibleVoice, double ViewportHeight, out int lastVisibleMusic, out int lastVisibleMusicianEditor, out bool bottomOfLastVoiceViewerFallsBelowViewport)
		{
			GetTopPositions(allVoices, firstvisibleVoice, false, (a) => a < ViewportHeight, out var Px_MU_CS, out var height);// Scrolling
			lastVisibleMusic = Math.Min(Px_MU_CS.Count - 1 + firstvisibleVoice, Session.SessionCurrent.LoadedSection.CountAllVoices() - 1);// Scrolling
			bottomOfLastVoiceViewerFallsBelowViewport = height >= ViewportHeight;
			GetTopPositions(allVoices, firstvisibleVoice, true, (a) => a < ViewportHeight, out var Px_ED_CS, out height);
			var lastVisibleSquashed = Math.Min(Px_ED_CS.Count - 1 + firstvisibleVoice, Session.SessionCurrent.LoadedSection.CountAllVoices() - 1);
			var firstMusicianIndex = Session.SessionCurrent.LoadedSection.Music.IndexOf(allVoices[firstvisibleVoice].ParentMuso);
			// Counts the distinct musicians among the voices that fit when squashed, offset from
			// the first visible voice's musician. Example: first musician index 2 with voices of
			// three musicians fitting gives 4.
			lastVisibleMusicianEditor = GenMethods.SubArray_Ienum(allVoices, firstvisibleVoice, lastVisibleSquashed).Select((a) => a.ParentMuso).Distinct().Count() - 1 + firstMusicianIndex;
			// If the squashed layout ends above the viewport bottom, one more musician's editor is
			// included when one exists.
			if (height < ViewportHeight)
			{
				if (lastVisibleMusicianEditor + 1 < Session.SessionCurrent.LoadedSection.Music.Count)
				{
					lastVisibleMusicianEditor = lastVisibleMusicianEditor + 1;
				}
			}
		}

		/// <summary>
		/// Stacks voices from startAt and records each voice's top until the predicate fails on the
		/// running height. bottomOfLast is where the last row ended, including a row that made
		/// CalcRowHeight stop.
		/// </summary>
		private void GetTopPositions(Voice[] vs, int startAt, bool assumeAllSquashed, Func<double, bool> continueWhileTopTrue, out List<double> topPosOfMusicViewers, out double bottomOfLast)
		{
			topPosOfMusicViewers = new List<double>();
			var height = 0.0;
			for (var k = startAt; k < vs.Length; k++)
			{
				if (!continueWhileTopTrue(height))
				{
					break;
				}

				topPosOfMusicViewers.Add(height);
				var m = vs[k];
				CalcRowHeight(assumeAllSquashed, continueWhileTopTrue, topPosOfMusicViewers, ref height, m, out double bottomSpace, out double heightCurr_Editor, out double heightCurr_Viewer, out double rowHeight, out bool breakOut);
				if (breakOut)
				{
					break;
				}
			}

			bottomOfLast = height;
		}

		/// <summary>
		/// Adds one voice's row to the running height. A musician's first voice first gets top
		/// padding (39 with a header, 5 without, plus 1 for the border), applied to its recorded
		/// top; if that padded top fails the predicate, the top is removed and breakOut is set. The
		/// row is the taller of the viewer and the minimum editor height plus 2 border pixels, with
		/// 5 more below a musician's last voice. Example: header shown, height 0, viewer 50 and
		/// editor minimum 30 give top 40 and height 39 + 52 + 5 = 96 if it is also the last voice.
		/// </summary>
		private static void CalcRowHeight(bool assumeAllSquashed, Func<double, bool> continueWhileTopTrue, List<double> topPosOfMusicViewers, ref double height, Voice m, out double bottomSpace, out double heightCurr_Editor, out double heightCurr_Viewer, out double rowHeight, out bool breakOut)
		{
			breakOut = false;
			var headerVisible = !assumeAllSquashed && MusicianEditor.HeaderVisible_Static;
			if (m.ParentMuso.Music[0] == m)
			{
				var toppPadding = headerVisible ? (39 + 0 + 0) : (5);// position of staveline 1
				toppPadding = toppPadding + 1;  // The border between editors
				topPosOfMusicViewers[topPosOfMusicViewers.Count - 1] = topPosOfMusicViewers[topPosOfMusicViewers.Count - 1] + toppPadding;
				if (!continueWhileTopTrue(height + toppPadding))
				{
					topPosOfMusicViewers.RemoveAt(topPosOfMusicViewers.Count - 1);
					breakOut = true;
				}

				height = height + (toppPadding - 1);
			}

			bottomSpace = m.ParentMuso.Music.Last() == m ? (MusicianEditor.Expanded_Static ? (5) : (5)) : (0);
			heightCurr_Editor = MusicianEditor.HeightMin_OfEachRow_NoPadding;
			heightCurr_Viewer = m.VR_Display.Size.Height;
			rowHeight = Math.Max(heightCurr_Viewer, heightCurr_Editor) + 1 + 1; // Add 1 for bottom and 1 for top border
			var h = height + rowHeight + bottomSpace;
			height = h;
		}

		/// <summary>
		/// Shows the new-document window and returns it at once. The document is only built in the
		/// callback, and only when DialogResult is true.
		/// </summary>
		public NewDocumentWindow NewDocument(bool allowCancel)
		{
			var ndw = new NewDocumentWindow(true, allowCancel);
			ChildWindowHelper.Show(ndw, delegate
			{
				if (ndw.DialogResult == true)
				{
					NewDocument_NDWindowClosed(ndw);
				}
			});
			return ndw;
		}

		/// <summary>
		/// Runs SetDocument_Safe_Step1 and then the build inside a long-running task that shows a
		/// wait message.
		/// </summary>
		private void NewDocument_NDWindowClosed(NewDocumentWindow ndw)
		{
			PerformLongRunningTask_ASync("Please wait...", ndw, delegate
			{
				SetDocument_Safe_Step1();
				NewDocFromNDW(ndw);
			});
		}

		/// <summary>
		/// The document is generated while a placeholder safe action is registered with
		/// UndoLevel.DoNotAddToUndo. It is handed to SetDocument_Safe_Step2 only after that
		/// registration ends.
		/// </summary>
		public void NewDocFromNDW(NewDocumentWindow ndw)
		{
			var nah = new SafeActionObjectDud();
			Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(nah, UndoLevel.DoNotAddToUndo, SafeActionType.NewDocumentDoNotAddToUndo);
			var newDocument = MainControl.GenerateNewDocument(ndw);
			Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(nah);
			SetDocument_Safe_Step2(newDocument);
		}

		/// <summary>
		/// Reads the bar count, stave details and time signature type from the window.
		/// </summary>
		private static Document_Silverlight GenerateNewDocument(NewDocumentWindow ndw)
		{
			var noBars = ndw.GetNoBars();
			var musoDetails = ndw.GetMusoDetails();
			return MainControl.GenerateNewDocument(ndw.timeSigPicker.GetTimeSig().MyType, noBars, musoDetails);
		}

		private static Document_Silverlight GenerateNewDocument(TimeSignature.TSType ts, int noBars, Instruction_MakeStave[] musoDetails)
		{
			var Doc_Silverlight = new Document_Silverlight(Session.SessionCurrent, noBars, ts, musoDetails);
			return Doc_Silverlight;
		}

		public void SetSection(int sectIndex)
		{
			SetSection(Session.SessionCurrent.Doc.Sections[sectIndex]);
		}

		/// <summary>
		/// Does nothing when the section is already loaded. Otherwise it records an undo state at
		/// the location of the section being left and switches while this control is registered as
		/// the safe action.
		/// </summary>
		public void SetSection(DRWPF.SydeRio.Section sect)
		{
			if (sect != Session.SessionCurrent.LoadedSection)
			{
				UndoHelper.StartUndoState_HigherLevel(UndoLevel.DoNothing, new[] { Session.SessionCurrent.LoadedSection.GetLocationDoc_Doc() }, SafeActionType.SectionChangeViaControl);
				Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, default, SafeActionType.SectionChangeViaControl);
				SetSection_Unsafe(sect);
				Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
			}
		}

		/// <summary>
		/// Unsubscribe runs while the old section is still LoadedSection, and subscribe runs after
		/// the new one is set. Calling this directly skips the undo state and registration.
		/// </summary>
		public void SetSection_Unsafe(DRWPF.SydeRio.Section sect)
		{
			UnsubscribeFromSection();
			Session.SessionCurrent.LoadedSection = sect;
			SubscribeToSection();
		}

		/// <summary>
		/// Bracket changes alter the left column width and the bracket elements, so a new measure
		/// pass is requested.
		/// </summary>
		private void LoadedSection_StaveBracketsChanged(object sender, EventArgs e)
		{
			InvalidateMeasure();
		}

		/// <summary>
		/// A section can only be deleted when a document is loaded and has more than one section,
		/// so at least one section always remains.
		/// </summary>
		public bool LegalToDeleteSection()
		{
			return Session.SessionCurrent.Doc != null && Session.SessionCurrent.Doc.Sections.Count > 1;
		}

		/// <summary>
		/// A refusal and a cancel both end in DeleteSection_Completed. A confirmed delete runs
		/// DeleteSection_Sub as a long-running task.
		/// </summary>
		public void DeleteSection_ASync()
		{
			if (!LegalToDeleteSection())
			{
				ChildWindowHelper.Show(new MessageWindow("Cannot delete", "Cannot delete: projects must have at least one section"), DeleteSection_Completed);
				return;
			}

			var conf = new ConfirmationWindow(14);
			ChildWindowHelper.Show(conf, delegate
			{
				if (conf.DialogResult == true)
				{
					PerformLongRunningTask_ASync(null, conf, DeleteSection_Sub);
				}
				else
				{
					DeleteSection_Completed();
				}
			});
		}

		private void DeleteSection_Sub()
		{
			var doomed = Session.SessionCurrent.LoadedSection;
			// The view moves to the previous section; deleting the first section moves to index 1
			// instead, which exists because at least two sections are required. Example: deleting
			// section 3 shows 2, and deleting section 0 shows 1.
			var moveTo = Session.SessionCurrent.LoadedSection.GetLocationDoc_Doc().SectionIndex - 1;
			var first = moveTo < 0;
			if (moveTo < 0)
			{
				moveTo = 1;
			}

			// The switch happens before disposal, so the control is unsubscribed from the section
			// before DeepDispose runs.
			SetSection(moveTo);
			if (first)
			{
				UndoHelper.StartUndoState_HigherLevel_Document(SafeActionType.SectionDeleteViaControl, 0);
			}
			else
			{
				UndoHelper.StartUndoState_HigherLevel_Document(SafeActionType.SectionDeleteViaControl);
			}

			Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, default, SafeActionType.SectionDeleteViaControl);
			doomed.DeepDispose();
			// When the first section is deleted, Trace.Params.Ignore_3 is held true while the safe
			// action is deregistered, then restored to its previous value.
			var c = Trace.Params.Ignore_3;
			if (first)
			{
				Trace.Params.Ignore_3 = true;
			}

			Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
			if (first)
			{
				Trace.Params.Ignore_3 = c;
			}

			DeleteSection_Completed();
		}

		private static void DeleteSection_Completed()
		{
		}

		/// <summary>
		/// The window's result is checked in AddSection(ndw), so a cancelled window adds nothing.
		/// </summary>
		public void AddSection()
		{
			var ndw = new NewDocumentWindow(false, true);
			ChildWindowHelper.Show(ndw, delegate
			{
				AddSection(ndw);
			});
		}

		/// <summary>
		/// Builds a Musica section from the window's time signature, bar count, staves and new-page
		/// choice. It then loads the section through SetSection, which records the section change
		/// for undo.
		/// </summary>
		public void AddSection(NewDocumentWindow ndw)
		{
			if (ndw.DialogResult == true)
			{
				PerformLongRunningTask_ASync("Adding section...", ndw, delegate
				{
					var newSection = Session.SessionCurrent.Doc.GenerateSection(ndw.GetTSType(), SectionType.Musica, ndw.GetNoBars(), ndw.GetMusoDetails(), ndw.GetStartsNewPage());
					SetSection(newSection);
				});
			}
		}

		/// <summary>
		/// Adds a Key section with 1/4 time, 12 bars and a single one-voice stave named "Key" using
		/// the key clef, then loads it.
		/// </summary>
		public void AddDrumKey()
		{
			PerformLongRunningTask_ASync("Adding section...", null, delegate
			{
				var sect = Session.SessionCurrent.Doc.GenerateSection(TimeSignature.TSType.a1_4, SectionType.Key, 12, new Instruction_MakeStave[] { new Instruction_MakeStave() { Name = "Key", NoVoices = 1, Clefs = MarkType.ClefKey } });
				SetSection(sect);
			});
		}
	}
}
