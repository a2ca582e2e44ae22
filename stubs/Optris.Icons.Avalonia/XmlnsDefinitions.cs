// Stand-in for Optris.Icons.Avalonia: the XAML namespaces under which the views reach the icon controls.
using Avalonia.Metadata;

[assembly: XmlnsDefinition("https://github.com/projektanker/icons.avalonia", "Optris.Icons.Avalonia")]
[assembly: XmlnsDefinition("https://github.com/Optris/Optris.Icons.Avalonia", "Optris.Icons.Avalonia")]
[assembly: XmlnsDefinition("https://optris.com/avalonia/icons", "Optris.Icons.Avalonia")]
[assembly: XmlnsDefinition("http://optrisicons.com/icons", "Optris.Icons.Avalonia")]
