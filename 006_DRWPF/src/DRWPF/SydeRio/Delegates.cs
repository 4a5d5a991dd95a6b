/*
 * Generic callbacks: one takes only key-and-value args, the other takes a sender and args.
 */
namespace DRWPF.SydeRio
{
    public delegate void EventHandler_ValChanged<T, U>(EventArgs_KeyAndValue<T, U> e);
    public delegate void GenericEventHandler<T, U>(T sender, U eventArgs);
}
