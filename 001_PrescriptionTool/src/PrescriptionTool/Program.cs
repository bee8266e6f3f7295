/*
 * Starts the WPF application with MainWindow on an STA thread.
 */
using System;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        System.Windows.Application app = new System.Windows.Application();
        app.Run(new MainWindow());
    }
}
