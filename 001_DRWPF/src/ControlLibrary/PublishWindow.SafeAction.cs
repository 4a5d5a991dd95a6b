namespace DRWPF.ControlLibrary
{
    using DRWPF.SydeRio;

    /// <summary>
    /// The window registers its settings changes as safe actions (PublishSettings), so it takes part
    /// in the safe action lists.
    /// </summary>
    public partial class PublishWindow : ISafeActionObject
    {
        private SafeActionList _heldInList;

        public SafeActionList HeldInList
        {
            get { return _heldInList; }
            set { _heldInList = value; }
        }
    }
}
