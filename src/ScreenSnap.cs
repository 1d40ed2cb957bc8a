/*
 * Captures the whole multi-monitor desktop, then copies the image to the clipboard, saves it as a
 * PNG, or both, according to an ini file. Main either captures once and exits when given a full
 * switch, or holds a named mutex and runs a hidden form that reacts to Ctrl+Alt+A and a tray menu.
 * Both paths call RunFullOnce, which reloads the settings on every capture. Native holds the
 * user32 imports and message constants used by Main and the form.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // 启用 DPI 感知，可消除"截图偏移/大小不对"（DPI 缩放导致）
        try { Native.SetProcessDPIAware(); } catch { }

        bool fullMode = false;
        for (int i = 0; i < args.Length; i++)
        {
            // Null arguments become empty strings, and lowercasing makes "/FULL" match too.
            string a = (args[i] ?? "").ToLowerInvariant();
            if (a == "/full" || a == "-full" || a == "--full") fullMode = true;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.OleRequired(); // 剪贴板需要 STA

        // Full mode returns before the mutex exists, so a one-shot capture works even while a tray
        // instance is running.
        if (fullMode) { RunFullOnce(); return; }

        bool createdNew;
        // When createdNew is false, another process already created this named mutex.
        var mutex = new Mutex(true, @"ScreenSnapTool_SingleInstance_9f1e2c", out createdNew);
        if (!createdNew)
        {
            MessageBox.Show("ScreenSnap 已经在运行了。\n请直接按热键截图，或在屏幕右下角托盘图标里操作。",
                "ScreenSnap", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        Application.Run(new ScreenSnapApp());
        // Keeps the mutex referenced until Run returns, so collection cannot release the
        // single-instance lock while the tray runs.
        GC.KeepAlive(mutex);
    }

    // 整屏 + 复制 + 保存，然后退出
    internal static void RunFullOnce()
    {
        AppConfig cfg = AppConfig.Load();
        // VirtualScreen spans all monitors, and its origin can be negative. For example, with a
        // 1920-wide monitor left of the primary, the rectangle is (-1920, 0, 3840, 1080), and the
        // copy reads from there and draws at bitmap origin 0,0.
        Rectangle vs = SystemInformation.VirtualScreen;
        var bmp = new System.Drawing.Bitmap(vs.Width, vs.Height,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
            g.CopyFromScreen(vs.Left, vs.Top, 0, 0, vs.Size,
                System.Drawing.CopyPixelOperation.SourceCopy);

        bool copied = false;
        if (cfg.CopyToClipboard)
        {
            // Passing true keeps the image on the clipboard after exit, which matters because full
            // mode quits right away.
            try { Clipboard.SetDataObject(bmp, true); copied = true; }
            catch { copied = false; }
        }

        string savedPath = "";
        if (cfg.AutoSave)
        {
            try
            {
                string dir = cfg.EffectiveSaveDir();
                System.IO.Directory.CreateDirectory(dir);
                string path = System.IO.Path.Combine(dir,
                    "截图_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".png");
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                savedPath = path;
            }
            catch { }
        }
        bmp.Dispose();

        try
        {
            // One line is appended to the temp-folder log on every capture, whatever the outcome.
            string log = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ScreenSnap.log");
            System.IO.File.AppendAllText(log,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  full " + vs.Width + "x" + vs.Height +
                " copy=" + copied + " saved=" + savedPath + "\r\n",
                System.Text.Encoding.UTF8);
        }
        catch { }
    }
}

// 设置：exe 旁的 ScreenSnap.ini，每行 Key=value；读不懂的行保持默认
class AppConfig
{
    public bool CopyToClipboard = true;
    public bool AutoSave = true;
    public string SaveDir = "";

    public static AppConfig Load()
    {
        var cfg = new AppConfig();
        string ini = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScreenSnap.ini");
        if (!System.IO.File.Exists(ini)) return cfg;
        foreach (string line in System.IO.File.ReadAllLines(ini))
        {
            // Splitting at the first '=' lets a value contain '='. Keys are case-sensitive, a
            // repeated key keeps its last value, and an unparsable boolean leaves the default.
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
            bool b;
            if (key == "SaveDir") cfg.SaveDir = value;
            else if (key == "CopyToClipboard" && bool.TryParse(value, out b)) cfg.CopyToClipboard = b;
            else if (key == "AutoSave" && bool.TryParse(value, out b)) cfg.AutoSave = b;
        }
        return cfg;
    }

    public string EffectiveSaveDir()
    {
        // An empty SaveDir falls back to a ScreenSnap folder under the user's Pictures.
        if (SaveDir.Length > 0) return SaveDir;
        return System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "ScreenSnap");
    }
}

// 托盘程序：窗口从不显示，只收热键消息；Close() 即退出
class ScreenSnapApp : Form
{
    internal const int HotkeyId = 1;
    readonly NotifyIcon tray = new NotifyIcon();

    /// <summary>
    /// Reading Handle here creates the window, so hotkey messages arrive even though the form is
    /// never shown. MOD_NOREPEAT stops a held key combination from firing repeated captures.
    /// </summary>
    public ScreenSnapApp()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("截图", null, delegate { Program.RunFullOnce(); });
        menu.Items.Add("退出", null, delegate { Close(); });
        tray.Icon = SystemIcons.Application;
        tray.Text = "ScreenSnap";
        tray.ContextMenuStrip = menu;
        tray.Visible = true;
        // Ctrl+Alt+A；注册失败时托盘菜单仍可用
        Native.RegisterHotKey(Handle, HotkeyId,
            Native.MOD_CONTROL | Native.MOD_ALT | Native.MOD_NOREPEAT, (int)Keys.A);
    }

    protected override void SetVisibleCore(bool value) { base.SetVisibleCore(false); }

    protected override void WndProc(ref Message m)
    {
        // The id check ignores hotkeys other than this one. The capture runs synchronously on the
        // UI thread.
        if (m.Msg == Native.WM_HOTKEY && (int)m.WParam == HotkeyId) Program.RunFullOnce();
        base.WndProc(ref m);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Unregistering while the handle still exists frees the key combination, and disposing the
        // tray removes the icon.
        Native.UnregisterHotKey(Handle, HotkeyId);
        tray.Dispose();
        base.OnFormClosed(e);
    }
}

static class Native
{
    public const int WM_HOTKEY = 0x0312;
    public const int MOD_ALT = 0x0001;
    public const int MOD_CONTROL = 0x0002;
    public const int MOD_SHIFT = 0x0004;
    public const int MOD_WIN = 0x0008;
    public const int MOD_NOREPEAT = 0x4000;

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why a registration failed.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, int fsModifiers, int vk);
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    public static extern bool SetProcessDPIAware();
}
