/*
 * Extends the WPF ICommand contract with one extra method, RefreshLegality, taking no arguments.
 */
using System.Windows.Input;

namespace ST.Commands
{
    public interface ICommand2 : ICommand
    {
        void RefreshLegality();
    }
}
