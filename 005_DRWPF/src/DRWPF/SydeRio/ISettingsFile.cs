/*
 * Deep-cloneable settings source whose boolean settings are looked up by a ushort key.
 */
namespace DRWPF.SydeRio
{
    public interface ISettingsFile:IDeepCloneable
    {
        bool GetSimpleSetting(ushort key);
    }
}
