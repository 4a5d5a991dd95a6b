using DRWPF.SydeRio;
using ProtoBuf;

namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// The visual representation of a mark whose control draws its own graphics (time signature,
    /// key signature, ledger lines, tuplet number): the sibling of VR_Mark_Simple and
    /// VR_Mark_Ranging for MarkControl_SelfDrawing, which is made anew for each attach.
    /// </summary>
    [ProtoContract]
    public class VR_Mark_SelfDrawing : VR_Mark_Base<Mark, IMusObjPlaceholder_Mark_SingleParent, MarkControl_SelfDrawing>
    {
        #region Serialisation
        [ProtoMember(1)]
        public new byte Ser_DockToParent { get => base.Ser_DockToParent; set => base.Ser_DockToParent = value; }
        [ProtoMember(2)]
        public Serialisation_VRMusObjPatch Ser_Patch;

        /// <summary>
        /// A patch is built from the current state just before each save and written as member 2.
        /// </summary>
        [ProtoBeforeSerialization()]
        public override void PreDes()
        {
            Ser_Patch = new Serialisation_VRMusObjPatch(this);
        }

        [ProtoAfterDeserialization()]
        public override void PostDes()
        {
            Ser_ApplyPatch(Ser_Patch);
            Ser_Patch = null;
        }
        #endregion

        #region Constructors
        public VR_Mark_SelfDrawing() { }

        public VR_Mark_SelfDrawing(BarVisualRep barOrOther, Mark m, Mark mAlt, XPosCalculator2 px) : base(barOrOther, m, mAlt, px) { }
        #endregion

        public override ControlMusObjBase GenerateControlAndAttach()
        {
            MarkControl_SelfDrawing ctrl = new MarkControl_SelfDrawing();
            ControlGeneric = ctrl;
            ctrl.Attach(this);
            return ctrl;
        }
    }
}
