using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// These need the update stand-in (stubs/update-server) serving updates.example.
public class UpdateTests {
    static readonly string UpdateLog = Path.Combine(Installer.Root, "update.log");

    public UpdateTests() {
        Env.Fresh();
        Installer.Apply(Installer.Resource("extension.zip"), null);
    }

    static string Update() {
        return Installer.Update(delegate(string s) {}).GetAwaiter().GetResult();
    }

    static bool Newer() {
        return Installer.VersionOf(Installer.Installed()) > Installer.VersionOf(Env.Bundled);
    }

    [Fact]
    public void UpdateInstallsTheNewerReleaseThenWaitsThenSaysItIsCurrent() {
        string result = Update();
        Assert.True(Newer());
        Assert.StartsWith("已更新至 " + Installer.Installed() + "。", result);
        Assert.StartsWith("近期已檢查更新，請於 ", Update());
        File.Delete(Path.Combine(Installer.Root, "next-check.txt"));
        Assert.Equal("目前版本 " + Installer.Installed() + "，不需要更新。", Update());
    }

    [Fact]
    public void VerifyDigestRefusesAnotherDigest() {
        byte[] bytes = { 1, 2, 3 };
        Installer.VerifyDigest(bytes, "sha256:" + Installer.Hash(bytes).ToUpperInvariant());
        Exception ex = Assert.ThrowsAny<Exception>(() => Installer.VerifyDigest(bytes, "sha256:" + Installer.Hash(new byte[] { 1, 2 })));
        Assert.Equal("SHA-256 驗證失敗，已保留原版。", ex.Message);
    }

    [Fact]
    public void RollbackRestoresTheBundledVersionAndTurnsOffAutomaticUpdates() {
        Update();
        Env.SetRunKey();
        Installer.Rollback();
        Assert.Equal(Env.Bundled, Installer.Installed());
        Assert.False(Installer.Automatic());
    }

    [Fact]
    public void RollbackWithoutAPreviousVersionSaysSo() {
        Assert.Equal("沒有上一版可回復。", Assert.ThrowsAny<Exception>(() => Installer.Rollback()).Message);
        Assert.Equal(Env.Bundled, Installer.Installed());
    }

    [Fact]
    public void BackgroundHelperInstallsTheUpdateAndLogsIt() {
        Env.UseProgram();
        Env.SetRunKey();
        using (Process helper = Process.Start(new ProcessStartInfo("mono", "\"" + Installer.AppPath + "\" --background") { UseShellExecute = false })) {
            try {
                Assert.True(Env.Until(() => Newer() && File.ReadAllText(UpdateLog).Contains("Installed " + Installer.Installed())));
            } finally {
                helper.Kill();
            }
        }
    }
}
