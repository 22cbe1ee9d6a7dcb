/*
 * Turns exceptions into Portuguese messages and shows them in an error dialog. Access-denied and
 * I/O failures get fixed advice, and only other exceptions show their own Message.
 */
using System.IO;
using System.Windows;

namespace InstallGuardian.App.Infrastructure;

public static class ErrorReporter
{
    public static void Show(Exception exception)
    {
        MessageBox.Show(Describe(exception), "Install Guardian", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    public static string Describe(Exception exception)
    {
        // Subclasses such as FileNotFoundException match the IOException arm.
        return exception switch
        {
            UnauthorizedAccessException => "Acesso negado por alguma parte do sistema. Verifique se o aplicativo está sendo executado como administrador.",
            IOException => "Ocorreu um erro de leitura ou gravação. Verifique o espaço em disco e tente novamente.",
            _ => "Ocorreu um erro inesperado. Tente novamente." + "\n\n" +
                 "Detalhes técnicos: " + exception.Message
        };
    }
}
