/*
 * Declares an empty class with no members or behaviour.
 */
namespace DRWPF.SydeRio
{
    public class IYesNoMessageBoxContent
    {

    }
}
