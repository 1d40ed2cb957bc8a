/*
 * Exercises the capture program end to end by rewriting the ini beside the test binary, running a
 * capture, then checking the save folder, image size and last line of the temp log. Each capture
 * test points SaveDir at a fresh, never-created temp folder, so an absent folder proves nothing
 * was saved.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// 共用 exe 旁的 ScreenSnap.ini，所以在一个类里顺序执行
public class ScreenSnapTests
{
    static readonly string IniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScreenSnap.ini");

    static string IniWithNewSaveDir(string lines)
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // The given key lines come first and SaveDir is appended last.
        File.WriteAllText(IniPath, lines + "\nSaveDir=" + dir);
        return dir;
    }

    static string LastLogLine()
    {
        return File.ReadAllLines(Path.Combine(Path.GetTempPath(), "ScreenSnap.log")).Last();
    }

    [Fact]
    public void FullCapturesCopiesSavesAndLogs()
    {
        string dir = IniWithNewSaveDir("");
        Program.RunFullOnce();
        string png = Directory.GetFiles(dir).Single();
        using (var img = Image.FromFile(png)) Assert.Equal(SystemInformation.VirtualScreen.Size, img.Size);
        Assert.EndsWith("copy=True saved=" + png, LastLogLine());
    }

    [Fact]
    public void FullWithCopyAndSaveOffOnlyLogs()
    {
        string dir = IniWithNewSaveDir("CopyToClipboard=false\nAutoSave=False");
        Program.RunFullOnce();
        Assert.False(Directory.Exists(dir));
        // With nothing saved, the log line ends with an empty path after saved=.
        Assert.EndsWith("copy=False saved=", LastLogLine());
    }

    [Fact]
    public void IniBadLinesKeepDefaults()
    {
        // Lines without '=' and a non-boolean value must leave the defaults in place.
        File.WriteAllText(IniPath, "CopyToClipboard\nAutoSave=no\nSaveDir");
        AppConfig cfg = AppConfig.Load();
        Assert.True(cfg.CopyToClipboard && cfg.AutoSave);
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "ScreenSnap"),
            cfg.EffectiveSaveDir());
        // With the ini deleted, Load must also fall back to defaults.
        File.Delete(IniPath);
        Assert.True(AppConfig.Load().AutoSave);
    }

    class HotkeyApp : ScreenSnapApp
    {
        public void Hotkey(int id)
        {
            // Puts the id in wParam and calls the window procedure directly, so no key needs to be
            // registered.
            Message m = Message.Create(Handle, Native.WM_HOTKEY, (IntPtr)id, IntPtr.Zero);
            WndProc(ref m);
        }
    }

    [Fact]
    public void TrayHotkeyCapturesForItsOwnIdOnly()
    {
        string dir = IniWithNewSaveDir("CopyToClipboard=false");
        using (var app = new HotkeyApp())
        {
            // An id one off from HotkeyId must be ignored, leaving no folder.
            app.Hotkey(ScreenSnapApp.HotkeyId + 1);
            Assert.False(Directory.Exists(dir));
            app.Hotkey(ScreenSnapApp.HotkeyId);
            Assert.Single(Directory.GetFiles(dir));
        }
    }
}
