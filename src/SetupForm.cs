using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

internal class SetupForm : Form
{
    readonly Color purple = Color.FromArgb(82, 86, 216);
    Panel body;
    Label status;
    Label steps;
    Button advanced;
    int step;
    bool busy;

    public SetupForm()
    {
        Text = "Messenger Plus 安裝精靈";
        ClientSize = new Size(660, 660);
        MinimumSize = new Size(676, 699);
        Font = new Font("Microsoft JhengHei UI", 11F);
        BackColor = Color.FromArgb(249, 249, 253);
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;
        Label title = new Label { Text = "Messenger Plus", Font = new Font(Font.FontFamily, 24F, FontStyle.Bold), AutoSize = true, Location = new Point(28, 22) };
        Controls.Add(title);
        steps = new Label { Location = new Point(30, 76), Size = new Size(600, 32), ForeColor = purple };
        Controls.Add(steps);
        body = new Panel { Location = new Point(28, 122), Size = new Size(604, 430), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, AutoScroll = true };
        Controls.Add(body);
        status = new Label { Location = new Point(28, 565), Size = new Size(604, 48), ForeColor = Color.FromArgb(70, 76, 100) };
        Controls.Add(status);
        advanced = new Button { Text = "進階設定", Location = new Point(28, 617), Size = new Size(110, 30), FlatStyle = FlatStyle.Flat };
        advanced.Click += (s, e) => { if (!busy) { step = 3; Render(); } };
        Controls.Add(advanced);
        FormClosing += (s, e) => { if (busy) e.Cancel = true; };
        Render();
    }

    Label TextBlock(string text, int y, int height, int size = 11)
    {
        Label l = new Label { Text = text, Location = new Point(0, y), Size = new Size(590, height), Font = new Font(Font.FontFamily, size) };
        body.Controls.Add(l);
        return l;
    }

    Button Action(string name, string text, int y, Func<Task> fn, bool primary = false)
    {
        Button b = new Button { Name = name, Text = text, Location = new Point(0, y), Size = new Size(590, primary ? 52 : 38), FlatStyle = FlatStyle.Flat, BackColor = primary ? purple : Color.White, ForeColor = primary ? Color.White : Color.FromArgb(45, 50, 75) };
        b.Click += async (s, e) =>
        {
            if (busy) return;
            busy = true;
            body.Enabled = false;
            advanced.Enabled = false;
            try { await fn(); }
            catch (Exception ex) { status.Text = ex.Message; }
            finally { busy = false; body.Enabled = true; advanced.Enabled = true; }
        };
        body.Controls.Add(b);
        return b;
    }

    Task Done() { return Task.CompletedTask; }

    void CopyPath()
    {
        Clipboard.SetText(Installer.Target);
    }

    void Render()
    {
        body.Controls.Clear();
        status.Text = "";
        steps.Text = step == 3 ? "進階設定" : "1  安裝   →   2  加入 Chrome   →   3  開始使用";

        if (step == 0)
        {
            TextBlock("只要一個檔案，就能開始使用。", 10, 46, 20);
            TextBlock("插件已包含在安裝程式內。\n不用另外下載 ZIP，也不用自己解壓縮。", 75, 75, 13);
            TextBlock("按下開始安裝後，我們會幫你準備好檔案，\n接著帶你完成 Chrome 的第一次設定。", 173, 68);
            Action("install", "開始安裝", 280, async () =>
            {
                status.Text = "正在準備插件，請稍候…";
                Dictionary<string, object> manifest = Installer.Parse(System.Text.Encoding.UTF8.GetString(Installer.Resource("manifest.json")));
                Version installed;
                if (!(Version.TryParse(Installer.Installed(), out installed) && installed > Installer.VersionOf(Installer.Str(manifest, "version"))))
                {
                    await Task.Run(() => Installer.Apply(Installer.Resource("extension.zip"), null));
                }
                Installer.InstallHelper();
                step = 1;
                Render();
                try { CopyPath(); status.Text = "安裝完成！資料夾路徑已複製，稍後直接貼上即可。"; }
                catch { status.Text = "安裝完成。請按「複製資料夾路徑」後繼續。"; }
            }, true);
            TextBlock("不需要系統管理員權限。首次 Chrome 設定約 1 分鐘。", 353, 50);
            return;
        }

        if (step == 1)
        {
            TextBlock("接下來，讓 Chrome 加入插件。", 0, 45, 19);
            TextBlock("① 開啟 Chrome 設定頁，打開右上角「開發人員模式」。\n② 點「載入未封裝項目」，在選擇資料夾視窗按 Ctrl+V\n    貼上路徑，再選擇該資料夾。", 52, 80);

            Panel sample = new Panel { Location = new Point(0, 139), Size = new Size(590, 84), BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            sample.Controls.Add(new Label { Text = "Chrome 擴充功能（位置示意）", AutoSize = true, Location = new Point(10, 10) });
            sample.Controls.Add(new Label { Text = "開發人員模式  ● 開啟", AutoSize = true, ForeColor = purple, Location = new Point(360, 10) });
            sample.Controls.Add(new Label { Text = "［載入未封裝項目］ ← 點這裡", AutoSize = true, ForeColor = purple, Location = new Point(10, 48) });
            body.Controls.Add(sample);

            Action("chrome", "開啟 Chrome 設定", 235, () =>
            {
                string chrome = FindChrome();
                if (chrome == null)
                {
                    status.Text = "找不到 Chrome。請在 Chrome 網址列輸入 chrome://extensions/";
                    return Done();
                }
                CopyPath();
                Process.Start(chrome, "chrome://extensions/");
                status.Text = "路徑已複製。在選擇資料夾視窗按 Ctrl+V 貼上。";
                return Done();
            }, true);
            Action("copy", "重新複製資料夾路徑", 295, () => { CopyPath(); status.Text = "已複製：" + Installer.Target; return Done(); });
            CheckBox confirmed = new CheckBox { Name = "confirmed", Text = "我已在 Chrome 看見 Messenger Plus，並確認已啟用", Location = new Point(0, 345), Size = new Size(590, 30) };
            body.Controls.Add(confirmed);
            Button next = Action("next", "下一步", 383, () => { step = 2; Render(); return Done(); });
            next.Enabled = false;
            confirmed.CheckedChanged += (s, e) => next.Enabled = confirmed.Checked;
            return;
        }

        if (step == 2)
        {
            TextBlock("準備好了，開始整理你的聯絡人。", 0, 52, 19);
            TextBlock("開啟 Facebook 後，點淡黃色資料夾按鈕，\n就能收藏聯絡人、建立標籤。\n\n已經開啟的 Facebook 頁面，請重新整理一次。", 70, 113, 12);
            CheckBox automatic = new CheckBox { Name = "automatic", Text = "自動保持最新版本（建議啟用）", Checked = Installer.Automatic(), Location = new Point(0, 209), Size = new Size(590, 30) };
            body.Controls.Add(automatic);
            TextBlock("啟用後於登入 Windows 及每 6 小時下載更新。\n更新完成會提示你重新整理 Facebook。", 249, 62);
            Action("finish", "完成並開啟 Facebook", 333, () =>
            {
                Installer.SetAutomatic(automatic.Checked);
                string chrome = FindChrome();
                if (chrome != null)
                {
                    Process.Start(chrome, "https://www.facebook.com/");
                }
                else
                {
                    Process.Start("https://www.facebook.com/");
                }
                status.Text = "設定完成！之後不需要另外下載插件 ZIP。";
                return Done();
            }, true);
            return;
        }

        if (step == 3)
        {
            TextBlock("目前插件版本：" + Installer.Installed(), 0, 35, 15);
            Action("update", "檢查並安裝最新更新", 50, async () =>
            {
                if (!Directory.Exists(Installer.Target)) throw new Exception("請先返回安裝精靈完成安裝。");
                string result = await Installer.Update(delegate(string value) { status.Text = value; });
                status.Text = result;
            });
            Action("rollback", "回復上一版", 101, () =>
            {
                Installer.Rollback();
                Render();
                status.Text = "已回復至 " + Installer.Installed() + "。自動更新已關閉，請重新載入 Chrome 插件。";
                return Done();
            });
            Action("folder", "開啟安裝資料夾", 152, () =>
            {
                if (Directory.Exists(Installer.Target)) Process.Start("explorer.exe", "\"" + Installer.Target + "\"");
                else status.Text = "尚未安裝。";
                return Done();
            });
            CheckBox automatic = new CheckBox { Text = "登入 Windows 時自動下載並更新", Checked = Installer.Automatic(), Location = new Point(0, 213), Size = new Size(590, 32) };
            automatic.CheckedChanged += (s, e) =>
            {
                try { Installer.SetAutomatic(automatic.Checked); status.Text = automatic.Checked ? "已啟用自動更新。" : "已關閉自動更新。"; }
                catch (Exception ex) { status.Text = ex.Message; }
            };
            body.Controls.Add(automatic);
        }
        TextBlock(Installer.Target, 262, 65);
        Action("back", "返回安裝精靈", 355, () => { step = 0; Render(); return Done(); });
    }

    static string FindChrome()
    {
        string[] roots = new string[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) };
        foreach (string root in roots)
        {
            string path = System.IO.Path.Combine(root, "Google", "Chrome", "Application", "chrome.exe");
            if (File.Exists(path)) return path;
        }
        return null;
    }
}
