using System.Windows;

namespace FenvaRo
{
    /// <summary>
    /// The program's start; App.Start.cs holds what it does.
    /// </summary>
    public partial class App : Application
    {
    }
}
