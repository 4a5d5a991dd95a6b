/*
 * Groups flags for suppressing object adding, recalculation events and synchronisation; DeepClone
 * makes a shallow memberwise copy.
 */
namespace DRWPF.SydeRio
{
    class XPosCalcSuppressions : IDeepCloneable
    {
        public SuppressionStateHolder suppressAddObject = new SuppressionStateHolder(false);
        public bool suppressRecalcEvents;
        public bool suppressSyncronisation;

        public IDeepCloneable DeepClone()
        {
            return MemberwiseClone() as IDeepCloneable;
        }
    }
}
