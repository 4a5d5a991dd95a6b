/*
 * Shows a key signature beside a clef in a small preview. SetKeySig builds a standalone
 * KeySignature in the current session, hands it to kSViewer, then offsets the top margins of both
 * viewers so their drawings line up vertically. The constructor starts with KSPosTwo, and
 * SetKeySig can be called again to change it.
 */
using System.Linq;
using Fraction = System.Windows.Media.RotateTransform;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DRWPF.HighLevel;
using DRWPF.SydeRio;
using System;
using SymbolAndEnumMethods = DRWPF.SydeRio.SymbolAndEnumMethods;

namespace DRWPF.ControlLibrary
{
    public partial class KSAndClefMiniviewer : UserControl
    {
        public KSAndClefMiniviewer()
        {
            this.InitializeComponent();

            this.kSViewer.vb.Stretch = Stretch.None;
            this.SetKeySig(KeySigType.KSPosTwo);
        }

        public void SetKeySig(KeySigType mt)
        {
            sbyte b = Mark.MarkType2Line_Default(MarkType.KEYSIG, AutoArrangeDirection.AutoArrangeDirDefault);
            KeySignature ks = new KeySignature(1, mt, Session.SessionCurrent);
            Session.SessionCurrent.DeregisterUID(ks.UID); //needs to be in a SessionCurrent as it's not encased in a ChordRest
            ks.RefreshLines_Override(MarkType.KEYSIG, b, null);
            this.kSViewer.SetKSType(ks, null, MarkType.KEYSIG, b);
            float kS_ImageShiftUp = Session.SessionCurrent.P.GetImageInfo(MarkType.KEYSIG, false).ShiftUp_RelativeToAOITop((float)clefViewer.Height, StemDirection.StemDirUp) - (float)(b * 500);
            // This is how far the key signature reaches above its origin, divided by
            // FromDesignUnits(1) to undo that scale.
            float keySigAbove = -this.kSViewer.AreaOfInfluence.Top;
            keySigAbove *= (1f/Session.SessionCurrent.P.FromDesignUnits(1));
            // The viewer that reaches less high gets a top margin. For example, keySigAbove 10 and
            // kS_ImageShiftUp 14 give highest 14, so kSViewer's margin is 4 and clefViewer's is 0.
            float highest = Math.Max(keySigAbove, kS_ImageShiftUp);
            this.kSViewer.Margin = new Thickness(0, highest - keySigAbove, 0, 0);
            this.clefViewer.Margin = new Thickness(0, highest - kS_ImageShiftUp, 0, 0);
        }
    }
}
