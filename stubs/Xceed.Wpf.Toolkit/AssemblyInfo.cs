// Stand-in for the Xceed Extended WPF Toolkit (Xceed.Wpf.Toolkit), holding only what this program
// calls: the default templates of its controls are in Themes/Generic.xaml.
using System.Windows;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
