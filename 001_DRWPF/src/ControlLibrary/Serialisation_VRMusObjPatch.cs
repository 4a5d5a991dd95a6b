/*
 * Captures the display state of a VR_MusObj as a protobuf-net contract: focus state, visibility,
 * opacity, hit-test visibility and vertical offset. The copying constructor reads these values
 * from a live object. The empty constructor lets deserialisation create an instance and fill the
 * numbered members from the stream.
 */
using DRWPF.SydeRio.RecentFeatures;
using ProtoBuf;

namespace DRWPF.ControlLibrary
{
    [ProtoContract]
    public class Serialisation_VRMusObjPatch
    {
        [ProtoMember(1)]
        public int IsFocussed;

        [ProtoMember(2)]
        public int Visibilitee;

        [ProtoMember(3)]
        public double Opacity;

        [ProtoMember(4)]
        public bool IsHitTestVisible;

        [ProtoMember(5)]
        public float YOffset;

        public Serialisation_VRMusObjPatch() { }

        public Serialisation_VRMusObjPatch(VR_MusObj vr)
        {
            if (vr.MusicRepresentation is DRShared.MusObj)
            {
                State_Focus foc = vr.CalcIsFocussedState(false);
                // Active focus is never recorded, so ActivatedAndFocussed is stored as
                // ActivatedAndNotFocussed.
                if (foc == State_Focus.ActivatedAndFocussed) foc = State_Focus.ActivatedAndNotFocussed;
                IsFocussed = (int)foc;
            }
            else
            {
                IsFocussed = (int)State_Focus.DeactivatedAndFocussed;
            }
            Visibilitee = (byte)(vr.Visibility);
            Opacity = vr.Opacity;
            IsHitTestVisible = vr.IsHitTestVisible;
			YOffset = vr.YOffset;
        }
    }
}
