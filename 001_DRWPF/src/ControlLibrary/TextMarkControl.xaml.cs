/*
 * Shows a text mark as a templated TextBox that normally sits under a click-catching rectangle,
 * and passes every edit through ValidateString. AttachOverride stores VR and copies its text into
 * the box; OnApplyTemplate looks up the named template parts, loads the text and font, and wires
 * the handlers. A click on the rectangle lowers it for one double-click interval so the box itself
 * can be clicked, unless edit mode keeps it lowered. Each text change may force focus, limits line
 * breaks, rewrites '#' sequences and strips illegal characters while keeping the caret in place.
 */
using DRWPF.SydeRio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Threading;

namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Interaction logic for TextMarkControl.xaml
    /// </summary>
    public class TextMarkControl : ControlMusObjBase
    {
        internal TextBox tb;
        private AutoDefocusWrapper2 defocusWrap;
        private Rectangle doubleClickRect;
        private VR_TextMark VR;
        /// <summary>
        /// True between NotifyTextEditModeStarted and NotifyTextEditModeEnded; while set, the
        /// rectangle stays non-hit-testable and text changes do not force focus.
        /// </summary>
        private bool inTextEditMode;
        /// <summary>
        /// Set only around SetText's assignment, so the TextChanged it raises is not treated as a
        /// user edit that should force focus.
        /// </summary>
        private bool setTextInProgress;
        /// <summary>
        /// When non-null, OnApplyTemplate uses this font and Testing_OverrideText instead of
        /// reading from VR.
        /// </summary>
        public Font_SL Testing_OverrideFont;
        public string Testing_OverrideText;

        public AutoDefocusWrapper2 Wrap { get { return defocusWrap; } }

        /// <summary>
        /// ThreadStatic makes each thread build its own array on first access; the getter's null
        /// check is what initializes it per thread.
        /// </summary>
        [ThreadStatic] private static char[] _illegalChars;
        private static char[] IllegalChars
        {
            get
            {
                if (_illegalChars == null)
                {
                    // A fixed set of control characters that ValidateString deletes wherever it
                    // finds them.
                    _illegalChars = new char[] { '\a', '\b', '\f', '\v', '\x0085', '\x007F', '\x008d' };
                }
                return _illegalChars;
            }
        }

        protected override bool IsAllowedNotActivatedFocusState { get { return false; } }

        protected override bool ColourBlindness_UseDesignUnits { get { return false; } }

        static TextMarkControl()
        {
            // Points the default style key at this type so the control picks up its own template
            // instead of the base class's.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata
                (typeof(TextMarkControl), new FrameworkPropertyMetadata(typeof(TextMarkControl)));
        }

        public override void OnApplyTemplate()
        {
            // The template must provide parts named "doubleClickRect", "textBox" and
            // "defocusWrap"; the casts yield null if a part is missing or of another type.
            doubleClickRect = GetTemplateChild("doubleClickRect") as Rectangle;
            doubleClickRect.MouseLeftButtonUp += doubleClickRect_MouseLeftButtonUp;
            tb = GetTemplateChild("textBox") as TextBox;
            defocusWrap = GetTemplateChild("defocusWrap") as AutoDefocusWrapper2;

            if (Testing_OverrideFont != null)
            {
                tb.Text = Testing_OverrideText;
                SetFont(Testing_OverrideFont);
            }
            else
            {
                // This branch reads VR, which only AttachOverride assigns, so the model must be
                // attached before the template is applied.
                tb.Text = VR.MRGeneric.Text;

                Font_SL f = GetFontForTextMarkControl(VR);
                SetFont(f);
            }

            // Handlers are attached after the initial text is set, so loading the text does not
            // run validation or force focus.
            tb.TextChanged += tb_TextChanged;
            tb.PreviewKeyDown += tb_PreviewKeyDown;

            tb.IsHitTestVisible = VR == null || VR.MRGeneric.AdditionalAttribute !=
                            TMAttribute.ChordText_Autogen;

            base.OnApplyTemplate();
        }

        /// <summary>
        /// Selects the large or the regular text-mark font from the session's settings, depending
        /// on the mark's UseLargeText flag.
        /// </summary>
        internal static Font_SL GetFontForTextMarkControl(VR_TextMark vrt)
        {
            if (!vrt.UseLargeText)
            {
                return vrt.GetSession().P.txtMark_Font;
            }
            else
            {
                return vrt.GetSession().P.txtMark_Font_Large;
            }
        }

        /// <summary>
        /// Shared by every instance: while Suppress is true, clicks on the rectangle are ignored
        /// and it stays in place.
        /// </summary>
        internal static readonly SuppressionStateHolder ClickingRule = new SuppressionStateHolder(false);

        private void tb_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space or minus with no modifiers, on a lyric extension mark, is reported to
            // Automation and marked Handled, so the TextBox never inserts the character.
            if (e.Key == Key.Space || e.Key == Key.OemMinus)
            {
                if (Keyboard.Modifiers == ModifierKeys.None && M != null
                    && (M.MusicRepresentation as TextMark).TMType == TextMarkType.LyricExtensionText)
                {
                    Automation.NotifySpacePressedWhileEditingLyrics(
                        M.MusicRepresentation as TextMark,
                        new KeyCombination() { Modifiers = Keyboard.Modifiers, key = e.Key });
                    e.Handled = true;
                }
            }
        }

        private void SetFont(Font_SL textFont)
        {
            tb.FontSize = textFont.Size;
            tb.FontFamily = textFont.Family;
            tb.FontStyle = textFont.Style;
            tb.FontWeight = textFont.Weight;
            // Line height is the font's max line-height factor times the font size, clamped to
            // [0.0034, 160000]; for example a factor of 1.2 at size 20 gives 24. BlockLineHeight
            // on the next line makes every line use exactly this height.
            TextBlock.SetLineHeight(tb, Math.Min(Math.Max(textFont.GetMaxLineHeight() * tb.FontSize, 0.0034), 160000d));
            TextBlock.SetLineStackingStrategy(tb, LineStackingStrategy.BlockLineHeight);
        }

        #region Logic To Make TextMark appear non-textbox-like

        private void doubleClickRect_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (ClickingRule.Suppress) { return; }

            // The rectangle is lowered only for one double-click interval; the timer below
            // restores it.
            doubleClickRect.IsHitTestVisible = false;   // Allow the user to double-click/triple-click the
                                                        // TextBox, which would otherwise have been fully covered
                                                        // by an opaque, double-clickable rectangle.

            // Restore HitTestVisibility to doubleClickRect after time elapsed, or until TextMode activated.
            Timer stopDoubleClickRectTimer = new Timer(TimerProc);
            // One-shot timer: infinite period, so it fires once after
            // doubleclick_MaxTimeBetweenClicks.
            stopDoubleClickRectTimer.Change(ControlConstants.doubleclick_MaxTimeBetweenClicks, Timeout.InfiniteTimeSpan);
        }
        /// <summary>
        /// Runs on a thread-pool thread, so the timer disposes itself and marshals the UI change
        /// back through the Dispatcher.
        /// </summary>
        private void TimerProc(object timerObject)
        {
            ((Timer)timerObject).Dispose();

#pragma warning disable VSTHRD101
            Dispatcher.BeginInvoke(new Action(BlockTextboxWithRect));
#pragma warning restore VSTHRD101
        }

        internal void NotifyTextEditModeStarted()
        {
            if (!inTextEditMode)
            {
                inTextEditMode = true;
                doubleClickRect.IsHitTestVisible = false;
                // The placeholder "<Text>" is fully selected, so the first keystroke replaces it.
                if (tb.Text.Equals("<Text>")) { tb.SelectAll(); }
            }
        }

        internal void NotifyTextEditModeEnded()
        {
            inTextEditMode = false;
            // Restores the rectangle at once instead of waiting for a pending timer.
            BlockTextboxWithRect();
        }

        private void BlockTextboxWithRect()
        {
            // Edit mode takes precedence: a timer firing during editing leaves the TextBox
            // exposed.
            if (!inTextEditMode)
            {
                doubleClickRect.IsHitTestVisible = true;
            }
        }

        #endregion // Logic To Make TextMark appear non-textbox-like

        public void SetText(string newText)
        {
            // Skips the assignment when the text is already equal ordinally, so no TextChanged
            // event fires; calls made before the template exists are ignored.
            if (tb != null && !tb.Text.Equals(newText, StringComparison.Ordinal))
            {
                setTextInProgress = true;
                tb.Text = string.Copy(newText);
                setTextInProgress = false;
            }
        }

        private void tb_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!inTextEditMode && !setTextInProgress)
            {
                // A change that came neither from editing nor from SetText pulls focus to this
                // control through the wrapper.
                defocusWrap.ForceFocus();
            }

            // Return is allowed only while there are fewer than 5 '\r'; ValidateString still trims
            // anything above 5, for example pasted text.
            tb.AcceptsReturn = tb.Text.Count((char a) => { return a.Equals('\r'); }) < 5;

            // Optimize Caret Position:
            int caretPositionBeforeReplcmnt = tb.SelectionStart;
            int noRemovedBeforeCaret;
            string toReplaceWith =
                ValidateString(tb.Text, caretPositionBeforeReplcmnt, out noRemovedBeforeCaret);
            if (!tb.Text.Equals(toReplaceWith, StringComparison.Ordinal))
            {
                // Assigning Text raises TextChanged again and re-enters this handler; the
                // assignment happens only when validation changed something.
                tb.Text = toReplaceWith;

                // The caret moves left by the number of characters removed at or before it and is
                // capped at the new length; for example caret 4 in "a12#" becomes 3. Inserted
                // line-break characters are not counted.
                tb.SelectionStart = // It should be in the range [0, newText.Length]
                    Math.Min(caretPositionBeforeReplcmnt - noRemovedBeforeCaret, toReplaceWith.Length);
            }

            // VR is notified on every change, including the programmatic ones from SetText.
            if (VR != null) { VR.NotifyTextChanged(); }
        }

        /// <summary>
        /// - Limits the number of line breaks and normalizes them to "\r\n"
        /// - Replaces '#' after a special char or a number, and removes illegal chars.
        /// </summary>
        /// <param name="origString"></param>
        /// <param name="caretPos"></param> <param name="noRemovedBeforeCaret"></param>
        /// <returns></returns>
        internal static string ValidateString(string origString, int caretPos, out int noRemovedBeforeCaret)
        {
            // noLineBreaks <= 5
            while (origString.Count(a => { return a.Equals('\r'); }) > 5)
            {
                // Remove the last line break
                int lastCr = origString.LastIndexOf('\r');
                // Removes the last '\r' together with a following '\n', so a "\r\n" pair goes as
                // one unit; this repeats until at most 5 remain.
                origString = origString.Remove(lastCr, (lastCr + 1 < origString.Length && origString[lastCr + 1] == '\n') ? 2 : 1);
            }

            StringBuilder sb = new StringBuilder(origString);
            // Match the CarriageReturns: for every '\r' not followed by '\n', insert a '\n' right after
            for (int i = 0; i < sb.Length; i++)
            {
                if (sb[i] == '\r')
                {
                    if (i == sb.Length - 1 || sb[i + 1] != '\n')
                    {
                        // For example "a\rb" becomes "a\r\nb"; the inserted '\n' is then skipped
                        // because it follows a '\r'.
                        sb.Insert(i + 1, '\n');
                    }
                }
            }
            // if there is a \n Char not preceeded by \r, prepend char '\r'
            for (int i = 0; i < sb.Length; i++)
            {
                if (sb[i] == '\n')
                {
                    if (i == 0 || sb[i - 1] != '\r')
                    {
                        // For example "a\nb" becomes "a\r\nb"; the '\n' shifts to i+1 and is seen
                        // next with a '\r' before it, so no second insert happens.
                        sb.Insert(i, '\r');
                    }
                }
            }

            char[] specials = GetSpecialChars();
            origString.IndexOf((char a) =>
            {
                return (specials.Contains(a) || a == '#');
            });
            // Counts removals at or before caretPos; insertions from the normalization above are
            // not counted.
            noRemovedBeforeCaret = 0;

            // In this part, can insert or delete chars, starts at end .
            // using an actual for instead of foreach for the ReplacementSupport
            for (int i = sb.Length - 1; i > 0; i--) // We never start at 0 with a '#'
            {
                // Scanning from the end keeps the indices below i valid while characters are
                // removed at i.
                if (sb[i] == '#')
                { // Cycle the preceding special char, or swap the preceding number's digits
                    int as_index = specials.IndexOf(a => a == sb[i - 1]);
                    if (as_index > -1)
                    {
                        // Cycles through the specials and wraps from the last one to index 1,
                        // skipping '#'; for example "x♪#" becomes "x☻" and "x♥#" becomes "x♧".
                        char specialCharReplacement = (as_index == specials.Length - 1) ?
                            specials[1] : specials[as_index + 1];
                        sb[i - 1] = specialCharReplacement;
                        ValidateString_Remove1Char(caretPos, ref noRemovedBeforeCaret, sb, i);
                    }
                    else if ('0' <= sb[i - 1] && sb[i - 1] <= '9')
                    {
                        tb_textChanged_ReplaceDigits(ref sb, caretPos, ref noRemovedBeforeCaret, ref i, false);
                    }
                    else if (9571 <= sb[i - 1] && sb[i - 1] <= 9571 + 9)
                    {
                        tb_textChanged_ReplaceDigits(ref sb, caretPos, ref noRemovedBeforeCaret, ref i, true);
                    }
                }
                else if (IllegalChars.Contains(sb[i]))
                {
                    ValidateString_Remove1Char(caretPos, ref noRemovedBeforeCaret, sb, i);
                }
            }
            return sb.ToString();
        }
        private static void ValidateString_Remove1Char(int caretPos, ref int noRemovedBeforeCaret, StringBuilder sb, int i)
        {
            sb.Remove(i, 1);
            // Removing at or before the caret shifts it left by one, so the count grows.
            if (i <= caretPos) { noRemovedBeforeCaret = noRemovedBeforeCaret + 1; }
        }

        private static void tb_textChanged_ReplaceDigits(
                ref StringBuilder sb, int caretPos, ref int noRemovedBeforeCaret, ref int i, bool fancyNumbers)
        {
            // Deletes the '#' at i, then rewrites the digit run that ends just before it.
            ValidateString_Remove1Char(caretPos, ref noRemovedBeforeCaret, sb, i);
            i = i - 1; // Go ahead at the integer properly
            int endAt;
            char[] digits;
            // i is set to the run's start, so after the caller's i-- the outer loop continues
            // before the number and does not revisit it. For example, in "a12#" the run is
            // positions 1 to 2.
            i = ExtractNumber_WorkBackwards(sb.ToString().ToCharArray(), i, fancyNumbers, out endAt, out digits);
            string digits_replacement = fancyNumbers ?
                TextMarkControl.ConvertFromFancyNumbers(new string(digits)) :
                TextMarkControl.ConvertToFancyNumbers(new string(digits));
            // Overwrites positions i through endAt in place; the conversions map each digit to one
            // character, so the length stays the same.
            for (int j = i; j <= endAt; j++)
            {
                sb[j] = digits_replacement[j - i];
            }
        }

        /// <summary>
        /// FancyNumbers or 0 to 9; walks backward from 'workBackwardFrom', digits has those numbers
        /// </summary>
        private static int ExtractNumber_WorkBackwards(char[] extractFrom, int workBackwardFrom,
                bool fancyNumbers, out int endAt, out char[] digits)
        {
            char lowestPossibleDigit = fancyNumbers ? (char)0x2563 : '0';
            char highestPossibleDigit = fancyNumbers ? (char)0x256C : '9';
            int i = workBackwardFrom;
            endAt = i;
            // Walks left while the previous character is in the chosen digit range; it can reach
            // index 0, and the returned i is the run's first position.
            while (i > 0)
            {
                if (lowestPossibleDigit <= extractFrom[i - 1] && extractFrom[i - 1] <= highestPossibleDigit)
                {
                    i--;
                }
                else { break; }
            }
            digits = extractFrom.SubArray_Ienum(i, endAt).ToArray();
            return i;
        }

        public static float SpecialCharToDur_Tuplet(char specialChar)
        {
            switch (specialChar)
            {
                case '♧': return 6f;
                case '♨': return 4f;
                case '♩': return 3f;
                case '♪': return 2f;
                case '☻': return 1.5f;
                case '☼': return 1f;
                case '♂': return 3f / 4f;
                case '♦': return 1f / 2f;
                case '♠': return 3f / 8f;
                case '♣': return 1f / 4f;
                case '♥': return 1f / 8f;
                // '#' and any other unlisted character return 1.
                default: return 1f;
            }
        }

        public static char[] GetSpecialChars()
        {
            // Index 0 is '#'; the '#' handling in ValidateString relies on this order, since it
            // advances to the next entry and wraps to index 1.
            return new char[] { '#', '♧', '♨', '♩', '♪', '☻', '☼', '♂', '♦', '♠', '♣', '♥' };
        }

        public static char GetSpecialChar(DurationLengthType dur, bool dotted)
        {
            switch (dur)
            {
                case DurationLengthType.DottedWhole: // .*6
                    return '♧';
                case DurationLengthType.Whole: // .*4
                    // A dotted value uses the symbol of the next longer entry, for example a
                    // dotted quarter gives '☻', which SpecialCharToDur_Tuplet maps to 1.5.
                    return dotted ? '♧' : '♨';
                case DurationLengthType.DottedHalf: // .*3
                    return '♩';
                case DurationLengthType.Half: // .*2
                    return dotted ? '♩' : '♪';
                case DurationLengthType.Quarter:
                    return dotted ? '☻' : '☼';
                case DurationLengthType.Eighth:
                    return dotted ? '♂' : '♦';
                case DurationLengthType.Sixteenth:
                    return dotted ? '♠' : '♣';
                case DurationLengthType.Thirtysecond:
                    return '♥';
                // Unlisted durations yield a space.
                default: return ' ';
            }
        }

        protected override void AttachOverride()
        {
            VR = M as VR_TextMark;
            // Covers attachment after the template exists; if it comes first, OnApplyTemplate
            // reads the text instead.
            if (tb != null) { tb.Text = (M as VR_TextMark).MRGeneric.Text; }
            if (tb != null) { tb.IsHitTestVisible = VR.MRGeneric.AdditionalAttribute !=
                                                                TMAttribute.ChordText_Autogen; }
            base.AttachOverride();
        }

        public static char GetNumberChar(byte digit)
        {
            // Indexes by digit, so values above 9 throw; the order matches ConvertToFancyNumbers.
            string fancyNumbers = "╣╤╥╦╧╨╩╪╫╬";
            return fancyNumbers[digit];
        }

        public static string ConvertToFancyNumbers(string s)
        {
            // Replaces each digit with its own character, one to one, so ConvertFromFancyNumbers
            // reverses it exactly.
            return s.Replace('0', '╣').Replace('1', '╤').Replace('2', '╥').Replace('3', '╦').Replace('4', '╧')
                .Replace('5', '╨').Replace('6', '╩').Replace('7', '╪').Replace('8', '╫').Replace('9', '╬');
        }

        public static string ConvertFromFancyNumbers(string s)
        {
            return s.Replace('╣', '0').Replace('╤', '1').Replace('╥', '2').Replace('╦', '3').Replace('╧', '4')
                    .Replace('╨', '5').Replace('╩', '6').Replace('╪', '7').Replace('╫', '8').Replace('╬', '9');
        }
    }
}
