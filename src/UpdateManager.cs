using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace BD2ModDesktop;

/// <summary>
/// Reads the update feed, downloads and checks a newer package and unpacks it into a work folder in
/// Storage with a ticket for the update helper (updater.exe).
/// </summary>
internal sealed class UpdateManager : IDisposable
{
    const string FeedUrl = "https://update.example/latest.json";
    const string WorkPrefix = "update-";
    readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(5) };
    readonly Version current = typeof(UpdateManager).Assembly.GetName().Version!;
    string message = "检查更新", version = "", url = "", sha256 = "";
    bool busy;

    internal event Action? Changed;
    internal bool Available { get; private set; }
    internal object Snapshot => new { available = Available, message, busy };

    /// <summary>
    /// Deletes the work folders that earlier updates left; what cannot be deleted now is left for
    /// the next start.
    /// </summary>
    internal static void CleanOldWork()
    {
        if (!Directory.Exists(LicenseClient.Storage)) return;
        foreach (var folder in Directory.GetDirectories(LicenseClient.Storage, WorkPrefix + "*"))
        {
            try { Directory.Delete(folder, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    void Set(string text, bool working)
    {
        message = text;
        busy = working;
        Changed?.Invoke();
    }

    internal async Task Check()
    {
        Set("正在检查更新…", true);
        try
        {
            using var document = JsonDocument.Parse(await http.GetStringAsync(FeedUrl));
            var feed = document.RootElement;
            version = feed.GetProperty("version").GetString()!;
            url = feed.GetProperty("url").GetString()!;
            sha256 = feed.GetProperty("sha256").GetString()!;
            Available = Version.Parse(version) > current;
            Set(Available ? $"发现新版本 {version}，点击安装" : $"已是最新版本 {current.ToString(3)}", false);
        }
        catch
        {
            Available = false;
            Set("检查更新失败，请稍后重试", false);
        }
    }

    /// <summary>
    /// Returns the ticket's path, or null with the reason in the message.
    /// </summary>
    internal async Task<string?> Prepare()
    {
        Set($"正在下载新版本 {version}…", true);
        try
        {
            var package = await http.GetByteArrayAsync(url);
            if (LeaseVerifier.Hash(package) != sha256)
            {
                Set("更新包校验失败，已取消安装", false);
                return null;
            }
            var work = Path.Combine(LicenseClient.Storage, WorkPrefix + Guid.NewGuid().ToString("N"));
            using (var archive = new ZipArchive(new MemoryStream(package))) archive.ExtractToDirectory(work);
            var program = typeof(UpdateManager).Assembly.Location;
            var ticket = Path.Combine(work, "ticket.json");
            File.WriteAllBytes(ticket, JsonSerializer.SerializeToUtf8Bytes(new
            {
                process = Process.GetCurrentProcess().Id,
                folder = Path.GetDirectoryName(program),
                program
            }));
            Set($"正在安装新版本 {version}…", false);
            return ticket;
        }
        catch
        {
            Set("下载更新失败，请稍后重试", false);
            return null;
        }
    }

    public void Dispose() => http.Dispose();
}
