/*
 * Runs a Windows Forms app whose lifetime is owned by a custom ApplicationContext that only shows
 * the wallpaper window while an online license lease is valid. The account window is shown first.
 * Once the lease is valid, it opens the wallpaper and hides itself. A 500 ms timer then watches
 * the lease, renews it every 45 seconds and checks for updates once a day. When the lease lapses,
 * the wallpaper is closed in lock mode and the account window returns; closing either window in
 * any other way ends the thread. An update is prepared, the wallpaper saves its state, then an
 * external updater process is started and the app exits.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

ApplicationConfiguration.Initialize();
Application.Run(new BD2ModDesktop.CommercialContext());

namespace BD2ModDesktop
{
internal static class CommercialConfig
{
    // 生产开关：ServiceUrl 必须是独立 HTTPS 请求核验域，不放在同域后台路径下。
    internal const string ServiceUrl = "https://license-service.example/";
    internal const string SigningPublicKeySpki =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEE-PvwObvjHIk-w8oEimLKQ6vR3VSi9vJOfl0uXGeKOoYWs7kGmyAh_By8_DOXxNKJgD9CEv417vHMmgV58lPhA";

    internal static bool Ready => Uri.TryCreate(
        ServiceUrl, UriKind.Absolute, out var u) && u.Scheme == "https" && u.AbsolutePath == "/" &&
        !string.IsNullOrEmpty(SigningPublicKeySpki);
}

internal sealed class CommercialContext : ApplicationContext
{
    private readonly LicenseClient client = new();
    private readonly LicenseWindow account;
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 500 };
    private readonly UpdateManager updates = new();
    private MainForm? wallpaper;
    private bool closingForLock;
    private bool renewing;
    private bool exiting;
    private bool updateChecking;
    private bool updating;
    private long nextRenew;
    /// <summary>
    /// The first timed update check is due one day (86,400,000 ms) after start; the delayed Shown
    /// handler below gives an earlier one.
    /// </summary>
    private long nextUpdateCheck = Environment.TickCount64 + 86_400_000;

    internal CommercialContext()
    {
        account = new(client);
        UpdateManager.CleanOldWork();
        updates.Changed += () =>
        {
            // Changed can still fire during shutdown, and this guard keeps it from touching closed
            // forms.
            if (!exiting)
            {
                account.SetUpdateState(updates.Snapshot);
                wallpaper?.RefreshUpdateSummary();
            }
        };
        account.UpdateRequested += async install =>
        {
            if (install) await InstallUpdate();
            else await CheckForUpdates(true);
        };
        account.Shown += async (_, _) =>
        {
            await Task.Delay(1500);
            if (!exiting) await CheckForUpdates(true);
        };
        account.AccessGranted += OpenWallpaper;
        account.AccountChanged += () =>
        {
            if (wallpaper != null && !client.Lease.Valid) LockWallpaper("请登录或完成在线核验后继续使用。");
        };
        account.FormClosed += (_, _) => { if (!exiting) ExitThread(); };
        // This second Shown handler renews the lease at startup for a saved login and opens the
        // wallpaper on success; both Shown handlers run.
        account.Shown += async (_, _) =>
        {
            if (!client.LoggedIn || !CommercialConfig.Ready) return;
            try { await client.Renew(); OpenWallpaper(); }
            catch (LicenseFailure e) { account.Explain(e.Message); }
            catch { account.Explain("启动时需要联网核验，请检查网络后重试。"); }
        };
        timer.Tick += async (_, _) =>
        {
            if (!updateChecking && !updating && Environment.TickCount64 >= nextUpdateCheck)
            {
                // The next due time is moved forward before the check starts, so later 500 ms
                // ticks do not launch it again.
                nextUpdateCheck = Environment.TickCount64 + 86_400_000;
                _ = CheckForUpdates(true);
            }
            if (wallpaper == null) return;
            if (!client.Lease.Valid)
            {
                LockWallpaper(client.PaymentRequired
                    ? "三天体验已结束。喜欢的话可选择12元/月继续使用，无自动扣款。"
                    : "联网核验凭证已到期，恢复网络后点击继续。");
                return;
            }
            // The async tick can fire again while Renew is awaited, so renewing blocks overlapping
            // renewals.
            if (renewing || Environment.TickCount64 < nextRenew) return;
            renewing = true;
            try { await client.Renew(); }
            catch (LicenseFailure e) { if (!client.Lease.Valid) LockWallpaper(e.Message); }
            catch { }
            finally { renewing = false; nextRenew = Environment.TickCount64 + 45_000; }
        };
        timer.Start();
        account.Show();
    }

    private void OpenWallpaper()
    {
        // Opening is refused during a lock close so that its FormClosed handler can finish and
        // show the account window.
        if (!client.Lease.Valid || exiting || closingForLock) return;
        if (wallpaper == null)
        {
            wallpaper = new MainForm(() => client.Lease.Valid, ShowAccount)
            {
                AccountSummary = () => client.PublicAccount,
                UpdateSummary = () => updates.Snapshot,
                UpdateAction = action =>
                {
                    if (action == "install") _ = InstallUpdate();
                    else _ = CheckForUpdates(true);
                },
                AccountAction = action =>
                {
                    if (action == "save") account.SaveRecovery();
                    else if (action == "logout") account.LogoutAccount();
                    else if (action == "settings") ShowAccount();
                }
            };
            wallpaper.FormClosed += (_, _) =>
            {
                wallpaper = null;
                account.HaveWallpaper = false;
                // A lock close returns to the account window, while a close by the user ends the
                // app.
                if (closingForLock)
                {
                    closingForLock = false;
                    if (!exiting) account.Show();
                }
                else if (!exiting) ExitThread();
            };
            wallpaper.Show();
        }
        account.HaveWallpaper = true;
        account.Hide();
        // A freshly opened wallpaper counts as just renewed.
        nextRenew = Environment.TickCount64 + 45_000;
    }

    private void ShowAccount()
    {
        account.Explain(client.Lease.Summary + " · " + client.AccountName);
        account.TopMost = true;
        account.Show();
        account.BringToFront();
        account.Activate();
    }

    private async Task CheckForUpdates(bool notify)
    {
        if (updateChecking || updating || exiting) return;
        updateChecking = true;
        try
        {
            await updates.Check();
            // With notify set, an available update goes straight to the install prompt.
            if (notify && updates.Available && !exiting) await InstallUpdate();
        }
        finally { updateChecking = false; }
    }

    private async Task InstallUpdate()
    {
        if (updating || exiting || !updates.Available) return;
        if (MessageBox.Show("发现新版本。是否现在自动下载并安装？\n安装前会保存当前画面、退出程序并自动重启。\n账号、恢复码、收藏和设置会保留。",
            "尘境桌面 · 自动更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
            return;
        updating = true;
        try
        {
            var ticket = await updates.Prepare();
            if (ticket == null || exiting) return;
            // The wallpaper state is saved before the helper is started, because ExitThread
            // follows at once.
            if (wallpaper != null) await wallpaper.SaveBeforeUpdate();
            var helper = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(ticket)!, "updater.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            helper.ArgumentList.Add("--apply-update");
            helper.ArgumentList.Add(ticket);
            // A null result is turned into an exception so that it takes the same catch path as
            // other launch failures.
            if (Process.Start(helper) == null) throw new IOException("无法启动更新助手");
            ExitThread();
        }
        catch
        {
            // Every failure, including a null Process.Start, undoes the wallpaper's prepared
            // update and keeps the running version.
            wallpaper?.CancelPreparedUpdate();
            MessageBox.Show("无法启动自动更新，原版本保持可用，请稍后重试。", "尘境桌面", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { updating = false; }
    }

    private void LockWallpaper(string reason)
    {
        if (exiting) return;
        if (wallpaper != null && !closingForLock)
        {
            // The flag is set before Close so that the FormClosed handler shows the account window
            // instead of exiting.
            closingForLock = true;
            wallpaper.SuspendPlayback();
            wallpaper.Close();
        }
        account.Explain(reason);
        account.Show();
    }

    protected override void ExitThreadCore()
    {
        // Closing the forms below raises their FormClosed handlers, which call ExitThread again;
        // setting exiting first makes those calls return at once.
        if (exiting) return;
        exiting = true;
        timer.Stop();
        wallpaper?.SuspendPlayback();
        wallpaper?.Close();
        if (!account.IsDisposed) { account.HaveWallpaper = false; account.Close(); }
        timer.Dispose();
        updates.Dispose();
        client.Dispose();
        base.ExitThreadCore();
    }
}

}
