/*
 * Builds a fixed-size window that downloads game asset files listed in a remote JSON manifest into
 * a folder the user picks. The constructor lays out the controls, loads an embedded banner image
 * and starts looping an embedded music track through WinMM, which is stopped and its temp file
 * deleted when the form closes. Browsing stores the folder in csPath and enables the install
 * button. Installing fetches the manifest, keeps only entries that resolve inside that folder and
 * don't exist yet, then downloads them one by one while Term and SetStatus report progress.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

public class InstallerForm : Form
{
    // ─── Colores ───────────────────────────────────────────────
    static readonly Color BgDark     = Color.FromArgb(8,   8,   8);
    static readonly Color BgPanel    = Color.FromArgb(0,   0,   0);
    static readonly Color GreenNeon  = Color.FromArgb(0,   255, 80);
    static readonly Color CyanNeon   = Color.FromArgb(0,   255, 220);
    static readonly Color PinkNeon   = Color.FromArgb(255, 0,   180);
    static readonly Color YellowNeon = Color.FromArgb(255, 220, 0);
    static readonly Color DimGreen   = Color.FromArgb(0,   140, 40);
    static readonly Color BorderCol  = Color.FromArgb(0,   200, 60);
    static readonly Font  FontMono   = new Font("Courier New", 8.5f, FontStyle.Regular);
    static readonly Font  FontTitle  = new Font("Courier New", 9f,   FontStyle.Bold);

    /// <summary>
    /// Default manifest location, used when the MANIFEST_URL environment variable is not set.
    /// </summary>
    const string ManifestUrl = "https://assets.asset-host.example/manifest.json";

    /// <summary>
    /// Null until a folder is chosen; the install button stays disabled until then, so the install
    /// handler can assume a value.
    /// </summary>
    string? csPath;
    /// <summary>
    /// Temp file the music plays from; StopMusic deletes it on close.
    /// </summary>
    string? musicTempPath;

    // ─── WinMM interop ─────────────────────────────────────────
    [DllImport("winmm.dll", CharSet = CharSet.Auto)]
    private static extern int mciSendString(string cmd, IntPtr ret, int retLen, IntPtr hwnd);

    // ─── UI controls ───────────────────────────────────────────
    PictureBox      picBanner  = null!;
    Button          btnBrowse  = null!;
    Button          btnInstall = null!;
    Label           lblPath    = null!;
    ProgressBar     progressBar= null!;
    RichTextBox     txtTerminal= null!;
    Label           lblStatus  = null!;

    /// <summary>
    /// One client is reused for the manifest request and every file download.
    /// </summary>
    readonly HttpClient http = new();

    public InstallerForm()
    {
        // Double buffering with user paint avoids flicker when the neon border and the controls
        // repaint.
        SetStyle(ControlStyles.DoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        BuildUI();
        LoadBanner();
        StartMusic();
    }

    void BuildUI()
    {
        Text            = "Tortelor CS 1.6 :: Asset Installer v1.0";
        ClientSize      = new Size(640, 580);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox     = false;
        BackColor       = BgDark;
        ForeColor       = GreenNeon;
        Font            = FontMono;
        StartPosition   = FormStartPosition.CenterScreen;
        FormClosed     += (_, _) => StopMusic();

        // Banner
        picBanner = new PictureBox
        {
            Location = new Point(0, 0),
            Size     = new Size(640, 220),
            SizeMode = PictureBoxSizeMode.StretchImage,
            BackColor= Color.Black
        };
        Controls.Add(picBanner);

        // Borde neón banner
        picBanner.Paint += (s, e) =>
        {
            using var pen = new Pen(GreenNeon, 2);
            e.Graphics.DrawRectangle(pen, 1, 1, picBanner.Width - 3, picBanner.Height - 3);
        };

        // Running vertical offset for stacking controls below the 220-pixel banner: 228, 252, 284,
        // 308, 330, 344, 506, then 522 for the install button, which ends at 550 inside the
        // 580-pixel client area.
        int y = 228;

        // Label instrucción
        var lblInst = new Label
        {
            Text      = "[ SELECCIONÁ TU CARPETA DE COUNTER-STRIKE 1.6 ]",
            Location  = new Point(8, y), Size = new Size(624, 18),
            ForeColor = CyanNeon, BackColor = BgDark,
            Font      = FontTitle, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter
        };
        Controls.Add(lblInst); y += 24;

        // Ruta + botón Browse
        lblPath = new Label
        {
            Text      = "> _",
            Location  = new Point(8, y), Size = new Size(500, 22),
            ForeColor = GreenNeon, BackColor = BgPanel,
            Font      = FontMono, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft,
            BorderStyle = BorderStyle.FixedSingle
        };
        Controls.Add(lblPath);

        // One pixel higher than the path label because the button is 24 pixels tall against the
        // label's 22.
        btnBrowse = MakeNeonButton("[ BUSCAR CS ]", 516, y - 1, 116, 24, CyanNeon);
        btnBrowse.Click += BtnBrowse_Click;
        Controls.Add(btnBrowse); y += 32;

        // Status
        lblStatus = new Label
        {
            Text      = "> Esperando carpeta de CS 1.6...",
            Location  = new Point(8, y), Size = new Size(624, 18),
            ForeColor = DimGreen, BackColor = BgDark,
            Font      = FontMono, AutoSize = false
        };
        Controls.Add(lblStatus); y += 24;

        // Progress bar
        progressBar = new ProgressBar
        {
            Location  = new Point(8, y), Size = new Size(624, 16),
            Style     = ProgressBarStyle.Continuous,
            ForeColor = GreenNeon, BackColor = BgPanel
        };
        Controls.Add(progressBar); y += 22;

        // Terminal label
        var lblTerm = new Label
        {
            Text      = "╔══ TERMINAL ═══════════════════════════════════════════════════════╗",
            Location  = new Point(8, y), Size = new Size(624, 14),
            ForeColor = BorderCol, BackColor = BgDark,
            Font      = new Font("Courier New", 7.5f), AutoSize = false
        };
        Controls.Add(lblTerm); y += 14;

        // RichTextBox terminal
        txtTerminal = new RichTextBox
        {
            Location    = new Point(8, y), Size = new Size(624, 162),
            BackColor   = BgPanel, ForeColor = GreenNeon,
            BorderStyle = BorderStyle.None, ReadOnly = true,
            Font        = FontMono, ScrollBars = RichTextBoxScrollBars.Vertical
        };
        Controls.Add(txtTerminal); y += 162;

        // Bottom border
        var lblBotBorder = new Label
        {
            Text      = "╚══════════════════════════════════════════════════════════════════╝",
            Location  = new Point(8, y), Size = new Size(624, 14),
            ForeColor = BorderCol, BackColor = BgDark,
            Font      = new Font("Courier New", 7.5f), AutoSize = false
        };
        Controls.Add(lblBotBorder); y += 16;

        // Botón INSTALAR
        btnInstall = MakeNeonButton("[ >> INSTALAR ASSETS << ]", 8, y, 624, 28, GreenNeon);
        btnInstall.Font    = new Font("Courier New", 10f, FontStyle.Bold);
        // Enabled only after a folder is chosen in the browse handler.
        btnInstall.Enabled = false;
        btnInstall.Click  += BtnInstall_Click;
        Controls.Add(btnInstall);
    }

    /// <summary>
    /// Creates a flat black button whose text, border and hover shades all come from one neon
    /// color.
    /// </summary>
    static Button MakeNeonButton(string text, int x, int y, int w, int h, Color neon)
    {
        var btn = new Button
        {
            Text      = text,
            Location  = new Point(x, y), Size = new Size(w, h),
            BackColor = Color.Black, ForeColor = neon,
            FlatStyle = FlatStyle.Flat,
            Font      = FontTitle,
            Cursor    = Cursors.Hand
        };
        btn.FlatAppearance.BorderColor       = neon;
        btn.FlatAppearance.BorderSize        = 1;
        // Hover and pressed backgrounds are the neon color scaled down; GreenNeon (0,255,80) gives
        // (0,42,13) on hover and (0,63,20) when pressed.
        btn.FlatAppearance.MouseOverBackColor= Color.FromArgb(neon.R / 6, neon.G / 6, neon.B / 6);
        btn.FlatAppearance.MouseDownBackColor= Color.FromArgb(neon.R / 4, neon.G / 4, neon.B / 4);
        return btn;
    }

    void LoadBanner()
    {
        try
        {
            // If the resource is missing, the banner stays black, and any load error is swallowed.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MisaRel.banner.png");
            if (stream != null)
                picBanner.Image = Image.FromStream(new MemoryStream(ReadAll(stream)));
        }
        catch { }
    }

    void StartMusic()
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MisaRel.theme.mp3");
            if (stream == null) return;

            // MCI plays from a file path, so the embedded track is written to a uniquely named
            // temp file.
            musicTempPath = Path.Combine(Path.GetTempPath(), $"cbinstaller_{Guid.NewGuid()}.mp3");
            File.WriteAllBytes(musicTempPath, ReadAll(stream));

            // The alias cbbgm is what StopMusic uses to stop and close the same device; repeat
            // loops the track.
            mciSendString($"open \"{musicTempPath}\" alias cbbgm", IntPtr.Zero, 0, IntPtr.Zero);
            mciSendString("play cbbgm repeat",                      IntPtr.Zero, 0, IntPtr.Zero);
        }
        catch { }
    }

    void StopMusic()
    {
        try
        {
            mciSendString("stop cbbgm",  IntPtr.Zero, 0, IntPtr.Zero);
            mciSendString("close cbbgm", IntPtr.Zero, 0, IntPtr.Zero);
            // Deleted only after close, since the open MCI device holds the file.
            if (musicTempPath != null && File.Exists(musicTempPath))
                File.Delete(musicTempPath);
        }
        catch { }
    }

    /// <summary>
    /// Reads the remaining bytes of a stream into an array; used by both resource loaders.
    /// </summary>
    static byte[] ReadAll(Stream s)
    {
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    void BtnBrowse_Click(object? sender, EventArgs e)
    {
        using var dlg = new FolderBrowserDialog
        {
            Description            = "Seleccioná la carpeta 'cstrike' de Counter-Strike 1.6",
            ShowNewFolderButton    = false
        };
        // Cancelling keeps the previous folder and button state.
        if (dlg.ShowDialog() != DialogResult.OK) return;

        csPath           = dlg.SelectedPath;
        lblPath.Text     = "> " + csPath;
        // Any folder is accepted; its contents are not checked.
        btnInstall.Enabled = true;
        SetStatus("> Carpeta OK. Presioná INSTALAR ASSETS.", GreenNeon);
        Term("[OK] Carpeta seleccionada: " + csPath, GreenNeon);
    }

    /// <summary>
    /// Awaits resume on the UI thread, so controls are updated directly after each await.
    /// </summary>
    async void BtnInstall_Click(object? sender, EventArgs e)
    {
        // Both buttons stay disabled while running, so the folder can't change and a second
        // install can't start mid-download.
        btnInstall.Enabled = false;
        btnBrowse.Enabled  = false;
        progressBar.Value  = 0;

        Term("[*] Conectando al servidor de assets...", CyanNeon);
        SetStatus("> Descargando lista de archivos...", CyanNeon);

        // 1. Descargar manifest (siempre fresco)
        string json;
        try
        {
            // The random query value makes each request URL distinct, so cached copies are not
            // reused.
            json = await http.GetStringAsync($"{Environment.GetEnvironmentVariable("MANIFEST_URL") ?? ManifestUrl}?v={Random.Shared.Next()}");
        }
        catch (Exception ex)
        {
            Term("[ERR] No se pudo descargar el manifest: " + ex.Message, PinkNeon);
            SetStatus("> ERROR: sin conexion.", PinkNeon);
            btnInstall.Enabled = true;
            btnBrowse.Enabled  = true;
            return;
        }

        // 2. Parsear manifest
        var toDownload = new List<(string local, string url, string name)>();
        int already = 0;

        try
        {
            using var doc   = JsonDocument.Parse(json);
            // Expects a root object with a "files" array whose items hold "path" and "url"
            // strings; a missing property throws into the catch below.
            var       files = doc.RootElement.GetProperty("files").EnumerateArray();

            string baseDir = Path.GetFullPath(csPath!);
            // A trailing separator keeps the prefix test below from accepting a sibling folder,
            // e.g. base "C:\cs\cstrike\" does not prefix "C:\cs\cstrike2\x".
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar))
                baseDir += Path.DirectorySeparatorChar;

            foreach (var f in files)
            {
                string remote = f.GetProperty("path").GetString()!;
                string url    = f.GetProperty("url").GetString()!;

                // The user picks the cstrike folder itself, so a leading "cstrike/" (8 characters)
                // is dropped: "cstrike/maps/a.bsp" becomes "maps/a.bsp".
                string rel = remote.StartsWith("cstrike/") ? remote[8..] : remote;
                // GetFullPath resolves ".." segments, so an entry like "../x.dll" lands outside
                // baseDir and is rejected by the check below.
                string local = Path.GetFullPath(Path.Combine(baseDir, rel.Replace('/', Path.DirectorySeparatorChar)));
                if (!local.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                {
                    Term("  [X] Ruta fuera de la carpeta de CS: " + remote, PinkNeon);
                    continue;
                }
                string name  = Path.GetFileName(local);

                // Only existence is checked; a present file is counted and left as is, whatever
                // its contents.
                if (File.Exists(local)) { already++; continue; }
                toDownload.Add((local, url, name));
            }
        }
        catch (Exception ex)
        {
            // A manifest that can't be read this way stops the install before any download, with
            // both buttons given back.
            Term("[ERR] Manifest invalido: " + ex.Message, PinkNeon);
            SetStatus("> ERROR: manifest invalido.", PinkNeon);
            btnInstall.Enabled = true;
            btnBrowse.Enabled  = true;
            return;
        }

        // Entries rejected for leaving the folder are not counted in this total.
        Term($"[*] Total: {already + toDownload.Count} archivos", YellowNeon);
        Term($"[*] Ya instalados: {already}", DimGreen);
        Term($"[*] Para descargar: {toDownload.Count}", CyanNeon);
        Term("", GreenNeon);

        // With nothing to fetch, install stays disabled and only browsing is re-enabled.
        if (toDownload.Count == 0)
        {
            Term("[OK] Todo al dia. No hay nada que descargar!", GreenNeon);
            SetStatus("> Instalacion completa.", GreenNeon);
            Term("", GreenNeon);
            Term("[>>] Conectate al servidor: 203.0.113.10:27015", YellowNeon);
            btnBrowse.Enabled = true;
            return;
        }

        // 3. Descargar
        progressBar.Maximum = toDownload.Count;
        int ok = 0, fail = 0;

        for (int i = 0; i < toDownload.Count; i++)
        {
            var (local, url, name) = toDownload[i];
            // Percent after this file completes, e.g. with 3 files: 33, 66, then 100.
            int pct = (int)((i + 1.0) / toDownload.Count * 100);
            SetStatus($"> [{i + 1}/{toDownload.Count}] {pct}%  {name}", CyanNeon);

            try
            {
                // Creates any missing subfolders, such as maps or sound, before writing.
                Directory.CreateDirectory(Path.GetDirectoryName(local)!);
                // Each file is held fully in memory and then written; a failure is logged and
                // counted, and the loop continues with the next file.
                var bytes = await http.GetByteArrayAsync(url);
                await File.WriteAllBytesAsync(local, bytes);
                Term("  [+] " + name, GreenNeon);
                ok++;
            }
            catch (Exception ex)
            {
                Term("  [X] " + name + " -- " + ex.Message, PinkNeon);
                fail++;
            }

            progressBar.Value = i + 1;
        }

        // 4. Resultado
        Term("", GreenNeon);
        Term($"[==] RESULTADO: {ok} OK  /  {fail} errores", fail == 0 ? GreenNeon : YellowNeon);

        if (fail == 0)
        {
            Term("[>>] Instalacion completa!", GreenNeon);
            Term("[>>] Conectate: 203.0.113.10:27015", YellowNeon);
            SetStatus("> Listo! Abri el CS y conectate.", GreenNeon);
        }
        else
        {
            Term("[!!] Algunos archivos fallaron. Reintenta.", PinkNeon);
            SetStatus($"> {fail} errores. Reintenta.", PinkNeon);
            // After failures install is re-enabled for a retry; files that failed before being
            // written don't exist yet, so the next run lists them again.
            btnInstall.Enabled = true;
        }

        btnBrowse.Enabled = true;
    }

    /// <summary>
    /// Updates the status line directly; unlike Term it does not marshal to the UI thread.
    /// </summary>
    void SetStatus(string text, Color color)
    {
        lblStatus.Text      = text;
        lblStatus.ForeColor = color;
    }

    void Term(string msg, Color color)
    {
        // Calls from another thread are re-dispatched to the control's thread before touching it.
        if (txtTerminal.InvokeRequired)
        {
            txtTerminal.Invoke(() => Term(msg, color));
            return;
        }
        // Placing an empty selection at the end makes the color apply only to the text appended
        // next.
        txtTerminal.SelectionStart  = txtTerminal.TextLength;
        txtTerminal.SelectionLength = 0;
        txtTerminal.SelectionColor  = color;
        txtTerminal.AppendText(msg + "\n");
        txtTerminal.ScrollToCaret();
        // Processes pending messages so each line shows up while the handler is still running.
        Application.DoEvents();
    }

    /// <summary>
    /// WinForms and the folder dialog require a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var form = new InstallerForm();
        form.Load += async (_, _) =>
        {
            // Short delay before the welcome text, so it is written after the form has appeared.
            await Task.Delay(300);
            form.Term("╔══════════════════════════════════════════════╗", GreenNeon);
            form.Term("║   TORTELOR CS 1.6  ::  ASSET INSTALLER     ║", CyanNeon);
            form.Term("║   203.0.113.10:27015                         ║", YellowNeon);
            form.Term("╚══════════════════════════════════════════════╝", GreenNeon);
            form.Term("", GreenNeon);
            form.Term("[*] Iniciando instalador...", GreenNeon);
            form.Term("[*] Presiona BUSCAR CS para seleccionar tu carpeta.", DimGreen);
        };
        Application.Run(form);
    }
}
