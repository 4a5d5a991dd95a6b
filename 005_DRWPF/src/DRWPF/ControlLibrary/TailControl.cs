/*
 * Displays a VR_Tail as a stem with tails or as connected-tail lines. Attaching links the VR_Tail
 * back to this control through SetControl, and detaching clears that link. GoToState sends state
 * changes into four string attached properties, and any other state family falls through to the
 * base class. SetConnTailProportionalWidth positions three template rectangles across grid columns
 * to show how much of each 8th, 16th and 32nd connected line is drawn.
 */
using DRWPF.SydeRio;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace DRWPF.ControlLibrary
{
  /// <summary>
  /// This control shows a stem plus any number of tails.
  /// Could be either 32nd notes on the left, or connected-tail lines (which are used above and below ledger lines low and high)
  /// 
  /// Interaction Logic for TailControl.xaml
  /// </summary>
  [TemplatePart(Name = "ConnectedLineStemEnd", Type = typeof(Rectangle))]
  [TemplatePart(Name = "ConnectedLineMiddle", Type = typeof(Rectangle))]
  [TemplatePart(Name = "ConnectedLineNoteheadEnd", Type = typeof(Rectangle))]
  [TemplatePart(Name = "LayoutRoot", Type = typeof(Viewbox))]
  [TemplatePart(Name = "LayoutGrid", Type = typeof(Grid))]
  public class TailControl : ControlMusObjBase , IRecyclable<VR_Tail>
  {
    #region - - - =============== Constructor =============== - - -
    protected override bool IsAllowedNotActivatedFocusState => true;

    static TailControl()
    {
      //This OverrideMetadata call tells the system that this element wants to provide a style that is different than its base class.
      //This style is defined in TailControl.xaml
      DefaultStyleKeyProperty.OverrideMetadata(typeof(TailControl), new FrameworkPropertyMetadata(typeof(TailControl)));
    }
    #endregion
    
    /// <summary>
    /// These are registered with ControlMusObjBase as the owner, so the static getters and setters
    /// accept any ControlMusObjBase, not only TailControl.
    /// </summary>
    public static readonly DependencyProperty TailTypeStateProperty = DependencyProperty.RegisterAttached("TailTypeState", typeof(string), typeof(ControlMusObjBase),
      new FrameworkPropertyMetadata("T_None"));
    /// <summary>
    /// The as-cast returns null if the stored value is not a string.
    /// </summary>
    public static string GetTailTypeState(ControlMusObjBase tb) { return tb.GetValue(TailTypeStateProperty) as string; }
    public static void SetTailTypeState(ControlMusObjBase tb, string s) { tb.SetValue(TailTypeStateProperty, s); }

    public static readonly DependencyProperty StemDirectionStateProperty = DependencyProperty.RegisterAttached("StemDirectionState", typeof(string), typeof(ControlMusObjBase),
      new FrameworkPropertyMetadata("Up"));
    public static string GetStemDirectionState(ControlMusObjBase tb) { return tb.GetValue(StemDirectionStateProperty) as string; }
    public static void SetStemDirectionState(ControlMusObjBase tb, string s) { tb.SetValue(StemDirectionStateProperty, s); }

    public static readonly DependencyProperty DurationStateProperty = DependencyProperty.RegisterAttached("DurationState", typeof(string), typeof(ControlMusObjBase),
      new FrameworkPropertyMetadata("ThirtySecond"));
    public static string GetDurationState(ControlMusObjBase tb) { return tb.GetValue(DurationStateProperty) as string; }
    public static void SetDurationState(ControlMusObjBase tb, string s) { tb.SetValue(DurationStateProperty, s); }

    public static readonly DependencyProperty AssocTailStateProperty = DependencyProperty.RegisterAttached("AssocTailState", typeof(string), typeof(ControlMusObjBase),
      new FrameworkPropertyMetadata("ConnType"));
    public static string GetAssocTailState(ControlMusObjBase tb) { return tb.GetValue(AssocTailStateProperty) as string; }
    public static void SetAssocTailState(ControlMusObjBase tb, string s) { tb.SetValue(AssocTailStateProperty, s); }


    /// <summary>
    /// These template parts are cached and looked up lazily on the first
    /// SetConnTailProportionalWidth call.
    /// </summary>
    private Rectangle stemEnd8;
    private Rectangle middle16;
    private Rectangle noteend32;
    public TailControl()
    {
    }

    protected override void AttachOverride()
    {
      (M as VR_Tail).SetControl(this);
      base.AttachOverride();
    }

    protected override void DetachOverride()
    {
      (M as VR_Tail).SetControl(null);
      base.DetachOverride();
    }
    /// <summary>
    /// These wrappers implement the IRecyclable entry points. Detach_Override detaches whatever
    /// model is currently in M.
    /// </summary>
    public void Attach_Override(VR_Tail content) { Attach(content); }
    public void Detach_Override() { Detach(M); }


    public void SetConnTailProportionalWidth(TailConnectedLineState Line8th, TailConnectedLineState Line16th, TailConnectedLineState Line32nd)
    {
      // Only stemEnd8 is tested. If the template has not been applied yet, all three lookups
      // return null and run again on the next call. Meanwhile the private overload ignores the
      // null rectangles.
      if (stemEnd8 == null)
      {
        stemEnd8 = this.GetTemplateChild("ConnectedLineStemEnd") as Rectangle;
        middle16 = this.GetTemplateChild("ConnectedLineMiddle") as Rectangle;
        noteend32 = this.GetTemplateChild("ConnectedLineNoteheadEnd") as Rectangle;
      }

      SetConnTailProportionalWidth(stemEnd8, Line8th);
      SetConnTailProportionalWidth(middle16, Line16th);
      SetConnTailProportionalWidth(noteend32, Line32nd);
    }
    /// <summary>
    /// The template is assumed to have a three-column grid. Filled spans columns 0 to 2, L_Partial
    /// covers only column 0, and R_Partial covers only column 2. Any other state leaves the
    /// rectangle where it was.
    /// </summary>
    private static void SetConnTailProportionalWidth(Rectangle r, TailConnectedLineState t)
    {
      if (r == null)
        return;
      switch (t)
      {
        case TailConnectedLineState.Filled:
          Grid.SetColumn(r, 0); Grid.SetColumnSpan(r, 3);
          break;
        case TailConnectedLineState.L_Partial:
          Grid.SetColumn(r, 0); Grid.SetColumnSpan(r, 1);
          break;
        case TailConnectedLineState.R_Partial:
          Grid.SetColumn(r, 2); Grid.SetColumnSpan(r, 1);
          break;
      }
    }

    public override void GoToState(object state, VR_StateFamily fam)
    {
      // AssocTailType and Duration states must already be strings, because the as-cast gives null
      // otherwise. StemDir and TailType accept any object through ToString, so an enum value is
      // stored as its name.
      if (fam == VR_StateFamily.AssocTailType)
        SetAssocTailState(this, state as string);
      else if (fam == VR_StateFamily.Duration)
        SetDurationState(this, state as string);
      else if (fam == VR_StateFamily.StemDir)
        SetStemDirectionState(this, state.ToString());
      else if (fam == VR_StateFamily.TailType)
        SetTailTypeState(this, state.ToString());
      else
        base.GoToState(state, fam);
    }
  }

}
