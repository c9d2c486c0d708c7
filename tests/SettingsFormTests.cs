/*
 * Drives SettingsForm through its controls by name and checks the effects on the registry, on
 * service status and on standard error, where the Logger and ServiceController stubs write. The
 * constructor stores a name before each test, and Find and Width help the checks. Tests that watch
 * standard error swap Console.Error for a StringWriter and put it back in a finally block.
 * Registry values, the static service statuses and Console.Error are shared by the whole process,
 * which is why the assembly attribute runs the tests one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CMCCommon;
using Microsoft.Win32;
using Roundabout;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SettingsFormTests
{
    private const string HelpText = " 1、单机版的诊所需要设置为“数据库存放在医生自己的电脑上”。2、 客户端想要使用内网服务器，需要客户端同时在注册表中设置指定的网络名称。 3、这个名称会展示到客户端内网服务器选择的列表中。 4、注册表的路径为。";
    private static readonly string Root = "HKEY_LOCAL_MACHINE\\SOFTWARE\\" + CMCCommonDefs.GetSharedComponentsRegistryRoot();
    private static readonly string Service = Root + "\\StudySQLService";

    /// <summary>
    /// Every test starts with a stored name.
    /// </summary>
    public SettingsFormTests()
    {
        // xUnit builds a new instance for each test, so every test starts with Ward7 stored, the
        // value the first test expects to see in textBox3.
        Registry.SetValue(Root + "\\", "HospitalServerName", "Ward7");
    }

    private static T Find<T>(Form form, string name) where T : Control
    {
        // Passing false searches only the form's direct children, and Single throws unless exactly
        // one control matches, so a renamed or nested control fails the test.
        return (T)form.Controls.Find(name, false).Single();
    }

    private static int Width(string text)
    {
        // Uses the same rule as TextWrapper: "a中" has width 1 + 2 = 3.
        return text.Sum(c => c > '\u00FF' ? 2 : 1);
    }

    [Fact]
    public void StartShowsTheWrappedHelpAndTheStoredName()
    {
        using (SettingsForm form = new SettingsForm())
        {
            form.Show();
            Assert.Equal("内网服务器设置程序", form.Text);
            // Trimming the trailing newlines before splitting keeps an empty last element out of
            // the array, and joining the lines must give back HelpText, so wrapping neither drops
            // nor adds characters.
            string[] lines = Find<Label>(form, "label2").Text.TrimEnd('\n').Split('\n');
            Assert.Equal(HelpText, string.Concat(lines));
            // Each line must fit in 70, and adding the first character of the next line must
            // overflow it, so no line breaks early: a line of width 69 followed by a full-width
            // character gives 71.
            for (int i = 0; i < lines.Length; ++i)
            {
                Assert.True(Width(lines[i]) <= 70, lines[i]);
                if (i < lines.Length - 1)
                    Assert.True(Width(lines[i] + lines[i + 1][0]) > 70, lines[i]);
            }
            Assert.Equal("Ward7", Find<TextBox>(form, "textBox3").Text);
            Assert.True(Find<Button>(form, "button1").Enabled);
        }
    }

    [Fact]
    public void SmiExitsWithoutAWindow()
    {
        // Runs the program's entry point with -smi on its own thread, so Join can show within 5
        // seconds that it returns, and no form is left open afterwards.
        Thread main = new Thread(() => typeof(SettingsForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "-smi" } }));
        main.Start();
        Assert.True(main.Join(5000));
        Assert.Empty(Application.OpenForms.Cast<Form>());
    }

    [Fact]
    public void WrapperStartsANewLineForAFullWidthCharacterThatCrossesTheWidth()
    {
        // With width 4, 'a' (1) plus '中' (2) gives 3, and '文' would make 5, so it starts a new
        // line; '文' plus 'b' gives 3. Empty text gives no lines at all.
        Assert.Equal(new[] { "a中", "文b" }, TextWrapper.Wrap("a中文b", 4));
        Assert.Empty(TextWrapper.Wrap(string.Empty, 70));
    }

    [Fact]
    public void LocalDatabaseLocksTheInstanceToLocalhost()
    {
        using (SettingsForm form = new SettingsForm())
        {
            TextBox instance = Find<TextBox>(form, "textBox1");
            instance.Text = "db01";
            // Checking radioButton1 replaces the typed instance with localhost and locks the box,
            // and radioButton2 unlocks it again.
            Find<RadioButton>(form, "radioButton1").Checked = true;
            Assert.Equal("localhost", instance.Text);
            Assert.False(instance.Enabled);
            Find<RadioButton>(form, "radioButton2").Checked = true;
            Assert.True(instance.Enabled);
        }
    }

    [Fact]
    public void ConfirmSavesANameAnnouncedOnlyByThisMachineAndRestartsTheService()
    {
        // Both values start as "old", so the empty strings checked at the end show that confirm
        // cleared them.
        Registry.SetValue(Service, "omgcc", "old");
        Registry.SetValue(Service, "omgcc1", "old");
        StringWriter log = new StringWriter();
        TextWriter standardError = Console.Error;
        // The timer sends the 5 bytes of "Ward9" from its first tick and then every 50 ms, to the
        // loopback address on Finder.Port, so a Finder listening there hears the name from this
        // machine while the dialog is open.
        using (UdpClient announcer = new UdpClient())
        using (new System.Threading.Timer(_ => announcer.Send(Encoding.UTF8.GetBytes("Ward9"), 5, new IPEndPoint(IPAddress.Loopback, Finder.Port)), null, 0, 50))
        using (SettingsForm form = new SettingsForm())
        {
            form.Show();
            Find<RadioButton>(form, "radioButton1").Checked = true;
            Find<TextBox>(form, "textBox3").Text = "Ward9";
            Console.SetError(log);
            try
            {
                Find<Button>(form, "button1").PerformClick();
            }
            finally
            {
                Console.SetError(standardError);
            }
            Assert.True(form.IsDisposed);
        }
        Assert.Equal("Ward9", Registry.GetValue(Root + "\\", "HospitalServerName", null));
        Assert.Equal("localhost", Registry.GetValue(Service, "DBInstance", null));
        Assert.Equal(string.Empty, Registry.GetValue(Service, "omgcc", null));
        Assert.Equal(string.Empty, Registry.GetValue(Service, "omgcc1", null));
        // The stub writes every status change, so Stopped in the log followed by Running now shows
        // the service was stopped and started again.
        Assert.Contains("service Study Server: Stopped", log.ToString());
        Assert.Equal(ServiceControllerStatus.Running, new ServiceController("Study Server").Status);
    }

    [Fact]
    public void ConfirmKillsAServiceThatDoesNotStopInTimeAndSavesTheInstance()
    {
        Registry.SetValue(Service, "DBInstance", "old");
        StringWriter log = new StringWriter();
        TextWriter standardError = Console.Error;
        // This keeps the stub's service at StopPending after a stop. The finally block removes it
        // and starts the service again, because the stub keeps statuses for the whole process and
        // later tests would otherwise see StopPending.
        ServiceController.Unresponsive.Add("Study Server");
        try
        {
            using (SettingsForm form = new SettingsForm())
            {
                form.Show();
                Find<RadioButton>(form, "radioButton1").Checked = true;
                Console.SetError(log);
                Find<Button>(form, "button1").PerformClick();
                Assert.True(form.IsDisposed);
            }
        }
        finally
        {
            Console.SetError(standardError);
            ServiceController.Unresponsive.Remove("Study Server");
            new ServiceController("Study Server").Start();
        }
        Assert.Contains("Study Server stop timed out, killing process", log.ToString());
        Assert.Equal("localhost", Registry.GetValue(Service, "DBInstance", null));
    }

    [Fact]
    public void SharingCopiesTheServerIntoANewFolder()
    {
        // Under the test host the program folder is the host's, so the server executable that the
        // build puts beside the program is placed there for the length of the test.
        string database = Path.Combine(Application.StartupPath, "Database");
        // True only when this test creates the Database folder, so the finally block deletes only
        // what the test made.
        bool placed = !Directory.Exists(database);
        if (placed)
        {
            Directory.CreateDirectory(database);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database", "Study Server.EXE"), Path.Combine(database, "Study Server.EXE"));
        }
        // A new GUID-named folder, so the copy cannot land in a folder that already exists.
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        try
        {
            using (SettingsForm form = new SettingsForm())
            {
                form.Show();
                Find<CheckBox>(form, "checkBox1").Checked = true;
                Find<TextBox>(form, "textBox2").Text = folder;
                Find<Button>(form, "button1").PerformClick();
                Assert.True(form.IsDisposed);
            }
            // Once the dialog is gone, its progress checks stop too.
            Thread.Sleep(50);
            // Standard error is captured for 200 ms, and any write from the closed form in that
            // time would reach log and fail the empty check.
            StringWriter log = new StringWriter();
            TextWriter standardError = Console.Error;
            Console.SetError(log);
            Thread.Sleep(200);
            Console.SetError(standardError);
            Assert.Equal(string.Empty, log.ToString());
            // omgcc holds the chosen folder and omgcc1 the executable's file name, and the copied
            // file must match the source byte for byte.
            Assert.Equal(folder, Registry.GetValue(Service, "omgcc", null));
            Assert.Equal("Study Server.EXE", Registry.GetValue(Service, "omgcc1", null));
            Assert.Equal(File.ReadAllBytes(Path.Combine(database, "Study Server.EXE")), File.ReadAllBytes(Path.Combine(folder, "Study Server.EXE")));
        }
        finally
        {
            if (placed)
                Directory.Delete(database, true);
        }
    }
}
