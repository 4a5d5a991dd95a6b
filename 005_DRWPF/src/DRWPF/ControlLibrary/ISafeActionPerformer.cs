/*
 * Contract with one parameterless method, EndSafeAction_ToDo, for implementers to define.
 */
namespace DRWPF.ControlLibrary
{
    public interface ISafeActionPerformer
    {
        void EndSafeAction_ToDo();
    }
}
