/*
 * Exposes whether something has loaded and its Loaded routed event, as WPF elements provide.
 */
using System.Windows;

namespace ST.ControlLibrary
{
    public interface IWindow
    {
        bool IsLoaded { get; }
        event RoutedEventHandler Loaded;
    }
}
