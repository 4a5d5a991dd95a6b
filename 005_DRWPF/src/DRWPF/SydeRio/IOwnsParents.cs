namespace DRWPF.SydeRio
{
    /// <summary>Means the holder may hold a DIRECT referance to a parent (the holder does not have to deal with a parent agregation class like a SequenceInBar object). If all the holders place in that object's list of parents must be set as per behaviour for "normal" parents (i.e. null means no parent), then make sure you do that with the call to SetParents, setting each object at the same index relative to the list supplied in SetParents</summary>
    public interface IOwnsParents
    {

        /// <summary>
        /// Each entry sets the parent at the same index in the holder's list; a null entry means no
        /// parent at that index.
        /// </summary>
        void SetParents(MusObj[] newParent, bool copyParentsStemDir);

        void RemoveParents();


        /// <summary>
        /// Placeholders are returned rather than the parents themselves, one per slot.
        /// </summary>
        IMusObjPlaceHolder[] GetParents();

        void Dispose();
    }
}
