using System.Windows;
using PridaNix.Models;
using PridaNix.ViewModels;
namespace PridaNix.Views;
// SKELETON — to be replaced by XAML windows
public class LicenseDialog : Window { public bool Licensed { get; private set; } }
