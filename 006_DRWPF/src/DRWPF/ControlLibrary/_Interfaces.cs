/*
 * Lets an object record which safe-action lists hold it; a performer also gets an end-of-action
 * call.
 */
namespace DRWPF.ControlLibrary
{
    using DRWPF.SydeRio;

    public interface ISafeActionObject
    {
        DRWPF.SydeRio.SafeActionList HeldInList { get; set; }
    }

    public interface ISafeActionPerformer : ISafeActionObject
    {
        void EndSafeAction_ToDo();
    }
}
