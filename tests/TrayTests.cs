/*
 * Drives the tray program over a loopback TCP line protocol. Parent listens on a port the OS
 * picks, accepts the tray's single connection, writes JSON command lines and reads JSON event
 * lines back. TrayInProcess runs the Tray assembly's non-public Main on an STA thread with only
 * --port. It then uses reflection on the private static fields _tray and _uiInvoker to read the
 * NotifyIcon and run code on the tray's UI thread. xUnit shares one TrayInProcess across every
 * TrayTests case and disposes it by sending remove. TrayProcessTests instead start Tray.exe as its
 * own mono process to check its start-up arguments and the three ways it ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Plays the parent app over a TcpListener on loopback.
public sealed class Parent : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free port, and the constructor reads the chosen one back after
    /// Start.
    /// </summary>
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    TcpClient client;
    StreamWriter writer;
    public StreamReader Reader;

    public readonly int Port;

    public Parent() { listener.Start(); Port = ((IPEndPoint)listener.LocalEndpoint).Port; }

    public void Connect()
    {
        var accept = listener.AcceptTcpClientAsync();
        // Connect blocks for up to 20 seconds, so the tray must already have been given Port.
        Assert.True(accept.Wait(20000), "the tray did not connect");
        client = accept.Result;
        // With a 10 second receive timeout, a ReadLine waiting for an event that never comes fails
        // instead of hanging.
        client.ReceiveTimeout = 10000;
        // UTF8Encoding(false) writes no byte-order mark, so the first line the tray reads begins
        // with '{'. AutoFlush sends each line at once.
        writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
        Reader = new StreamReader(client.GetStream(), Encoding.UTF8);
    }

    public void Send(string line) { writer.WriteLine(line); }

    public void Dispose()
    {
        if (client != null) client.Close();
        listener.Stop();
    }
}

// Main runs once in this process, on its own STA thread, so its tray and menu objects can be used.
public sealed class TrayInProcess : IDisposable
{
    public readonly Parent Parent = new Parent();
    readonly Type program = Assembly.Load("Tray").GetType("OpenPublisherTray.Program");
    readonly Thread main;

    public TrayInProcess()
    {
        MethodInfo entry = program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        // Main's string[] is wrapped in an object[] because Invoke takes the argument list. No
        // --pid is passed here.
        main = new Thread(() => entry.Invoke(null, new object[] { new[] { "--port=" + Parent.Port } }));
        // Windows Forms needs a single-threaded apartment on the thread that owns the tray and its
        // menus.
        main.SetApartmentState(ApartmentState.STA);
        main.Start();
        // The constructor returns only after the tray has connected, so no test sends before the
        // socket is up.
        Parent.Connect();
    }

    public NotifyIcon Tray { get { return (NotifyIcon)Static("_tray"); } }

    object Static(string name) { return program.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }

    // Runs on the tray's UI thread, after what the tray has queued there already.
    public void OnUi(Action act) { ((Control)Static("_uiInvoker")).Invoke(act); }

    public void WaitForText(string text)
    {
        // Polls every 50 ms up to 200 times, about 10 seconds. The final Assert then reports the
        // expected and actual text on a timeout.
        for (int i = 0; i < 200 && Tray.Text != text; i++) Thread.Sleep(50);
        Assert.Equal(text, Tray.Text);
    }

    // Commands are handled in order, so once a later init's title shows, the line before it is done.
    public void SendAndWait(string line)
    {
        // A fresh mark means no title left over from an earlier test can satisfy the wait.
        string mark = Guid.NewGuid().ToString("N");
        Parent.Send(line);
        Parent.Send("{\"cmd\":\"init\",\"title\":\"" + mark + "\"}");
        WaitForText(mark);
    }

    public void Dispose()
    {
        // Sends remove before disposing Parent, so the line goes out while the socket is still
        // open. Join waits up to 10 seconds for Main to return.
        Parent.Send("{\"cmd\":\"remove\"}");
        main.Join(10000);
        Parent.Dispose();
    }
}

public class TrayTests : IClassFixture<TrayInProcess>
{
    readonly TrayInProcess host;

    public TrayTests(TrayInProcess host) { this.host = host; }

    [Fact]
    public void InitSetsTheTrayTextCutTo63CharactersAndAMalformedLineIsDropped()
    {
        // The title is 70 characters, and the tray text is expected to hold only the first 63.
        string title = new string('t', 60) + "0123456789";
        host.Parent.Send("{\"cmd\":\"init\",\"title\":\"" + title + "\"}");
        host.WaitForText(title.Substring(0, 63));
        // This truncated JSON line must be skipped without stopping the tray. The empty-title init
        // after it is expected to restore the default text.
        host.Parent.Send("{\"cmd\":\"init\",");
        host.Parent.Send("{\"cmd\":\"init\",\"title\":\"\"}");
        host.WaitForText("OpenPublisher");
    }

    [Fact]
    public void MenuIsBuiltAsSentAndItsLeavesSendTheirIds()
    {
        host.SendAndWait("{\"cmd\":\"menu\",\"items\":[{\"label\":\"Open\",\"id\":1},{\"type\":\"separator\"}," +
            "{\"label\":\"More\",\"id\":5,\"submenu\":[{\"label\":\"Sub\",\"id\":7,\"checked\":true}]}," +
            "{\"label\":\"Off\",\"id\":3,\"enabled\":false},{\"label\":\"Zero\",\"id\":0},{\"label\":\"None\"}]}");
        ContextMenuStrip menu = host.Tray.ContextMenuStrip;
        ToolStripItem[] items = menu.Items.Cast<ToolStripItem>().ToArray();
        Assert.IsType<ToolStripSeparator>(items[1]);
        Assert.Equal(new[] { "Open", "", "More", "Off", "Zero", "None" }, items.Select(i => i.Text));
        var more = (ToolStripMenuItem)items[2];
        var sub = (ToolStripMenuItem)more.DropDownItems[0];
        Assert.Equal("Sub", sub.Text);
        Assert.True(sub.Checked);
        Assert.False(((ToolStripMenuItem)items[0]).Checked);
        Assert.True(items[0].Enabled);
        Assert.False(items[3].Enabled);

        // Zero has id 0, None has no id and More has a submenu, so none of them should send
        // anything. That makes Sub's id 7 the first line read.
        host.OnUi(() => { items[4].PerformClick(); items[5].PerformClick(); more.PerformClick(); sub.PerformClick(); });
        Assert.Equal("{\"type\":\"menu_click\",\"id\":7}", host.Parent.Reader.ReadLine());
        host.OnUi(() => items[0].PerformClick());
        Assert.Equal("{\"type\":\"menu_click\",\"id\":1}", host.Parent.Reader.ReadLine());

        host.SendAndWait("{\"cmd\":\"menu\",\"items\":[{\"label\":\"Only\",\"id\":2}]}");
        // Sending a new menu is expected to dispose the old strip and replace it.
        Assert.True(menu.IsDisposed);
        Assert.Equal(new[] { "Only" }, host.Tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
    }

    [Fact]
    public void LeftClickOnTheIconSendsClick()
    {
        // OnMouseClick is non-public, so reflection raises the icon's click as a single left click
        // would.
        MethodInfo onMouseClick = typeof(NotifyIcon).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance);
        host.OnUi(() => onMouseClick.Invoke(host.Tray, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) }));
        Assert.Equal("{\"type\":\"click\"}", host.Parent.Reader.ReadLine());
    }

    [Fact]
    public void NotifyShowsABalloonWithTheTitleAndASpaceForAnEmptyMessage()
    {
        host.SendAndWait("{\"cmd\":\"notify\",\"title\":\"Saved\",\"message\":\"\"}");
        // Mono shows the balloon as a form of its own that holds the title and the text.
        Form balloon = null;
        // The form lookup runs on the UI thread, and LastOrDefault takes the newest balloon.
        host.OnUi(() => balloon = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == "BalloonWindow"));
        Assert.NotNull(balloon);
        Type type = balloon.GetType();
        Assert.Equal("Saved", type.GetProperty("Title").GetValue(balloon));
        // DeclaredOnly reads BalloonWindow's own Text property rather than the inherited
        // Form.Text. An empty message is expected to appear as a single space.
        Assert.Equal(" ", type.GetProperty("Text", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).GetValue(balloon));
    }
}

// Starts the built Tray.exe under Mono as a child process.
public class TrayProcessTests
{
    static Process StartTray(params string[] args)
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tray.exe");
        // Arguments are joined unquoted, so each one must be free of spaces.
        return Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args)) { UseShellExecute = false });
    }

    [Fact]
    public void StartsOnlyWithAPortAndConnectsToIt()
    {
        // Without --port the tray is expected to exit by itself within 20 seconds.
        using (Process alone = StartTray("--pid=1"))
            Assert.True(alone.WaitForExit(20000));
        using (var parent = new Parent())
        using (Process tray = StartTray("--port=" + parent.Port))
        {
            try { parent.Connect(); }
            finally { if (!tray.HasExited) tray.Kill(); }
        }
    }

    [Theory]
    [InlineData("remove")]
    [InlineData("socket closed")]
    [InlineData("parent ended")]
    public void Ends(string how)
    {
        using (var parent = new Parent())
        using (Process parentProcess = Process.Start("sleep", "60"))
        using (Process tray = StartTray("--port=" + parent.Port, "--pid=" + parentProcess.Id))
        {
            try
            {
                parent.Connect();
                if (how == "remove") parent.Send("{\"cmd\":\"remove\"}");
                else if (how == "socket closed") parent.Dispose();
                else parentProcess.Kill();
                Assert.True(tray.WaitForExit(10000));
            }
            finally
            {
                if (!tray.HasExited) tray.Kill();
                if (!parentProcess.HasExited) parentProcess.Kill();
            }
        }
    }
}
