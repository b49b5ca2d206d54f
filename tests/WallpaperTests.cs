/*
 * Checks MainForm's wallpaper playback over a MOD folder under LicenseClient.Storage holding two
 * PNGs that differ only in width, so the width of the single PictureBox's image tells which one is
 * shown. Step is private and invoked by reflection to advance playback without waiting. The two
 * constructor delegates are the play permission check and the callback run when play is refused.
 */
using System.Reflection;
using BD2ModDesktop;

namespace BD2ModDesktop.Tests;

public class WallpaperTests
{
    static readonly string Folder = Path.Combine(LicenseClient.Storage, "MOD");

    public WallpaperTests()
    {
        // Each test rebuilds the MOD folder and removes wallpaper.json, so no saved picture
        // carries over from an earlier test.
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        Directory.CreateDirectory(Folder);
        File.Delete(Path.Combine(LicenseClient.Storage, "wallpaper.json"));
        // Two pictures told apart by their width.
        foreach (var width in new[] { 10, 20 })
            using (var bitmap = new Bitmap(width, 10)) bitmap.Save(Path.Combine(Folder, $"{width}.png"));
    }

    static void Step(MainForm form) => typeof(MainForm).GetMethod("Step", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, null);

    static int Shown(MainForm form) => form.Controls.OfType<PictureBox>().Single().Image.Width;

    [Fact]
    public async Task PlaybackMovesOnStopsWhenSuspendedAndResumesFromTheSavedPicture()
    {
        using (var form = new MainForm(() => true, () => { }))
        {
            // The 10-wide picture comes first, and one step moves to the 20-wide one.
            Assert.Equal(10, Shown(form));
            Step(form);
            Assert.Equal(20, Shown(form));
            // While suspended a step leaves the picture unchanged; SaveBeforeUpdate then records
            // it, so the new form resumes at 20 instead of 10.
            form.SuspendPlayback();
            Step(form);
            Assert.Equal(20, Shown(form));
            await form.SaveBeforeUpdate();
        }
        using var later = new MainForm(() => true, () => { });
        Assert.Equal(20, Shown(later));
    }

    [Fact]
    public void PlaybackStopsAndShowsTheAccountWhenPlayIsRefused()
    {
        var allowed = false;
        var shown = 0;
        using var form = new MainForm(() => allowed, () => shown++);
        // A refused step calls the account callback once; after permission is granted, a step
        // shows the 10-wide picture.
        Step(form);
        Assert.Equal(1, shown);
        allowed = true;
        Step(form);
        Assert.Equal(10, Shown(form));
    }

    [Fact]
    public void UpdateButtonChecksAndThenInstalls()
    {
        var available = false;
        var actions = new List<string>();
        using var form = new MainForm(() => true, () => { })
        {
            // The button acts on available from the summary: the first click reports check, and
            // once RefreshUpdateSummary rereads the summary, the second reports install.
            UpdateSummary = () => new { available, message = available ? "发现新版本 1.0.1，点击安装" : "检查更新", busy = false },
            UpdateAction = actions.Add
        };
        form.Show();
        // The update button is taken as the last ClearButton in the form's only TableLayoutPanel.
        ClearButton Button() => form.Controls.OfType<TableLayoutPanel>().Single().Controls.OfType<ClearButton>().Last();
        Button().PerformClick();
        available = true;
        form.RefreshUpdateSummary();
        Button().PerformClick();
        Assert.Equal(["check", "install"], actions);
    }
}
