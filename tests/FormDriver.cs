using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives the real InstallerForm on the test's thread: its members are private, so they are
// reached by reflection, and its async handlers continue through the Windows Forms message loop.
static class FormDriver
{
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    public static InstallerForm Open()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var form = new InstallerForm();
        form.Show();
        return form;
    }

    public static T Get<T>(this InstallerForm form, string field) => (T)typeof(InstallerForm).GetField(field, Private)!.GetValue(form)!;

    public static void Set(this InstallerForm form, string field, object value) => typeof(InstallerForm).GetField(field, Private)!.SetValue(form, value);

    public static void Press(this InstallerForm form, string handler) =>
        typeof(InstallerForm).GetMethod(handler, Private)!.Invoke(form, new object?[] { null, EventArgs.Empty });

    public static string Terminal(this InstallerForm form) => form.Get<RichTextBox>("txtTerminal").Text;

    // Presses INSTALAR ASSETS and pumps messages until the handler gives BUSCAR CS back.
    public static void Install(this InstallerForm form)
    {
        form.Press("BtnInstall_Click");
        var browse = form.Get<Button>("btnBrowse");
        var until = DateTime.Now.AddSeconds(30);
        while (!browse.Enabled && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(browse.Enabled, "the install did not finish");
    }
}

// Serves a folder on 127.0.0.1 as the asset host would, 404 for what it doesn't hold, and keeps
// the paths asked for.
sealed class AssetHost : IDisposable
{
    readonly HttpListener listener = new();
    public readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    public readonly string Url;
    public readonly ConcurrentQueue<string> Requests = new();

    public AssetHost()
    {
        Url = $"http://127.0.0.1:{FreePort()}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Put(string path, string content)
    {
        string file = Path.Combine(Root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, content);
    }

    // Writes manifest.json with one entry a path; a url is that path on this host.
    public void Manifest(params string[] paths) =>
        Put("manifest.json", "{\"files\":[" + string.Join(",", paths.Select(p => $"{{\"path\":\"{p}\",\"url\":\"{Url}{p}\"}}")) + "]}");

    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = listener.GetContext(); } catch { return; }
            string path = ctx.Request.Url.AbsolutePath.TrimStart('/');
            Requests.Enqueue(path);
            string file = Path.Combine(Root, path);
            if (File.Exists(file))
            {
                byte[] body = File.ReadAllBytes(file);
                ctx.Response.OutputStream.Write(body, 0, body.Length);
            }
            else ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
    }

    public void Dispose()
    {
        listener.Close();
        Directory.Delete(Root, true);
    }
}
