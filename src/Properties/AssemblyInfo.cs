using System.Windows;

// Rating's look is in Themes/Generic.xaml of this assembly; there are no per-theme dictionaries.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
