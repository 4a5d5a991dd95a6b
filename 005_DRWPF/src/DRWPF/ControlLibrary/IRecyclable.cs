/*
 * Lets objects be attached to content and detached for reuse. The Attach and Detach extension
 * methods pass straight through to the _Override members.
 */
namespace DRWPF.ControlLibrary
{
   public interface IRecyclable<TContents>
    {
        void Attach_Override(TContents content);
        void Detach_Override();
    }

    public static class IRecyclable_ExtensionMethods {
        public static void Attach<TContents>(this IRecyclable<TContents> me, TContents content) {
            me.Attach_Override(content);
        }

        public static void Detach<TContents>(this IRecyclable<TContents> me) {
            me.Detach_Override();
        }
    }
}
