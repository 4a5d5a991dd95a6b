namespace DRWPF.SydeRio
{
    /// <summary>Means the holder holds a DIRECT referance to a parent (the holder does not have to deal with a parent agregation class like a SequenceInBar object). All instances (I think) must have their "Parent" property kept between the normal set parent as will always be chosen for SetParent, and null for RemoveParent.</summary>
    internal interface IOwnsParent
    {
        #region properties
        MusObj Parent { get; }

        #endregion properties

        /// <summary>
        /// The stem-direction flag is passed with the parent so both can be applied in one step.
        /// </summary>
        void SetParent(MusObj newParent, bool copyParentsStemDir);

        /// <summary>
        /// Afterwards Parent should read null, which is the no-parent state.
        /// </summary>
        void RemoveParent();

        void Dispose();
    }
}
