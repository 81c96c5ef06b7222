using System;
using System.IO;
using Xunit;

public class InstallTests {
    public InstallTests() { Env.Fresh(); }

    static string Refused(byte[] package) {
        return Assert.ThrowsAny<Exception>(() => Installer.Apply(package, null)).Message;
    }

    [Fact]
    public void ApplyRefusesEntriesOutsideExtension() {
        Assert.Equal("ZIP 含有不合法路徑", Refused(Env.Package(extra: "other/evil.js")));
        Assert.Equal("ZIP 含有不合法路徑", Refused(Env.Package(extra: "extension/../evil.js")));
        Assert.False(Directory.Exists(Installer.Target));
    }

    [Fact]
    public void ApplyRefusesAnotherKeyOrAMissingFile() {
        Assert.Equal("插件身分或版本不符，已保留原版。", Refused(Env.Package(m => m["key"] = "another")));
        Assert.Equal("插件檔案不完整", Refused(Env.Package(drop: "extension/sync.js")));
        Assert.False(Directory.Exists(Installer.Target));
    }

    [Fact]
    public void ApplyKeepsANewerVersion() {
        Installer.Apply(Env.Package(m => m["version"] = "9.0.0"), null);
        Assert.Equal("本機已有較新版本，不會降版。", Refused(Installer.Resource("extension.zip")));
        Assert.Equal("9.0.0", Installer.Installed());
    }
}
