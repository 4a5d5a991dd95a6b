using System.Windows.Shapes;

namespace DRWPF.ControlLibrary
{
    // Ported from the 005 copy of VirtualisedPanel_Voice (left out of the build): the publisher reads the staff lines.
    public partial class VirtualisedPanel_Voice
    {
        public Rectangle[] StaffLines
        {
            get
            {
                return this.staffLines;
            }
        }
    }
}
