using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace DRWPF.ControlLibrary
{
  [TemplatePart(Name = "StemRect", Type = typeof(Rectangle))]
  public class StemControl : ControlMusObjBase , IRecyclable<VR_Stem>
  {
    #region - ° =============== CONSTRUCTOR STATIC  =============== ° -

    static StemControl()
    {
      //This OverrideMetadata call tells the system that this element wants to provide a style that is different than its base class.
      //This style is defined in StemControl.xaml
      DefaultStyleKeyProperty.OverrideMetadata(typeof(StemControl), new FrameworkPropertyMetadata(typeof(StemControl)));
    }
    #endregion

    protected override bool IsAllowedNotActivatedFocusState => true;
    public StemControl()
    {
    }

    /// <summary>
    /// The VR_Stem is linked to this control before the base attach runs.
    /// </summary>
    protected override void AttachOverride()
    {
      (M as VR_Stem).SetControl(this);
      base.AttachOverride();
    }

    /// <summary>
    /// The link is cleared before the base detach, while M still refers to the stem.
    /// </summary>
    protected override void DetachOverride()
    {
      (M as VR_Stem).SetControl(null);
      base.DetachOverride();
    }
    public void Attach_Override(VR_Stem content) { Attach(content); }
    public void Detach_Override() { Detach(M); }
  }
}
