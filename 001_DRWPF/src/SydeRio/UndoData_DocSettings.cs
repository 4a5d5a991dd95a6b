
/*
 * Declares an internal class that has no members.
 */
namespace DRWPF.SydeRio
{
    class UndoData_DocSettings
    {
    }
}
