/*
 * Code-behind for the details window that only loads its XAML.
 */
using System.Windows;

namespace InstallGuardian.App.Views;

public partial class DetailsWindow : Window
{
    public DetailsWindow()
    {
        InitializeComponent();
    }
}
