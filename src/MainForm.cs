/*
 * Shows the pictures of the MOD folder under Storage one at a time on an 8-second WinForms timer,
 * above a bottom bar whose buttons pass action names to the caller's AccountAction and
 * UpdateAction delegates. Each step taken while the timer is enabled first asks canPlay; a false
 * answer stops the timer and calls showAccount. The account line and update button read the
 * anonymous objects from AccountSummary and UpdateSummary through a JSON round trip.
 * SaveBeforeUpdate writes the shown picture's file name to wallpaper.json, which the constructor
 * reads back to resume there.
 */
using System.Text.Json;

namespace BD2ModDesktop;

/// <summary>
/// The wallpaper window: plays the user's local pictures from the MOD folder in Storage, one at a
/// time, and carries a bar with the account line, the account buttons and the update button.
/// </summary>
internal sealed class MainForm : Form
{
    static readonly string[] PictureTypes = [".png", ".jpg", ".jpeg", ".gif", ".bmp"];
    readonly Func<bool> canPlay;
    readonly Action showAccount;
    readonly string folder = Path.Combine(LicenseClient.Storage, "MOD");
    readonly string stateFile = Path.Combine(LicenseClient.Storage, "wallpaper.json");
    readonly PictureBox picture = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(26, 36, 53) };
    readonly Label hint = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, Visible = false };
    readonly Label accountLine = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(70, 84, 105) };
    readonly ClearButton save = new() { Text = "保存恢复码" };
    readonly ClearButton logout = new() { Text = "退出账号" };
    readonly ClearButton settings = new() { Text = "账号与授权" };
    readonly ClearButton updateButton = new() { Text = "检查更新", Primary = true };
    readonly System.Windows.Forms.Timer playback = new() { Interval = 8000 };
    string current = "";
    bool updateAvailable;

    /// <summary>
    /// The returned object must serialize with string properties name and status, since
    /// RefreshAccount reads both with GetProperty and throws if either is missing.
    /// </summary>
    internal Func<object> AccountSummary { get; set; } = () => new { name = "", status = "" };
    internal Func<object> UpdateSummary { get; set; } = () => new { available = false, message = "检查更新", busy = false };
    internal Action<string> UpdateAction { get; set; } = _ => { };
    internal Action<string> AccountAction { get; set; } = _ => { };

    internal MainForm(Func<bool> canPlay, Action showAccount)
    {
        SuspendLayout();
        this.canPlay = canPlay;
        this.showAccount = showAccount;
        Text = "尘境桌面";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(800, 500);
        BackColor = Color.FromArgb(245, 247, 251);
        ForeColor = Color.FromArgb(26, 36, 53);
        Font = new Font("Microsoft YaHei UI", 10F);

        var bar = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 64, ColumnCount = 5, Padding = new Padding(16, 10, 16, 0) };
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Columns 1 to 3 are 130 px and column 4 is 200 px; the first, percent-sized column takes
        // whatever width remains.
        for (var i = 0; i < 4; i++) bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, i == 3 ? 200 : 130));
        LicenseWindow.AddRow(bar, accountLine, 40);
        foreach (var b in new[] { save, logout, settings, updateButton })
        {
            b.Font = new Font(Font.FontFamily, 10, FontStyle.Bold);
            b.Cursor = Cursors.Hand;
            LicenseWindow.AddRow(bar, b, 40);
        }
        hint.Text = $"把图片（png、jpg、gif、bmp）放入 {folder}，即可在这里轮播。";
        picture.Controls.Add(hint);
        Controls.Add(picture);
        Controls.Add(bar);

        save.Click += (_, _) => AccountAction("save");
        logout.Click += (_, _) => AccountAction("logout");
        settings.Click += (_, _) => AccountAction("settings");
        // The button's meaning follows the last RefreshUpdateSummary: install when an update was
        // reported available, otherwise check.
        updateButton.Click += (_, _) => UpdateAction(updateAvailable ? "install" : "check");
        playback.Tick += (_, _) => Step();
        Activated += (_, _) => RefreshAccount();
        Shown += (_, _) => { RefreshAccount(); RefreshUpdateSummary(); };

        // Creating the folder up front means the path shown in the hint exists for the user to
        // drop files into.
        Directory.CreateDirectory(folder);
        // After the restart that follows an update, playback starts from the picture saved before it.
        if (File.Exists(stateFile))
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllBytes(stateFile));
                // Only a file name is stored, so {"picture":"a.png"} becomes folder\a.png; a
                // missing property or malformed file lands in the catch and clears current.
                current = Path.Combine(folder, document.RootElement.GetProperty("picture").GetString() ?? "");
            }
            catch { current = ""; }
        }
        var list = Pictures();
        // A saved picture that is gone falls back to the first sorted picture, or to "" when there
        // are none, which shows the hint.
        ShowPicture(list.Contains(current) ? current : list.FirstOrDefault() ?? "");
        playback.Start();
        ResumeLayout(true);
    }

    /// <summary>
    /// Only the folder's top level is listed; the sort gives Step a stable order between ticks.
    /// </summary>
    string[] Pictures() => Directory.Exists(folder)
        ? Directory.GetFiles(folder).Where(f => PictureTypes.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray()
        : [];

    /// <summary>
    /// One playback step: asks canPlay first, so the licence check stays in force, then moves on to
    /// the next picture.
    /// </summary>
    void Step()
    {
        if (!playback.Enabled) return;
        if (!canPlay())
        {
            SuspendPlayback();
            showAccount();
            return;
        }
        RefreshAccount();
        var list = Pictures();
        // A current picture missing from the list gives IndexOf -1, so playback restarts at index
        // 0; with three pictures and current at index 2, (2+1)%3 wraps to 0.
        ShowPicture(list.Length == 0 ? "" : list[(Array.IndexOf(list, current) + 1) % list.Length]);
    }

    void ShowPicture(string path)
    {
        // Avoids reloading the same file each tick, for example when the folder holds one picture.
        if (path.Length > 0 && path == current && picture.Image != null) return;
        var old = picture.Image;
        // Reading all bytes first leaves the file closed while it is shown; the MemoryStream stays
        // undisposed because the image keeps reading from it.
        try { picture.Image = path.Length == 0 ? null : Image.FromStream(new MemoryStream(File.ReadAllBytes(path))); }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException) { picture.Image = null; }
        // The old image is disposed only after the new one is assigned, so the PictureBox never
        // holds a disposed image.
        old?.Dispose();
        // A failed load clears current, so the next step starts again from the first picture.
        current = picture.Image == null ? "" : path;
        hint.Visible = picture.Image == null;
    }

    void RefreshAccount()
    {
        // Serializing and reparsing lets the delegate return any object shape that has the
        // expected property names.
        using var document = JsonDocument.Parse(JsonSerializer.Serialize(AccountSummary()));
        var root = document.RootElement;
        accountLine.Text = root.GetProperty("name").GetString() + " · " + root.GetProperty("status").GetString();
    }

    internal void RefreshUpdateSummary()
    {
        // Read the way LicenseWindow.SetUpdateState reads the same value.
        using var document = JsonDocument.Parse(JsonSerializer.Serialize(UpdateSummary()));
        var root = document.RootElement;
        updateAvailable = root.GetProperty("available").GetBoolean();
        updateButton.Text = root.GetProperty("message").GetString()!;
        updateButton.Enabled = !root.GetProperty("busy").GetBoolean();
    }

    internal void SuspendPlayback()
    {
        playback.Stop();
    }

    /// <summary>
    /// Suspends playback and saves which picture is on screen, for the MainForm that opens after
    /// the update's restart.
    /// </summary>
    internal Task SaveBeforeUpdate()
    {
        SuspendPlayback();
        // An empty name is written when no picture is shown, which after restart resolves to the
        // folder itself and falls back to the first picture.
        File.WriteAllBytes(stateFile, JsonSerializer.SerializeToUtf8Bytes(new { picture = Path.GetFileName(current) }));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The update did not start and this version stays in use, so playback resumes.
    /// </summary>
    internal void CancelPreparedUpdate()
    {
        playback.Start();
    }

    protected override void Dispose(bool disposing)
    {
        // ShowPicture disposes only images it replaces, so the one still on screen is released
        // here.
        if (disposing) { playback.Dispose(); picture.Image?.Dispose(); }
        base.Dispose(disposing);
    }
}
