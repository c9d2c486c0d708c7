using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Logger;

/// <summary>
/// Copies the server executable into SelectedPath on a background thread.
/// </summary>
public sealed class CopyWorker
{
  public AutoResetEvent CopyStarting;

  public CopyWorker()
  {
    this.CopyStarting = new AutoResetEvent(false);
  }

  public void CopyFiles()
  {
    try
    {
      string sourceFileName = Application.StartupPath + "\\Database\\Study Server.EXE";
      string folder = SettingsForm.SelectedPath;
      if (!folder.EndsWith("\\"))
        folder += "\\";
      if (!Directory.Exists(folder))
        Directory.CreateDirectory(folder);
      Logger.LoggerClient.Log.LogInformation("StudyServerConfig", new string[1]
      {
        "\u6CE8\u518Cservice"
      });
      // An earlier copy is deleted first, so that its size can't pass for a finished copy.
      File.Delete(folder + "Study Server.EXE");
      // Signaled before the copy starts, which only releases the 2-second wait in StartCopy;
      // ProgressForm itself detects completion from the file sizes.
      this.CopyStarting.Set();
      // Any failure closes ProgressForm, and is logged and shown in a message box.
      File.Copy(sourceFileName, folder + "Study Server.EXE", true);
    }
    catch (Exception ex)
    {
      Logger.LoggerClient.Log.LogInformation("StudyServerConfig", new string[1]
      {
        ex.ToString()
      });
      ProgressForm.CopyFailed = true;
      MessageBox.Show(ex.ToString(), "Exception");
    }
  }
}
