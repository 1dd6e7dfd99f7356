using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class InstallerFormTests : IDisposable
{
    readonly string game = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    readonly AssetHost host = new();
    readonly InstallerForm form;

    public InstallerFormTests()
    {
        // The variable is process-wide, which is why test parallelization is disabled.
        // InstallWithoutConnection sets it again after Open and expects the new value to be used.
        Environment.SetEnvironmentVariable("MANIFEST_URL", host.Url + "manifest.json");
        form = FormDriver.Open();
    }

    public void Dispose()
    {
        form.Close();
        host.Dispose();
        Directory.Delete(game, true);
    }

    // Answers the folder dialog from a timer, as a person would: "Personal" and OK, or Cancel.
    void Browse(bool accept)
    {
        // A Windows Forms timer ticks through the modal dialog's own message loop while Press
        // blocks. It retries every 200 ms until the dialog is open.
        var timer = new Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            // Any open form other than the installer is taken to be the dialog.
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
            if (dialog == null) return;
            timer.Stop();
            if (accept)
            {
                var tree = dialog.Controls.OfType<TreeView>().First();
                // Searches the whole tree. First throws if no node reads "Personal".
                tree.SelectedNode = Flatten(tree.Nodes).First(n => n.Text == "Personal");
                ((Button)dialog.AcceptButton).PerformClick();
            }
            else ((Button)dialog.CancelButton).PerformClick();
        };
        timer.Start();
        form.Press("BtnBrowse_Click");
        timer.Dispose();
    }

    static System.Collections.Generic.IEnumerable<TreeNode> Flatten(TreeNodeCollection nodes) =>
        nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(Flatten(n.Nodes)));

    [Fact]
    public void BrowseShowsTheChosenFolderAndEnablesInstall()
    {
        // Cancelling first must leave the path unset and install disabled.
        Browse(accept: false);
        Assert.Null(form.Get<string?>("csPath"));
        Assert.Equal("> _", form.Get<Label>("lblPath").Text);
        Assert.False(form.Get<Button>("btnInstall").Enabled);

        Browse(accept: true);
        string home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        Assert.Equal("> " + home, form.Get<Label>("lblPath").Text);
        Assert.True(form.Get<Button>("btnInstall").Enabled);
        Assert.Contains("Carpeta OK", form.Get<Label>("lblStatus").Text);
        Assert.Contains("[OK] Carpeta seleccionada: " + home, form.Terminal());
    }

    [Fact]
    public void InstallFetchesWhatIsMissingThenFindsAllInPlace()
    {
        host.Put("cstrike/maps/de_test.bsp", "map");
        host.Put("cstrike/sound/misc/hit.wav", "wav");
        host.Manifest("cstrike/maps/de_test.bsp", "cstrike/sound/misc/hit.wav");
        // Sets the folder directly, skipping the dialog.
        form.Set("csPath", game);

        form.Install();
        // A manifest path "cstrike/maps/de_test.bsp" lands at game/maps/de_test.bsp, with the
        // leading "cstrike/" dropped.
        Assert.Equal("map", File.ReadAllText(Path.Combine(game, "maps", "de_test.bsp")));
        Assert.Equal("wav", File.ReadAllText(Path.Combine(game, "sound", "misc", "hit.wav")));
        string log = form.Terminal();
        Assert.Contains("[*] Total: 2 archivos", log);
        Assert.Contains("[*] Ya instalados: 0", log);
        Assert.Contains("[*] Para descargar: 2", log);
        Assert.Contains("[==] RESULTADO: 2 OK  /  0 errores", log);
        var bar = form.Get<ProgressBar>("progressBar");
        Assert.Equal(bar.Maximum, bar.Value);
        Assert.False(form.Get<Button>("btnInstall").Enabled);

        // Cleared so only the second run's requests are compared. Fetching just the manifest shows
        // that nothing was downloaded again.
        while (host.Requests.TryDequeue(out _)) { }
        form.Install();
        Assert.Contains("[*] Ya instalados: 2", form.Terminal());
        Assert.Contains("[OK] Todo al dia", form.Terminal());
        Assert.Equal(new[] { "manifest.json" }, host.Requests);
    }

    [Fact]
    public void InstallSkipsEntriesOutsideTheFolder()
    {
        string outside = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        host.Put("top.txt", "top");
        // Only top.txt stays inside the folder, so Total counts 1. A path without "cstrike/" lands
        // as is, at game/top.txt.
        host.Manifest("top.txt", "../escape.txt", outside);
        form.Set("csPath", game);

        form.Install();
        Assert.Equal("top", File.ReadAllText(Path.Combine(game, "top.txt")));
        Assert.Contains("[X] Ruta fuera de la carpeta de CS: ../escape.txt", form.Terminal());
        Assert.Contains("[X] Ruta fuera de la carpeta de CS: " + outside, form.Terminal());
        Assert.Contains("[*] Total: 1 archivos", form.Terminal());
        // "../escape.txt" would resolve to a sibling of the game folder.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(game)!, "escape.txt")));
        Assert.False(File.Exists(outside));
    }

    [Fact]
    public void FailedDownloadsLeaveNoFileAndRetryFetchesOnlyWhatIsMissing()
    {
        host.Put("cstrike/a.txt", "a");
        // b.txt is absent from the host, so it gets a 404 and must count as an error without
        // leaving a file.
        host.Manifest("cstrike/a.txt", "cstrike/b.txt");
        form.Set("csPath", game);

        form.Install();
        Assert.False(File.Exists(Path.Combine(game, "b.txt")));
        Assert.Contains("[==] RESULTADO: 1 OK  /  1 errores", form.Terminal());
        Assert.Contains("[!!] Algunos archivos fallaron", form.Terminal());
        Assert.True(form.Get<Button>("btnInstall").Enabled);

        host.Put("cstrike/b.txt", "b");
        while (host.Requests.TryDequeue(out _)) { }
        form.Install();
        Assert.Equal("b", File.ReadAllText(Path.Combine(game, "b.txt")));
        Assert.Equal(new[] { "manifest.json", "cstrike/b.txt" }, host.Requests);
    }

    [Fact]
    public void InstallWithoutConnectionGivesBothButtonsBack()
    {
        // Nothing listens on a fresh free port, so fetching the manifest fails to connect.
        Environment.SetEnvironmentVariable("MANIFEST_URL", $"http://127.0.0.1:{AssetHost.FreePort()}/manifest.json");
        form.Set("csPath", game);

        form.Install();
        Assert.Contains("[ERR] No se pudo descargar el manifest", form.Terminal());
        Assert.Equal("> ERROR: sin conexion.", form.Get<Label>("lblStatus").Text);
        Assert.True(form.Get<Button>("btnInstall").Enabled);
        Assert.Empty(Directory.GetFileSystemEntries(game));
    }

    [Fact]
    public void InvalidManifestStopsBeforeAnyDownloadAndGivesBothButtonsBack()
    {
        host.Put("cstrike/a.txt", "a");
        form.Set("csPath", game);
        // Covers two cases: a body that is not JSON, and an entry that has no url.
        foreach (string manifest in new[] { "<html>mantenimiento</html>", "{\"files\":[{\"path\":\"cstrike/a.txt\"}]}" })
        {
            host.Put("manifest.json", manifest);
            form.Install();
            Assert.Contains("[ERR] Manifest invalido", form.Terminal());
            Assert.Equal("> ERROR: manifest invalido.", form.Get<Label>("lblStatus").Text);
            Assert.True(form.Get<Button>("btnInstall").Enabled);
        }
        Assert.Empty(Directory.GetFileSystemEntries(game));
        Assert.Equal(new[] { "manifest.json", "manifest.json" }, host.Requests);
    }

    [Fact]
    public void StartShowsTheBannerAndPlaysTheThemeUntilClose()
    {
        Assert.NotNull(form.Get<PictureBox>("picBanner").Image);
        // The theme plays from a temp file, and closing the form must delete it.
        string music = form.Get<string>("musicTempPath");
        Assert.True(File.Exists(music));

        form.Close();
        Assert.False(File.Exists(music));
    }
}
