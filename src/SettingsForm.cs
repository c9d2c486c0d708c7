/*
 * Lets the user set the hospital server name and the database instance, and optionally a path for
 * clients, writing each value to HKLM under the shared-components root. On load and on each click
 * of button1, the name in textBox3 is checked against the servers Finder reports, and a match at a
 * non-local address blocks saving. A click that passes stops the Study Server service, writes the
 * settings and starts the service again. With checkBox1 checked, it then shows ProgressForm to
 * copy the server there; otherwise it clears those values and closes.
 */
using CMCCommon;
using Logger;
using Microsoft.Win32;
using Roundabout;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

public sealed class SettingsForm : Form
{
    private IContainer components;
    private RadioButton radioButton1;
    private RadioButton radioButton2;
    private TextBox textBox1;
    private Button button1;
    private Label label1;
    private Label label2;
    private TextBox textBox2;
    private Label label3;
    private Label label4;
    private CheckBox checkBox1;
    private TextBox textBox3;
    private Label label5;
    /// <summary>
    /// ProgressForm and CopyWorker read this as the copy target folder, so button1_Click must set
    /// it before creating ProgressForm, whose constructor starts the copy.
    /// </summary>
    public static string SelectedPath = string.Empty;

    public SettingsForm()
    {
        this.InitializeComponent();
        this.LoadTexts();
    }

    /// <summary>
    /// This runs before the form first appears, so the name scan, which takes up to about five
    /// seconds, delays its display. Setting textBox3.Text fires textBox3_TextChanged, which enables
    /// button1 before the check may disable it again.
    /// </summary>
    private void MainForm_Load(object sender, EventArgs e)
    {
        // An absent value reads as the empty-string default, and an absent key can read as null,
        // which Convert.ToString also turns into the empty string.
        this.textBox3.Text = Convert.ToString(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\" + CMCCommonDefs.GetSharedComponentsRegistryRoot() + "\\", "HospitalServerName", string.Empty));
        if (!this.IsNameUsedByOtherServer(this.textBox3.Text))
            return;
        // A TopMost form serves only as owner of the message box and is disposed once the box
        // closes.
        Form owner = new Form()
        {
            TopMost = true
        };
        MessageBox.Show(owner, "医院网络名中不能含有下划线等字符，请重新输入网络服务器标识名称", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        owner.Dispose();
        this.button1.Enabled = false;
    }

    /// <summary>
    /// Each help text is split by TextWrapper.Wrap at width 70 and rejoined with a newline after
    /// every line, so each label ends with a trailing newline.
    /// </summary>
    private void LoadTexts()
    {
        this.Text = "内网服务器设置程序";
        string[] helpLines = TextWrapper.Wrap(" 1、单机版的诊所需要设置为“数据库存放在医生自己的电脑上”。2、 客户端想要使用内网服务器，需要客户端同时在注册表中设置指定的网络名称。 3、这个名称会展示到客户端内网服务器选择的列表中。 4、注册表的路径为。", 70).ToArray();
        int index1 = 0;
        this.label2.Text = string.Empty;
        while (index1 <= helpLines.Length - 1)
        {
            this.label2.Text += helpLines[index1] + "\n";
            ++index1;
        }
        this.radioButton1.Text = "数据库存放在医生自己的电脑上";
        this.radioButton2.Text = "使用指定的网络服务器";
        this.label1.Text = "标识网络服务器的名称：";
        this.button1.Text = "确定";
        this.checkBox1.Text = "让客户端所有终端都使用此服务器作为内网服务器";
        List<string> noteLines = TextWrapper.Wrap("如果这里没有做修改，那么还需要在每一台客户端的电脑上分别单独配置这个参数", 70);
        int index2 = noteLines.Count - 1;
        this.label4.Text = string.Empty;
        for (int index3 = 0; index3 <= index2; ++index3)
        {
            this.label4.Text += noteLines[index3] + "\n";
        }
        this.label3.Text = "使用这台服务器的客户端电脑名称：";
        this.textBox2.Enabled = false;
        this.label5.Text = "医院网络服务器的名称：";
    }

    /// <summary>
    /// Choosing radioButton1 sets textBox1 to localhost and locks it. Leaving it unlocks the box
    /// but keeps localhost until the user edits it.
    /// </summary>
    private void radioButton1_CheckedChanged(object sender, EventArgs e)
    {
        if (this.radioButton1.Checked)
        {
            this.textBox1.Text = "localhost";
            this.textBox1.Enabled = false;
        }
        if (this.radioButton1.Checked)
            return;
        this.textBox1.Enabled = true;
    }

    /// <summary>
    /// This runs on the UI thread, so the name scan and both 20-second service waits leave the form
    /// unresponsive.
    /// </summary>
    private void button1_Click(object sender, EventArgs e)
    {
        // Only editing textBox3 re-enables button1, so any click that does not close the form
        // needs a changed name before another try.
        this.button1.Enabled = false;
        if (this.IsNameUsedByOtherServer(this.textBox3.Text))
        {
            Form owner = new Form()
            {
                TopMost = true
            };
            MessageBox.Show(owner, "医院网络名中不能含有下划线等字符，请重新输入网络服务器标识名称", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            owner.Dispose();
        }
        else
        {
            // This write comes before the service is touched and sits outside any try, so if it
            // throws, the handler ends with nothing else changed.
            Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\" + CMCCommonDefs.GetSharedComponentsRegistryRoot() + "\\", "HospitalServerName", this.textBox3.Text);
            ServiceController serviceController = new ServiceController("Study Server");
            Logger.LoggerClient.Log.LogInformation("StudyServerConfig", new string[1]
            {
                "checkDatabaseService.Status \u672C\u5730\u670D\u52A1"
            });
            if (serviceController.Status == ServiceControllerStatus.Running)
            {
                serviceController.Stop();
                try
                {
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 20));
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                }
                // If the service is still Running or StopPending after 20 seconds, every process
                // named Study Server is killed.
                if (serviceController.Status == ServiceControllerStatus.Running || serviceController.Status == ServiceControllerStatus.StopPending)
                {
                    Logger.LoggerClient.Log.LogWarning("StudyServerConfig", new string[1]
                    {
                        "Study Server stop timed out, killing process"
                    });
                    foreach (Process process in Process.GetProcessesByName("Study Server"))
                        process.Kill();
                }
            }
            Logger.LoggerClient.Log.LogInformation("StudyServerConfig", new string[1]
            {
                "StudyServerConfig_Main.cs button1_Click finished"
            });
            Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\" + CMCCommonDefs.GetSharedComponentsRegistryRoot() + "\\StudySQLService", "DBInstance", this.textBox1.Text);
            try
            {
                Logger.LoggerClient.Log.LogInformation("StudyServerConfig", new string[1]
                {
                    "StudyServerConfig_Main.cs \u542F\u52A8Study Server"
                });
                // A service left in another state, such as StartPending, is not started here.
                // A service not running after the wait brings the failure message; other exceptions
                // from Start are logged only, and setup goes on.
                if (serviceController.Status == ServiceControllerStatus.Stopped || serviceController.Status == ServiceControllerStatus.Paused)
                {
                    serviceController.Start();
                    try
                    {
                        serviceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 20));
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                    }
                    // A WaitForStatus timeout is swallowed here too, so only this status check
                    // reports a failed start.
                    if (serviceController.Status != ServiceControllerStatus.Running)
                    {
                        Logger.LoggerClient.Log.LogError("StudyServerConfig", new string[1] {
                            "失败"
                        });
                        MessageBox.Show("启动服务失败，服务不是以管理员身份运行，请您先手工启动服务再重启服务器。", "提示");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LoggerClient.Log.LogInformation("StudyServerConfig", new string[1]
                {
                    ex.ToString()
                });
            }
            serviceController.Close();
            if (this.checkBox1.Checked)
            {
                // The text of textBox2 goes to omgcc and the executable name to omgcc1; the else
                // branch writes empty strings to both.
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\" + CMCCommonDefs.GetSharedComponentsRegistryRoot() + "\\StudySQLService", "omgcc", this.textBox2.Text);
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\" + CMCCommonDefs.GetSharedComponentsRegistryRoot() + "\\StudySQLService", "omgcc1", "Study Server.EXE");
                SettingsForm.SelectedPath = this.textBox2.Text;
                using (ProgressForm progressForm = new ProgressForm())
                {
                    // Only OK, which follows a finished copy, exits the application. Any other
                    // result returns to this form with button1 disabled.
                    if (progressForm.ShowDialog() == DialogResult.OK)
                    {
                        Application.Exit();
                        return;
                    }
                }
            }
            else
            {
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\" + CMCCommonDefs.GetSharedComponentsRegistryRoot() + "\\StudySQLService", "omgcc", string.Empty);
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\" + CMCCommonDefs.GetSharedComponentsRegistryRoot() + "\\StudySQLService", "omgcc1", string.Empty);
                this.Close();
            }
        }
    }

    /// <summary>
    /// textBox2 is editable only while checkBox1 is checked.
    /// </summary>
    private void checkBox1_CheckedChanged(object sender, EventArgs e)
    {
        if (this.checkBox1.Checked)
            this.textBox2.Enabled = true;
        if (this.checkBox1.Checked)
            return;
        this.textBox2.Enabled = false;
    }

    /// <summary>
    /// Polls GetServerList 50 times, 100 ms apart, so a name with no conflict takes about five
    /// seconds. Names compare after lowercasing, so "Ward1" in textBox3 matches a listed "WARD1".
    /// The first match whose address IsLocalAddress rejects returns true at once; matches on this
    /// machine are ignored.
    /// </summary>
    private bool IsNameUsedByOtherServer(string name)
    {
        Finder finder = new Finder();
        Finder.LookupItem[] servers = null;
        int polls = 0;
        finder.Run = true;
        try
        {
            do
            {
                // An error in one poll, such as a null list, is dropped, and the next poll still
                // runs.
                try
                {
                    servers = finder.GetServerList();
                    for (int index = 0; index < servers.Length; ++index)
                    {
                        if (servers[index].Name.ToLowerInvariant().Equals(name.ToLowerInvariant()))
                        {
                            if (!this.IsLocalAddress(servers[index].IP.Address.ToString()))
                                return true;
                        }
                    }
                }
                catch (Exception)
                {
                }
                Thread.Sleep(100);
                ++polls;
            }
            while (polls < 50);
        }
        catch (Exception)
        {
        }
        finally
        {
            // This runs on every exit, including the early return, so Finder.Run is always
            // cleared.
            finder.Run = false;
        }
        return false;
    }

    private bool IsLocalAddress(string address)
    {
        try
        {
            IPAddress[] addresses = Dns.GetHostAddresses(address);
            IPAddress[] ownAddresses = Dns.GetHostAddresses(Dns.GetHostName());
            foreach (IPAddress candidate in addresses)
            {
                if (IPAddress.IsLoopback(candidate))
                    return true;
                foreach (IPAddress ownAddress in ownAddresses)
                {
                    if (candidate.Equals(ownAddress))
                        return true;
                }
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Any edit re-enables button1, even back to a rejected name; the next click checks the name
    /// again.
    /// </summary>
    private void textBox3_TextChanged(object sender, EventArgs e)
    {
        this.button1.Enabled = true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && this.components != null)
            this.components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// checkBox1, textBox2, label3 and label4 start hidden, and neither radio button starts
    /// checked, so textBox1 starts editable and empty.
    /// </summary>
    private void InitializeComponent()
    {
        this.radioButton1 = new RadioButton();
        this.radioButton2 = new RadioButton();
        this.textBox1 = new TextBox();
        this.button1 = new Button();
        this.label1 = new Label();
        this.label2 = new Label();
        this.textBox2 = new TextBox();
        this.label3 = new Label();
        this.label4 = new Label();
        this.checkBox1 = new CheckBox();
        this.textBox3 = new TextBox();
        this.label5 = new Label();
        this.SuspendLayout();

        //
        // radioButton1
        //
        this.radioButton1.AutoSize = true;
        this.radioButton1.Location = new Point(37, 71);
        this.radioButton1.Name = "radioButton1";
        this.radioButton1.Size = new Size(118, 17);
        this.radioButton1.TabIndex = 0;
        this.radioButton1.TabStop = true;
        this.radioButton1.Text = "radioButton1";
        this.radioButton1.UseVisualStyleBackColor = true;
        this.radioButton1.CheckedChanged += new EventHandler(this.radioButton1_CheckedChanged);
        //
        // radioButton2
        //
        this.radioButton2.AutoSize = true;
        this.radioButton2.Location = new Point(37, 94);
        this.radioButton2.Name = "radioButton2";
        this.radioButton2.Size = new Size(120, 17);
        this.radioButton2.TabIndex = 1;
        this.radioButton2.TabStop = true;
        this.radioButton2.Text = "radioButton2";
        this.radioButton2.UseVisualStyleBackColor = true;
        //
        // textBox1
        //
        this.textBox1.Location = new Point(56, 130);
        this.textBox1.Name = "textBox1";
        this.textBox1.Size = new Size(150, 20);
        this.textBox1.TabIndex = 2;
        //
        // button1
        //
        this.button1.Location = new Point(12, 214);
        this.button1.Name = "button1";
        this.button1.Size = new Size(340, 36);
        this.button1.TabIndex = 10;
        this.button1.Text = "确定";
        this.button1.UseVisualStyleBackColor = true;
        this.button1.Click += new EventHandler(this.button1_Click);
        //
        // label1
        //
        this.label1.AutoSize = true;
        this.label1.Location = new Point(53, 114);
        this.label1.Name = "label1";
        this.label1.Size = new Size(62, 13);
        this.label1.TabIndex = 11;
        this.label1.Text = "label1";
        //
        // label2
        //
        this.label2.AutoSize = true;
        this.label2.Location = new Point(13, 15);
        this.label2.Name = "label2";
        this.label2.Size = new Size(71, 13);
        this.label2.TabIndex = 12;
        this.label2.Text = "label2";
        //
        // textBox2
        //
        this.textBox2.Location = new Point(127, 302);
        this.textBox2.Name = "textBox2";
        this.textBox2.Size = new Size(200, 20);
        this.textBox2.TabIndex = 15;
        this.textBox2.Visible = false;
        //
        // label3
        //
        this.label3.AutoSize = true;
        this.label3.Location = new Point(34, 305);
        this.label3.Name = "label3";
        this.label3.Size = new Size(74, 13);
        this.label3.TabIndex = 16;
        this.label3.Text = "label3";
        this.label3.Visible = false;
        //
        // label4
        //
        this.label4.AutoSize = true;
        this.label4.Location = new Point(9, 335);
        this.label4.Name = "label4";
        this.label4.Size = new Size(46, 13);
        this.label4.TabIndex = 17;
        this.label4.Text = "label4";
        this.label4.Visible = false;
        //
        // checkBox1
        //
        this.checkBox1.AutoSize = true;
        this.checkBox1.Location = new Point(37, 279);
        this.checkBox1.Name = "checkBox1";
        this.checkBox1.Size = new Size(134, 17);
        this.checkBox1.TabIndex = 18;
        this.checkBox1.Text = "checkBox1";
        this.checkBox1.UseVisualStyleBackColor = true;
        this.checkBox1.Visible = false;
        this.checkBox1.CheckedChanged += new EventHandler(this.checkBox1_CheckedChanged);
        //
        // textBox3
        //
        this.textBox3.Location = new Point(56, 188);
        this.textBox3.Name = "textBox3";
        this.textBox3.Size = new Size(150, 20);
        this.textBox3.TabIndex = 19;
        this.textBox3.TextChanged += new EventHandler(this.textBox3_TextChanged);
        //
        // label5
        //
        this.label5.AutoSize = true;
        this.label5.Location = new Point(53, 172);
        this.label5.Name = "label5";
        this.label5.Size = new Size(128, 13);
        this.label5.TabIndex = 20;
        this.label5.Text = "label5";
        this.AutoScaleDimensions = new SizeF(96f, 96f);
        this.AutoScaleMode = AutoScaleMode.Dpi;
        this.BackColor = Color.AliceBlue;
        this.ClientSize = new Size(364, 260);
        this.Controls.Add(this.label5);
        this.Controls.Add(this.textBox3);
        this.Controls.Add(this.checkBox1);
        this.Controls.Add(this.label4);
        this.Controls.Add(this.label3);
        this.Controls.Add(this.textBox2);
        this.Controls.Add(this.label2);
        this.Controls.Add(this.label1);
        this.Controls.Add(this.button1);
        this.Controls.Add(this.textBox1);
        this.Controls.Add(this.radioButton2);
        this.Controls.Add(this.radioButton1);
        this.FormBorderStyle = FormBorderStyle.Fixed3D;
        this.Name = "MainForm";
        this.Text = "内网服务器设置程序";
        this.Load += new EventHandler(this.MainForm_Load);
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
