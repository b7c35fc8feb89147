/*
 * Stand-in for the MahApps.Metro UI library: maps its XAML namespace onto the stand-in controls, so
 * markup that declares xmlns="http://metro.mahapps.com/winfx/xaml/controls" resolves them.
 */
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
[assembly: XmlnsPrefix("http://metro.mahapps.com/winfx/xaml/controls", "Controls")]
