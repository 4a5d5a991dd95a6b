using DRWPF.SydeRio;
using DRWPF.HighLevel;
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DRWPF.ControlLibrary
{
  public class TextMarkControl : ControlMusObjBase
  {
    internal TextBox tb;
    private AutoDefocusWrapper2 defocusWrap;
    private Rectangle doubleClickRect;
    private VR_TextMark VR;
    private bool inTextEditMode;
    private bool setTextInProgress = false;
    
    #region Testing
    public AutoDefocusWrapper2 Wrap => this.defocusWrap;
    public Font_SL Testing_OverrideFont = null;
    public string Testing_OverrideText = null;
    #endregion

    /// <summary>
    /// The array is created lazily, once on each thread that reads IllegalChars.
    /// </summary>
    [ThreadStatic]
    static char[] _illegalChars = null;
    private static char[] IllegalChars
    {
      get
      {
        if (_illegalChars == null)
        {
          _illegalChars = new char[] { '\a',  // 7 -alert
                                       '\b',  // 8 -backspace
                                       '\f',  // C -formfeed
                                       '\v',  // B -vert spce
                                       '\x0085', '\x007f', '\x008D' };
        }
        return _illegalChars;
      }
    }
    #region - ° =============== CONSTRUCTOR STATIC  =============== ° -

    static TextMarkControl()
    {
      //This OverrideMetadata call tells the system that this element wants to provide a style that is different than its base class.
      //This style is defined in TextMarkControl.xaml
      DefaultStyleKeyProperty.OverrideMetadata(typeof(TextMarkControl), new FrameworkPropertyMetadata(typeof(TextMarkControl)));
    }
    #endregion

    protected override bool IsAllowedNotActivatedFocusState => false;
    /// <summary>
    /// The template can only be applied after Attach has set VR. Otherwise VR.MRGeneric throws
    /// unless the testing font is set.
    /// </summary>
    public override void OnApplyTemplate()
    {
      doubleClickRect = this.GetTemplateChild("doubleClickRect") as Rectangle;
      tb = this.GetTemplateChild("textBox") as TextBox;
      defocusWrap = this.GetTemplateChild("defocusWrap") as AutoDefocusWrapper2;
      #region Testing
      if (Testing_OverrideFont != null)
      {
        tb.Text = Testing_OverrideText;
        SetFont(Testing_OverrideFont); // Just do the font; presume tb is set up already;
      }
      #endregion
      else
      {
        tb.Text = VR.MRGeneric.Text;
        Font_SL a = GetFontForTextMarkControl(VR);
        SetFont(a);
      }

      tb.TextChanged += tb_TextChanged;
      base.OnApplyTemplate();
    }

    internal static Font_SL GetFontForTextMarkControl(VR_TextMark vrt)
    {
      if (!(vrt.UseLargeText))
        return vrt.GetSession().P.txtMark_Font; // Default font of a textmark
      else
        return vrt.GetSession().P.txtMark_Font_Large; // LargeFont selected by user in context menu.
    }

    private void SetFont(Font_SL textFont)
    {
      tb.FontSize = textFont.Size;
      tb.FontFamily = textFont.Family;
      tb.FontStyle = textFont.Style;
      tb.FontWeight = textFont.Weight;
      // The line height is kept between 0.0034 and 160000, so a zero or huge font metric still
      // gives a usable height.
      TextBlock.SetLineHeight(tb, Math.Min(Math.Max(textFont.GetMaxLineHeight() * tb.FontSize, 0.0034), 160000));
      TextBlock.SetLineStackingStrategy(tb, LineStackingStrategy.BlockLineHeight);
    }

    internal void NotifyTextEditModeStarted()
    {
      if (!this.inTextEditMode) // Shouldn't be able to be true; but I got a select crash after going back to this control with backspace a couple times from a tail control.
      {
        this.inTextEditMode = true;
        this.doubleClickRect.IsHitTestVisible = false; // blocks textbox.
        // Placeholder text is selected so that the first keystroke replaces it.
        if (this.tb.Text.Equals("<Text>")) this.tb.SelectAll(); // Select all placeholder text.
      }
    }

    internal void NotifyTextEditModeEnded()
    {
      this.inTextEditMode = false;
      this.BlockTextboxWithRect();
    }

    private void BlockTextboxWithRect()
    {
      if (!this.inTextEditMode)
      {
        this.doubleClickRect.IsHitTestVisible = true;
      }
    }

    public void SetText(string newText)
    {
      // An ordinal check skips identical text, which avoids an extra TextChanged and a moved
      // caret.
      if (tb != null)
        if (!tb.Text.Equals(newText, StringComparison.Ordinal))
        {
          this.setTextInProgress = true;
          tb.Text = string.Copy(newText);
          this.setTextInProgress = false;
        }
    }
    
    /// <summary>
    /// When the user makes a change to the contents of the textbox, this would be called.
    /// Should not be called when changes made to the VR by cut/undo/paste/redo etc.
    /// </summary>
    private void tb_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Get new text from text box, validate it, and tell VR_TextMark , if something changed
      this.tb.AcceptsReturn = (this.tb.Text.Count(c => c.Equals('\r')) < 5);

      int selStart = tb.SelectionStart;
      int noRemovedBeforeCaret;
      string newString = ValidateString(tb.Text, tb.SelectionStart, out noRemovedBeforeCaret);

      if (!tb.Text.Equals(newString, StringComparison.Ordinal))
      {
        tb.Text = newString;
        // The caret is moved back by the characters removed at or before it and clamped to the new
        // length. Inserted '\r' or '\n' characters are not counted.
        tb.SelectionStart = Math.Min(selStart - noRemovedBeforeCaret, newString.Length);
      }

      if (this.VR != null)
      {
        this.VR.NotifyTextChanged();
      }
    }

    internal static string ValidateString(string origString, int caretPos, out int noRemovedBeforeCaret)
    {
      // ° ======= 5 Carriage Returns ======= °
      while (origString.Count(c => c.Equals('\r')) > 5)
      {
        // The last '\r' and any '\n' after it are removed each pass, so the first five line breaks are kept.
        int lastCr = origString.LastIndexOf('\r');
        origString = origString.Remove(lastCr, (lastCr + 1 < origString.Length && origString[lastCr + 1] == '\n') ? 2 : 1);
      }
      // ° ======= New lines ======= °
      StringBuilder sb = new StringBuilder(origString);
      // Every lone '\r' gets a '\n' after it. The inserted '\n' is then seen at i+1 and skipped,
      // because it is not '\r'.
      for (int i = 0; i < sb.Length; i++)
      {
        if (sb[i] == '\r')
        {
          if (i == sb.Length - 1 || sb[i + 1] != '\n')
            sb.Insert(i + 1, '\n');
        }
      }
      // Every lone '\n' gets a '\r' before it. The '\n' moves to i+1, where it now has its '\r'
      // and is left alone.
      for (int i = 0; i < sb.Length; i++)
      {
        if (sb[i] == '\n')
        {
          if (i == 0 || sb[i - 1] != '\r')
            sb.Insert(i, '\r');
        }
      }
      // ° ======= Special characters ======= °

      char[] specials = GetSpecialChars();
      GenMethods.IndexOf(origString, a => specials.Contains(a) || a == '#');

      noRemovedBeforeCaret = 0;
      // Start work at end of string and work backwards so the removals do not affect the indices.
      for (int i = sb.Length - 1; i > 0; i--)
      {
        if (sb[i] == '#')
        {
          
          // ° =============== Could be a special char =============== °
          int specialIndex = GenMethods.IndexOf(specials, a => a == sb[i - 1]);
          if (specialIndex > -1)
          {
            // A symbol followed by '#' cycles to the next symbol, and the last one wraps to
            // specials[1], which skips '#'. For example, "♪#" becomes "☻", and "##" becomes "♧",
            // because '#' is specials[0].
            char replaceCharWith = (specialIndex == specials.Length - 1) ? specials[1] : specials[specialIndex + 1];
            sb[i - 1] = replaceCharWith;
            ValidateString_Remove1Char(caretPos,ref noRemovedBeforeCaret, sb, i); // Remove the '#'.
          }
          else if ('0' <= sb[i - 1] && sb[i - 1] <= '9')
          {
            // A run of digits followed by '#' is converted in place, so "12#" becomes the fancy
            // digits for 1 and 2.
            tb_textChanged_ReplaceDigits(ref sb, caretPos, ref noRemovedBeforeCaret, ref i, false);
          }
          else if ('╣' <= sb[i - 1] && sb[i - 1] <= '╬')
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
      // Only removals at or before the caret shift it.
      if (i <= caretPos) noRemovedBeforeCaret++;
    }

    private static void tb_textChanged_ReplaceDigits(ref StringBuilder sb, int caretPos, ref int noRemovedBeforeCaret, ref int i, bool fancyNumbers)
    {
      // The '#' is removed first, so i then points at the last digit of the run.
      ValidateString_Remove1Char(caretPos, ref noRemovedBeforeCaret, sb, i);
      // get all the numbers preceeding the backslashed-int
      i = i - 1; // Now c2 is ppointing to the last digit
      int endAt;
      char[] digits;
      // The returned start of the run is written back to i, so the outer loop continues before the
      // number and does not convert it again.
      i = ExtractNumber_WorkBackwards(sb.ToString().ToCharArray(), i, fancyNumbers, out endAt, out digits);
      string replacementNumber = fancyNumbers ? ConvertFromFancyNumbers(new String(digits)) : ConvertToFancyNumbers(new String(digits));
      // Both conversions map one character to one character, so the replacement has the same
      // length as the run.
      for (int j = i; j <= endAt; j++)
        sb[j] = replacementNumber[j - i];
    }

    private static int ExtractNumber_WorkBackwards(char[] extractFrom, int workBackwardFrom, bool fancyNumbers, out int endAt, out char[] digits)
    {
      char minus = fancyNumbers ? '╣' : '0';
      char plus = fancyNumbers ? '╬' : '9';
      int startAt = workBackwardFrom;
      endAt = startAt;
      for (; startAt > 0; startAt--)
      {
        // The scan stops at index 0 or at the first character outside the digit range.
        if (minus > extractFrom[startAt - 1] || extractFrom[startAt - 1] > plus)
          break;
      }
      digits = extractFrom.SubArray_Ienum(startAt, endAt).ToArray();

      return startAt;
    }

    public static float SpecialCharToDur_Tuplet(char specialChar)
    {
      switch (specialChar)
      {
        case '♧': // maxima
          return 6;
        case '♨': // longa
          return 4;
        case '♩': // breve
          return 3;
        case '♪': // semibreve
          return 2;
        case '☻': // minim
          return 1.5f;
        case '☼': // crotchet
          return 1;
        case '♂': // quaver
          return 0.75f;
        case '♦': // semiquaver
          return .5f;
        case '♠': // demisemiquaver
          return .375f;
        case '♣': // hemidemisemiquaver
          return .25f;
        case '♥': // thirtysecond
          return .125f;
      }
      // Characters not listed return 1, the same as the crotchet symbol.
      return 1;
    }
    public static char[] GetSpecialChars() { return new char[] { '#', '♧', '♨', '♩', '♪', '☻', '☼', '♂', '♦', '♠', '♣', '♥' }; }

    public static char GetSpecialChar(DurationLengthType dur, bool dotted)
    {
      switch (dur)
      {
        case DurationLengthType.Maxima:
          return '♧';
        case DurationLengthType.Longa:
          return dotted ? '♧' : '♨';
        case DurationLengthType.Breve:
          return '♩';
        case DurationLengthType.Semibreve:
          return dotted ? '♩' : '♪';
        case DurationLengthType.Minim:
          return dotted ? '☻' : '☼';
        case DurationLengthType.Crotchet:
          return dotted ? '♂' : '♦';
        case DurationLengthType.Quaver:
          return dotted ? '♠' : '♣';
        case DurationLengthType.Semiquaver:
          return '♥';
        // Durations not listed give a space, which is not one of the special characters.
        default:
          return ' ';
      }
    }

    protected override void AttachOverride()
    {
      VR = this.M as VR_TextMark;
      // Before the template is applied, tb is null and the text is set later in OnApplyTemplate.
      if (this.tb != null) // If the textbox has been put together yet, can populate with text
        tb.Text = (this.M as VR_TextMark).MRGeneric.Text;
      
      if (tb != null)
        tb.IsHitTestVisible = (VR.MRGeneric.AdditionalAttribute != TMAttribute.IsFromLink);

      base.AttachOverride();
    }
    public static char GetNumberChar(byte digit)
    {
      string numberConversionChars = "╣╤╥╦╧╨╩╪╫╬";
      // The digit must be from 0 to 9, or the indexer throws.
      return numberConversionChars[digit];
    }
    public static string ConvertToFancyNumbers(string s) { return s.Replace('0', '╣').Replace('1', '╤').Replace('2', '╥').Replace('3', '╦').Replace('4', '╧').Replace('5', '╨').Replace('6', '╩').Replace('7', '╪').Replace('8', '╫').Replace('9', '╬'); }
    public static string ConvertFromFancyNumbers(string s) { return s.Replace('╣', '0').Replace('╤', '1').Replace('╥', '2').Replace('╦', '3').Replace('╧', '4').Replace('╨', '5').Replace('╩', '6').Replace('╪', '7').Replace('╫', '8').Replace('╬', '9'); }

  }

}
