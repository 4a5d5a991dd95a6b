using System.Windows;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace FenvaRo
{
    /// <summary>
    /// The program's start; App.Start.cs holds what it does.
    /// </summary>
    public partial class App : Application
    {
    }
}
