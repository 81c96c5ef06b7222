using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// The wizard in a real window (under Xvfb), driven by its controls' names as a user clicks them.
public class FormTests {
    static readonly string Chrome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "Application", "chrome.exe");
    static readonly string ChromeLog = Path.Combine(Path.GetDirectoryName(Chrome), "chrome.log");
    static readonly string ExplorerLog = Path.Combine(Env.Stubs, "explorer.log");

    public FormTests() {
        Env.Fresh();
        Directory.CreateDirectory(Path.GetDirectoryName(Chrome));
        File.Copy(Path.Combine(Env.Stubs, "chrome.exe"), Chrome, true);
        File.Delete(ChromeLog);
        File.Delete(ExplorerLog);
        if (!Environment.GetEnvironmentVariable("PATH").StartsWith(Env.Stubs))
            Environment.SetEnvironmentVariable("PATH", Env.Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    static SetupForm Open() {
        SetupForm form = new SetupForm();
        form.Show();
        return form;
    }

    static T Find<T>(Form form, string name) where T : Control {
        return (T)form.Controls.Find(name, true).Single();
    }

    // Clicks and waits until the click, async or not, has finished.
    static void Click(Form form, string name) {
        Button button = Find<Button>(form, name);
        Control body = button.Parent;
        button.PerformClick();
        Assert.True(Env.Until(() => body.Enabled));
    }

    static string Status(Form form) {
        return String.Join("\n", form.Controls.OfType<Label>().Select(l => l.Text));
    }

    static string Logged(string log) {
        Assert.True(Env.Until(() => File.Exists(log), 10));
        return File.ReadAllText(log).Trim();
    }

    static void Advanced(Form form) {
        form.Controls.OfType<Button>().Single(b => b.Text == "進階設定").PerformClick();
    }

    [Fact]
    public void InstallUnpacksTheBundledExtensionAndOpensTheChromePage() {
        using (SetupForm form = Open()) {
            Click(form, "install");
            Assert.Equal(Env.Bundled, Installer.Installed());
            Assert.Contains("\"version\":\"" + Env.Bundled + "\"", File.ReadAllText(Path.Combine(Installer.Target, "managed-install.json")));
            Assert.True(File.Exists(Installer.AppPath));
            Assert.Equal(Installer.Target, Clipboard.GetText());
            Assert.NotNull(Find<Button>(form, "chrome"));
        }
    }

    [Fact]
    public void InstallKeepsANewerInstalledVersion() {
        Installer.Apply(Env.Package(m => m["version"] = "9.0.0"), null);
        using (SetupForm form = Open()) {
            Click(form, "install");
            Assert.Equal("9.0.0", Installer.Installed());
            Assert.NotNull(Find<Button>(form, "chrome"));
        }
    }

    [Fact]
    public void ChromePageOpensTheExtensionsPageAndWaitsForConfirmation() {
        using (SetupForm form = Open()) {
            Click(form, "install");
            Button next = Find<Button>(form, "next");
            Click(form, "chrome");
            Assert.Equal("chrome://extensions/", Logged(ChromeLog));
            Click(form, "copy");
            Assert.Contains("已複製：" + Installer.Target, Status(form));
            Assert.False(next.Enabled);
            Find<CheckBox>(form, "confirmed").Checked = true;
            Assert.True(next.Enabled);
            File.Delete(Chrome);
            Click(form, "chrome");
            Assert.Contains("找不到 Chrome。", Status(form));
        }
    }

    [Fact]
    public void FinishSetsOrRemovesTheRunKeyAndOpensFacebook() {
        using (SetupForm form = Open()) {
            Click(form, "install");
            Find<CheckBox>(form, "confirmed").Checked = true;
            Click(form, "next");
            Env.UseProgram();
            CheckBox automatic = Find<CheckBox>(form, "automatic");
            automatic.Checked = true;
            Click(form, "finish");
            Assert.True(Installer.Automatic());
            Assert.True(Env.EndHelper(10));
            Assert.Equal("https://www.facebook.com/", Logged(ChromeLog));
            automatic.Checked = false;
            Click(form, "finish");
            Assert.False(Installer.Automatic());
        }
    }

    [Fact]
    public void FolderButtonOpensTheInstallFolder() {
        using (SetupForm form = Open()) {
            Advanced(form);
            Click(form, "folder");
            Assert.Contains("尚未安裝。", Status(form));
            Installer.Apply(Installer.Resource("extension.zip"), null);
            Click(form, "folder");
            Assert.Equal(Installer.Target, Logged(ExplorerLog));
        }
    }

    [Fact]
    public void AdvancedCheckBoxTurnsAutomaticUpdatesOnAndOff() {
        using (SetupForm form = Open()) {
            Advanced(form);
            CheckBox automatic = Find<Button>(form, "update").Parent.Controls.OfType<CheckBox>().Single();
            automatic.Checked = true;
            Assert.Contains("請先安裝插件，再啟用自動更新。", Status(form));
            Assert.False(Installer.Automatic());
            automatic.Checked = false;
            Env.UseProgram();
            automatic.Checked = true;
            Assert.Contains("已啟用自動更新。", Status(form));
            Assert.True(Installer.Automatic());
            Assert.True(Env.EndHelper(10));
            automatic.Checked = false;
            Assert.Contains("已關閉自動更新。", Status(form));
            Assert.False(Installer.Automatic());
        }
    }
}
