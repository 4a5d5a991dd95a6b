/*
 * Displays a VR_Tail and turns its state changes into four string-valued attached properties: tail
 * type, stem direction, duration and associated tail type. GoToState routes each of those state
 * families to its property and passes any other family to the base class.
 * SetConnTailProportionalWidth places the template's three connected-line rectangles in grid
 * columns, looking the rectangles up once the template has produced them. Attaching and detaching
 * link and unlink the control with its VR_Tail through SetControl.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
    [TemplatePart(Name = "ConnectedLineStemEnd", Type = typeof(Rectangle))]
    [TemplatePart(Name = "ConnectedLineMiddle", Type = typeof(Rectangle))]
    [TemplatePart(Name = "ConnectedLineNoteheadEnd", Type = typeof(Rectangle))]
    [TemplatePart(Name = "LayoutRoot", Type = typeof(Viewbox))]
    [TemplatePart(Name = "LayoutGrid", Type = typeof(Grid))]
    public class TailControl : ControlMusObjBase, IRecyclable<VR_Tail>
    {
        /// <summary>
        /// Registered in the static constructor with ControlMusObjBase as owner, so the Get and Set
        /// helpers accept any ControlMusObjBase, not only a TailControl.
        /// </summary>
        public static readonly DependencyProperty TailTypeStateProperty;
        public static readonly DependencyProperty StemDirectionStateProperty;
        public static readonly DependencyProperty DurationStateProperty;
        public static readonly DependencyProperty AssocTailStateProperty;

        public static string GetTailTypeState(ControlMusObjBase tb)
        {
            return tb.GetValue(TailTypeStateProperty) as string;
        }

        public static void SetTailTypeState(ControlMusObjBase tb, string s)
        {
            tb.SetValue(TailTypeStateProperty, s);
        }

        public static string GetStemDirectionState(ControlMusObjBase tb)
        {
            return tb.GetValue(StemDirectionStateProperty) as string;
        }

        public static void SetStemDirectionState(ControlMusObjBase tb, string s)
        {
            tb.SetValue(StemDirectionStateProperty, s);
        }

        public static string GetDurationState(ControlMusObjBase tb)
        {
            return tb.GetValue(DurationStateProperty) as string;
        }

        public static void SetDurationState(ControlMusObjBase tb, string s)
        {
            tb.SetValue(DurationStateProperty, s);
        }

        public static string GetAssocTailState(ControlMusObjBase tb)
        {
            return tb.GetValue(AssocTailStateProperty) as string;
        }

        public static void SetAssocTailState(ControlMusObjBase tb, string s)
        {
            tb.SetValue(AssocTailStateProperty, s);
        }

        protected override bool IsAllowedNotActivatedFocusState { get { return true; } }

        static TailControl()
        {
            // These defaults apply until GoToState first sets a value: "T_None", "Up",
            // "ThirtySecond" and "ConnType".
            TailTypeStateProperty = DependencyProperty.RegisterAttached("TailTypeState", typeof(string), typeof(ControlMusObjBase),
                new FrameworkPropertyMetadata("T_None"));
            StemDirectionStateProperty = DependencyProperty.RegisterAttached("StemDirectionState", typeof(string), typeof(ControlMusObjBase),
                new FrameworkPropertyMetadata("Up"));
            DurationStateProperty = DependencyProperty.RegisterAttached("DurationState", typeof(string), typeof(ControlMusObjBase),
                new FrameworkPropertyMetadata("ThirtySecond"));
            AssocTailStateProperty = DependencyProperty.RegisterAttached("AssocTailState", typeof(string), typeof(ControlMusObjBase),
                new FrameworkPropertyMetadata("ConnType"));

            DefaultStyleKeyProperty.OverrideMetadata(typeof(TailControl), new FrameworkPropertyMetadata(typeof(TailControl)));
        }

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

        public void Attach_Override(VR_Tail content)
        {
            this.Attach(content);
        }

        public void Detach_Override()
        {
            this.Detach(this.M);
        }

        /// <summary>
        /// Template parts cached by the first call to SetConnTailProportionalWidth that finds the
        /// stem-end rectangle. Nothing here clears them on Detach, so they persist across
        /// recycling.
        /// </summary>
        Rectangle stemEnd8;
        Rectangle middle16;
        Rectangle noteend32;

        public void SetConnTailProportionalWidth(TailConnectedLineState Line8th, TailConnectedLineState Line16th, TailConnectedLineState Line32nd)
        {
            // Only stemEnd8 gates the lookup. If the template isn't applied yet, stemEnd8 stays
            // null and the lookup repeats on the next call. But if the stem-end part is found
            // while the middle or notehead-end part is missing, that part stays null and is
            // skipped.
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
        /// Positions one rectangle in a three-column grid: UniConnLine spans columns 0 to 2,
        /// StraightConnLine takes column 0 only, and StraightHookLine takes column 2 only. For
        /// example, an eighth line in StraightHookLine state moves the stem-end rectangle to column
        /// 2 with span 1. Any other state leaves the current placement unchanged, and a null
        /// rectangle is ignored.
        /// </summary>
        private static void SetConnTailProportionalWidth(Rectangle r, TailConnectedLineState t)
        {
            if (r == null)
            {
                return;
            }
            if (t == TailConnectedLineState.UniConnLine)
            {
                Grid.SetColumn(r, 0);
                Grid.SetColumnSpan(r, 3);
            }
            else if (t == TailConnectedLineState.StraightConnLine)
            {
                Grid.SetColumn(r, 0);
                Grid.SetColumnSpan(r, 1);
            }
            else if (t == TailConnectedLineState.StraightHookLine)
            {
                Grid.SetColumn(r, 2);
                Grid.SetColumnSpan(r, 1);
            }
        }

        public override void GoToState(object state, VR_StateFamily fam)
        {
            // AssocTailType and Duration states arrive as strings and are stored as they are. A
            // state that isn't a string becomes null through the as cast.
            if (fam == VR_StateFamily.AssocTailType)
            {
                TailControl.SetAssocTailState(this, state as String);
                return;
            }
            else if (fam == VR_StateFamily.Duration)
            {
                TailControl.SetDurationState(this, state as String);
                return;
            }
            else if (fam == VR_StateFamily.StemDir)
            {
                // StemDir and TailType states must be enum values, and each is stored as the name
                // returned by ToDeclaredName.
                TailControl.SetStemDirectionState(this, ((Enum)state).ToDeclaredName());
                return;
            }
            else if (fam == VR_StateFamily.TailType)
            {
                TailControl.SetTailTypeState(this, ((Enum)state).ToDeclaredName());
                return;
            }

            base.GoToState(state, fam);
        }
    }
}
