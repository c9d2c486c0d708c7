/*
 * Starts the application with SettingsForm, except when the single argument -smi is given, which
 * ends it at once.
 */
using System;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// 应用程序的主入口点。
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "-smi")
            return;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SettingsForm());
    }
}
