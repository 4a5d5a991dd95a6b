namespace DRWPF.SydeRio
{
    /// <summary>Means the holder holds a DIRECT referance to a parent Bar...</summary>
    internal interface IOwnsParentBar
    {

        /// <summary>
        /// Holds the bar itself, not an aggregation object between holder and bar.
        /// </summary>
        void SetParentBar(Bar newParent);

        void RemoveParentBar();

        void Dispose();
    }
}
