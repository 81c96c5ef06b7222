using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests share Root, the Run key and the display, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Env {
    public static readonly string Program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(typeof(Installer).Assembly.Location));
    public static readonly string Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);
    public static readonly string Bundled = Installer.Str(Installer.Parse(Encoding.UTF8.GetString(Installer.Resource("manifest.json"))), "version");
    const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

    static string FindStubs(string dir) {
        return Directory.Exists(Path.Combine(dir, "stubs")) ? Path.Combine(dir, "stubs") : FindStubs(Path.GetDirectoryName(dir));
    }

    // No helper running, no Run key value and no Root.
    public static void Fresh() {
        EndHelper(0);
        Installer.SetAutomatic(false);
        if (Directory.Exists(Installer.Root)) Directory.Delete(Installer.Root, true);
    }

    public static void SetRunKey() {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            key.SetValue("MessengerPlusUpdater", "\"" + Installer.AppPath + "\" --background");
    }

    // The built program at AppPath, where the Run key starts it.
    public static void UseProgram() {
        Directory.CreateDirectory(Installer.Root);
        File.Copy(Program, Installer.AppPath, true);
    }

    // Ends, by its process id, the helper started from AppPath, waiting for it up to the seconds given; true if one ran.
    public static bool EndHelper(int seconds) {
        bool found = false;
        Until(() => {
            foreach (string dir in Directory.GetDirectories("/proc")) {
                int pid;
                string command = "";
                if (!Int32.TryParse(Path.GetFileName(dir), out pid)) continue;
                try { command = File.ReadAllText(Path.Combine(dir, "cmdline")); } catch {}
                if (!command.Contains(Installer.AppPath + "\0--background")) continue;
                try { using (Process p = Process.GetProcessById(pid)) { p.Kill(); p.WaitForExit(); } } catch {}
                found = true;
            }
            return found;
        }, seconds);
        return found;
    }

    // Pumps the window's messages until done() holds or the seconds have passed.
    public static bool Until(Func<bool> done, int seconds = 60) {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done()) {
            if (DateTime.UtcNow > end) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    // The bundled package, with its manifest changed, one entry dropped or an empty one added.
    public static byte[] Package(Action<Dictionary<string, object>> manifest = null, string drop = null, string extra = null) {
        MemoryStream result = new MemoryStream();
        using (ZipArchive bundled = new ZipArchive(new MemoryStream(Installer.Resource("extension.zip"))))
        using (ZipArchive zip = new ZipArchive(result, ZipArchiveMode.Create)) {
            foreach (ZipArchiveEntry entry in bundled.Entries) {
                if (entry.FullName == drop) continue;
                string text = new StreamReader(entry.Open()).ReadToEnd();
                if (entry.Name == "manifest.json" && manifest != null) {
                    Dictionary<string, object> m = Installer.Parse(text);
                    manifest(m);
                    text = Installer.Json.Serialize(m);
                }
                using (StreamWriter w = new StreamWriter(zip.CreateEntry(entry.FullName).Open())) w.Write(text);
            }
            if (extra != null) zip.CreateEntry(extra);
        }
        return result.ToArray();
    }
}
