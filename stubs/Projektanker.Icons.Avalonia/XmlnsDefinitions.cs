// Stand-in for Projektanker.Icons.Avalonia: the XAML namespaces under which the views reach the icon controls.
using Avalonia.Metadata;

[assembly: XmlnsDefinition("https://github.com/projektanker/icons.avalonia", "Projektanker.Icons.Avalonia")]
