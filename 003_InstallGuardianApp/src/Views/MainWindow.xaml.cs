/*
 * Code-behind for the main window whose only logic runs on close: it asks first during a critical
 * operation, and otherwise cancels the view model's work.
 */
using System.ComponentModel;
using System.Windows;
using InstallGuardian.App.ViewModels;

namespace InstallGuardian.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    // Closing during a baseline or a stop cancels it, so the user is asked first.
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel)
        {
            return;
        }

        // No is the default button, so Enter or closing the dialog keeps the window open.
        if (viewModel.IsCriticalOperation && MessageBox.Show(
                "Uma gravação está sendo preparada ou processada. Fechar agora cancela esta etapa." + "\n\n" + "Deseja fechar mesmo assim?",
                "Install Guardian", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            return;
        }

        // Reached when nothing critical runs or the user chose Yes.
        viewModel.CancelForClose();
    }
}
