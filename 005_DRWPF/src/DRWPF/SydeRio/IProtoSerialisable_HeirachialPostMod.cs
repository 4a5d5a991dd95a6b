using System.Collections.Generic;

namespace DRWPF.SydeRio {
    /// <summary>Means the holder should be called at the end of its Top-Down protoDeserialise (and also the MusicObj that is still querying the construciton of these dependant
    /// objects should be notified that it does not need to wait until this object's protodesiralisation is over, as we only care if it has been constructed yet)</summary>
    public interface IProtoSerialisable_HeirachialPostMod {
        /// <summary>All valid entries [0..(Count-1)] represent a pass that should be executed on. If there are no valid passes then return null.</summary>
        int[] ExecuteOnPassNo { get; }

        /// <summary>This should make sure its child call this method (so heirachially ordered)</summary>
        void PostDeserialisation_TopDown(int pass, UndoLevel levelOfDeser, SerialisationContext context);

        /// <summary>
        /// Used to carry each top-down pass on to the children in hierarchy order.
        /// </summary>
        IEnumerable<IProtoSerialisable_HeirachialPostMod> GetChildren();

        /// <summary>
        /// Lets a pass walk back upward from this object.
        /// </summary>
        IProtoSerialisable_HeirachialPostMod GetParent();
    }

    /// <summary>Means the object can use a bottom up method called POST PostDeserialisation_TopDown builder of the element (Eg a score's AddToUpperLevel dependancy; by adding its EVEN MORE heirachially high dependants to another associated master list.</summary>
    public interface IProtoSerialisable_HeirachialPostMod_BottomUp : IProtoSerialisable_HeirachialPostMod {
        /// <summary>
        /// Runs only after the top-down pass, so objects higher in the hierarchy are already built
        /// when this is called.
        /// </summary>
        void PostDeserialisation_BottomUp(int pass, UndoLevel levelOfDeserialisation, SerialisationContext context);
    }
}
