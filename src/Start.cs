/*
 * Starts electron.exe from this program's own folder and returns exit code 0, or shows the error
 * in a dialog and returns 1 if starting fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal class Start
{
    [STAThread]
    private static int Main()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;

        try
        {
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(root, "electron.exe"));
            info.WorkingDirectory = root;
            // With shell execution off, the file is started directly and WorkingDirectory becomes
            // the child's current folder.
            info.UseShellExecute = false;
            // The child is not awaited, so 0 means only that it started.
            Process.Start(info);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "EVNEVEX App-Zentrale", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            return 1;
        }
    }
}
