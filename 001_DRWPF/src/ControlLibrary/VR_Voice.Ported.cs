using System.Linq;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
    // Ported from the 005 copy of VR_Voice (left out of the build): attaching a range of bars, used by the publisher.
    public partial class VR_Voice
    {
        public int attachedBarFrom;
        public int attachedBarTo;

        public void Attach(Voice newVoice, Bar[] bars)
        {
            Attach(newVoice, bars[0].BarNumber, bars.Last().BarNumber);
        }
        public void Attach(Voice newVoice, int barFrom, int barTo)
        {
            this.attachedBarFrom = barFrom;
            this.attachedBarTo = barTo;

            Attach(newVoice);


        }
    }
}
