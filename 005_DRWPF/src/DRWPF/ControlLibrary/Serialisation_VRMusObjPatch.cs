/*
 * Builds a protobuf-serialisable snapshot of a VR_MusObj's display state: focus, visibility,
 * opacity, hit-testing and vertical offset. The parameterless constructor lets the deserialiser
 * create an empty instance, while the other copies the values from the given object.
 */
using DRWPF.SydeRio;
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

    public Serialisation_VRMusObjPatch()
    {
    }

    public Serialisation_VRMusObjPatch(VR_MusObj vr)
    {
      // Focus
      if (vr.MusicRepresentation is MusObj)
      {
        State_Focus focus = vr.CalcIsFocussedState(false);
        if (focus == State_Focus.ActivatedAndFocussed)
          focus = State_Focus.ActivatedAndNotFocussed; // Want lazy elements to be constantly deactivated.
        // The focus state is stored as its int enum value. Representations that are not a MusObj
        // get the fixed value 50 instead.
        IsFocussed = (int)focus;
      }
      else
        IsFocussed = 50;

      // Visibility is narrowed to byte before being stored in the int field.
      Visibilitee = (byte)vr.Visibility;
      Opacity = vr.Opacity;
      IsHitTestVisible = vr.IsHitTestVisible;
      YOffset = vr.YOffset;
    }
  }
}
