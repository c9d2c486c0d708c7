/*
 * Shows a modal progress bar while CopyWorker copies the server executable from the Database
 * folder under the startup path into SettingsForm.SelectedPath. The constructor starts a 10 ms
 * timer, runs CopyFiles on a new thread, and waits for it to signal CopyStarting before setting
 * CopyStarted. Each timer tick puts the target file's length on the bar. Once that length equals
 * the source length, the dialog closes with OK.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Logger;

public sealed class ProgressForm : Form
{
  public static bool CopyStarted = false;
  /// <summary>Set by CopyWorker when the copy fails; the dialog then closes with Abort.</summary>
  public static bool CopyFailed = false;
  private System.Threading.Timer progressTimer;
  private IContainer components;
  private Label label1;
  private ProgressBar progressBar1;

  public ProgressForm()
  {
    this.InitializeComponent();
    this.StartCopy();
  }

  private void CheckCopyProgress(object state)
  {
    if (!ProgressForm.CopyStarted)
      return;
    if (ProgressForm.CopyFailed)
    {
      this.DialogResult = DialogResult.Abort;
      return;
    }
    try
    {
      string folder = SettingsForm.SelectedPath;
      if (!folder.EndsWith("\\"))
        folder += "\\";
      FileInfo target = new FileInfo(folder + "Study Server.EXE");
      // This runs on a timer thread, so SetProgress posts the update to the UI thread. While the
      // target file does not exist yet, reading Length throws, and the tick is only logged.
      this.SetProgress((int) target.Length);
      FileInfo source = new FileInfo(Application.StartupPath + "\\Database\\Study Server.EXE");
      if (source.Length != target.Length)
        return;
      Logger.LoggerClient.Log.LogInformation("StudyServerConfig", new string[1]
      {
        "Dialog load\u5B8C\u6210"
      });
      this.DialogResult = DialogResult.OK;
    }
    catch (Exception ex)
    {
      Logger.LoggerClient.Log.LogInformation("StudyServerConfig", new string[1]
      {
        ex.ToString()
      });
    }
  }

  private void SetProgress(int value)
  {
    if (this.InvokeRequired)
    {
      this.BeginInvoke(new ProgressForm.ProgressUpdateDelegate(this.SetProgress), value);
    }
    else
    {
      this.progressBar1.Value = value;
    }
  }

  private void StartCopy()
  {
    ProgressForm.CopyFailed = false;
    // The timer lives as long as the form and is disposed with it; the callback does nothing until
    // CopyStarted is set.
    this.progressTimer = new System.Threading.Timer(new TimerCallback(this.CheckCopyProgress), null, 0, 10);
    FileInfo source = new FileInfo(Application.StartupPath + "\\Database\\Study Server.EXE");
    // The maximum is the source size in bytes, so the bar value is the number of bytes copied so
    // far.
    this.progressBar1.Maximum = (int) source.Length;
    CopyWorker copyWorker = new CopyWorker();
    new Thread(new ThreadStart(copyWorker.CopyFiles)).Start();
    // CopyStarted is set even if this two-second wait times out.
    copyWorker.CopyStarting.WaitOne(2000);
    ProgressForm.CopyStarted = true;
  }

  protected override void Dispose(bool disposing)
  {
    if (disposing && this.components != null)
      this.components.Dispose();
    if (disposing && this.progressTimer != null)
      this.progressTimer.Dispose();
    base.Dispose(disposing);
  }

  private void InitializeComponent()
  {
    this.label1 = new Label();
    this.progressBar1 = new ProgressBar();
    this.SuspendLayout();
    this.label1.AutoSize = true;
    this.label1.Font = new Font("Aria", 8.25f, FontStyle.Bold, GraphicsUnit.Point, (byte) 0);
    this.label1.Location = new Point(39, 71);
    this.label1.Name = "label1";
    this.label1.Size = new Size(287, 13);
    this.label1.TabIndex = 0;
    this.label1.Text = "    服务端设置已完成,正在复制服务端到主数据库硬盘";
    this.progressBar1.Location = new Point(42, 38);
    this.progressBar1.Name = "progressBar1";
    this.progressBar1.Size = new Size(284, 23);
    this.progressBar1.TabIndex = 1;
    this.progressBar1.UseWaitCursor = true;
    this.AutoScaleDimensions = new SizeF(96f, 96f);
    this.AutoScaleMode = AutoScaleMode.Dpi;
    this.BackColor = Color.AliceBlue;
    this.ClientSize = new Size(379, 120);
    this.Controls.Add(this.progressBar1);
    this.Controls.Add(this.label1);
    this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
    this.Name = "Dialog";
    this.StartPosition = FormStartPosition.CenterParent;
    this.Text = "提示";
    this.ResumeLayout(false);
    this.PerformLayout();
  }

  private delegate void ProgressUpdateDelegate(int value);
}
