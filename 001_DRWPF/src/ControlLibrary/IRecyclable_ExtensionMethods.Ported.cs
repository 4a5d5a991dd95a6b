namespace DRWPF.ControlLibrary
{
    // Ported from 005 IRecyclable.cs (left out of the build; IRecyclable<> itself is built from ControlInterfaces.cs).
    public static class IRecyclable_ExtensionMethods {
        /// <summary>
        /// Thin wrappers so that callers use Attach and Detach instead of the override methods.
        /// </summary>
        public static void Attach<TContents>(this IRecyclable<TContents> me, TContents content) {
            me.Attach_Override(content);
        }

        public static void Detach<TContents>(this IRecyclable<TContents> me) {
            me.Detach_Override();
        }
    }
}
