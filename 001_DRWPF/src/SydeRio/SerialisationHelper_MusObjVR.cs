/*
 * Wraps one VR_MusObj for protobuf serialisation by storing it in the field of its concrete type,
 * so each subtype is written under its own member number. Setup fills at most one field from the
 * object it is given. ReadOut returns the first non-null field in declaration order.
 */
using System.Xml.Serialization;
using DRWPF.ControlLibrary;
using ProtoBuf;

namespace DRWPF.SydeRio
{
    [ProtoContract]
    public class SerialisationHelper_MusObjVR
    {
        [ProtoMember(1)]
        public VR_Mark_Ranging a;
        [ProtoMember(2)]
        public VR_Mark_Ranging_Tie b;
        [ProtoMember(3)]
        public VR_Mark_SelfDrawing c;
        [ProtoMember(4)]
        public VR_Mark_Simple d;
        [ProtoMember(5)]
        public VR_Notehead e;
        [ProtoMember(6)]
        public VR_Stem f;
        [ProtoMember(7)]
        public VR_Tail g;
        [ProtoMember(8)]
        public VR_TextMark h;

        public void Setup(ControlLibrary.VR_MusObj v)
        {
            if (v != null)
            {
                // The first matching type check wins, so even if one of these types derives from
                // another, the object lands in one field only. A null object, or one of none of
                // these types, leaves every field null.
                if (v is ControlLibrary.VR_Mark_Ranging)
                {
                    a = v as VR_Mark_Ranging;
                }
                else if (v is ControlLibrary.VR_Mark_Ranging_Tie)
                {
                    b = v as VR_Mark_Ranging_Tie;
                }
                else if (v is ControlLibrary.VR_Mark_SelfDrawing)
                {
                    c = v as VR_Mark_SelfDrawing;
                }
                else if (v is ControlLibrary.VR_Mark_Simple)
                {
                    d = v as VR_Mark_Simple;
                }
                else if (v is ControlLibrary.VR_Notehead)
                {
                    e = v as VR_Notehead;
                }
                else if (v is ControlLibrary.VR_Stem)
                {
                    f = v as VR_Stem;
                }
                else if (v is ControlLibrary.VR_Tail)
                {
                    g = v as VR_Tail;
                }
                else if (v is ControlLibrary.VR_TextMark)
                {
                    h = v as VR_TextMark;
                }
            }
        }

        /// <summary>
        /// With no field set, the final branch returns h, which is then null.
        /// </summary>
        public DRWPF.ControlLibrary.VR_MusObj ReadOut()
        {
            if (a != null)
            {
                return a;
            }
            else if (b != null)
            {
                return b;
            }
            else if (c != null)
            {
                return c;
            }
            else if (d != null)
            {
                return d;
            }
            else if (e != null)
            {
                return e;
            }
            else if (f != null)
            {
                return f;
            }
            else if (g != null)
            {
                return g;
            }
            else
            {
                return h;
            }
        }
    }
}
