/*
 * Verifies short-lived signed licence leases and runs the device-bound account session that
 * obtains them from an online service. LicenseClient keeps a DPAPI-protected device key and
 * session file under local app data, signs each request against a fresh server challenge, and runs
 * every call through one semaphore so requests never overlap. Renew asks for a lease with a new
 * nonce and hands it to LeaseVerifier.Accept, which checks the pinned ECDSA signature and the
 * claims before setting the deadline that Valid compares against. An account must be created or
 * restored before Renew, because the lease has to name the current account.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BD2ModDesktop;

/// <summary>
/// Holds at most one accepted lease; its expiry is kept in Stopwatch ticks rather than wall-clock
/// time, so changing the system clock does not extend it.
/// </summary>
sealed class LeaseVerifier
{
    /// <summary>
    /// Read and written only through Interlocked so Valid can be checked while Accept or Revoke
    /// runs on another thread; Revoke's zero makes Valid false.
    /// </summary>
    long deadline;
    internal long TrialEnd { get; private set; }
    internal long SubscriptionEnd { get; private set; }
    internal string Entitlement { get; private set; } = "";
    internal bool EndsTrial { get; private set; }
    internal string Summary => Entitlement == "perpetual" ? "原买断授权有效" :
        Entitlement == "subscription"
            ? $"月付有效至 {DateTimeOffset.FromUnixTimeMilliseconds(SubscriptionEnd).LocalDateTime:yyyy-MM-dd HH:mm}" : "三天体验中";
    internal bool Valid => Interlocked.Read(ref deadline) > Stopwatch.GetTimestamp();
    internal void Revoke() => Interlocked.Exchange(ref deadline, 0L);
    /// <summary>
    /// Base64url without padding: 32 random bytes give 44 Base64 characters ending in one '=', so
    /// the result is 43 characters, the length the recovery code checks expect.
    /// </summary>
    internal static string B64(ReadOnlySpan<byte> bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// Restores the padding dropped by B64: a 43-character input gets (4 - 3) % 4 = 1 '=', and a
    /// 44-character input gets none.
    /// </summary>
    internal static byte[] Decode(string text) => Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/') +
                                                                         new string('=', (4 - text.Length % 4) % 4));
    internal static string Hash(ReadOnlySpan<byte> bytes) => B64(SHA256.HashData(bytes));
    /// <summary>
    /// The lease is "payload.signature", both base64url; the signature covers the payload text as
    /// transmitted, not its decoded JSON bytes.
    /// </summary>
    internal void Accept(string signed, string pinnedPublicKey, string account, string device,
        string nonce, long requestStarted)
        {
            if (signed.Length > 8192 || string.IsNullOrEmpty(account)) throw new CryptographicException("授权凭证无效");
            var parts = signed.Split('.');
            if (parts.Length != 2) throw new CryptographicException("授权凭证格式无效");
            using var key = ECDsa.Create();
            var publicKey = Decode(pinnedPublicKey);
            // The pinned key must be consumed exactly and be a 256-bit curve, or the lease is
            // refused before any claim is read.
            key.ImportSubjectPublicKeyInfo(publicKey, out var read);
            if (read != publicKey.Length || key.KeySize != 256 || !key.VerifyData(Encoding.UTF8.GetBytes(parts[0]),
                Decode(parts[1]), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                throw new CryptographicException("授权凭证签名无效");
            using var document = JsonDocument.Parse(Decode(parts[0]));
            var x = document.RootElement;
            var wall = x.GetProperty("issuedAt").GetInt64();
            var until = x.GetProperty("until").GetInt64();
            var kind = x.GetProperty("entitlement").GetString() ?? "";
            var trial = x.GetProperty("trialEnd").GetInt64();
            var subscription = x.TryGetProperty("subscriptionEnd", out var value) ? value.GetInt64() : 0;
            // Lifetime in milliseconds; it must lie in (0, 180000], so no accepted lease lasts
            // longer than three minutes.
            var age = until - wall;
            // The lease must echo the account, the device key hash and the nonce sent with this
            // request, so a lease issued for another device or an earlier request is refused;
            // trial and subscription leases also cannot outlast their own end times.
            if (x.GetProperty("kind").GetString() != "chenjing.lease.v1"
                || x.GetProperty("account").GetString() != account
                || x.GetProperty("device").GetString() != device
                || x.GetProperty("nonce").GetString() != nonce
                || x.GetProperty("epoch").GetInt64() < 1
                || age <= 0 || age > 180000
                || kind is not "trial" and not "perpetual" and not "subscription"
                || (kind == "trial" && until > trial) || (kind == "subscription" && until > subscription))
                throw new CryptographicException("授权凭证内容无效");
            // Counts the lifetime from requestStarted, taken before the request went out, so
            // network and queue delay shorten the lease. Example: age 120000 ms at a Frequency of
            // 10,000,000 adds 1,200,000,000 ticks; checked turns an overflow into an exception.
            var deadline = checked(requestStarted + (long)(age / 1000.0 * Stopwatch.Frequency));
            if (deadline <= Stopwatch.GetTimestamp()) throw new CryptographicException("授权凭证已过期");
            Entitlement = kind;
            // True when the lease runs exactly to the trial end, so once it lapses PaymentRequired
            // reports true without another request.
            EndsTrial = kind == "trial" && until == trial;
            TrialEnd = trial;
            SubscriptionEnd = subscription;
            // The deadline is published last, after the properties it vouches for have been set.
            Interlocked.Exchange(ref this.deadline, deadline);
        }
}

/// <summary>
/// Carries the service's error code; RenewCore's catch filters branch on it.
/// </summary>
sealed class LicenseFailure : Exception
{
    public LicenseFailure(string code, string message) : base(message) => Code = code;
    internal string Code { get; }
}

sealed class LicenseClient : IDisposable
{
    readonly HttpClient http;
    readonly SemaphoreSlim gate = new(1, 1);
    readonly ECDsa device;
    readonly string publicKey, keyHash, fingerprint;
    readonly string sessionFile;
    /// <summary>
    /// An empty token means logged out; recovery holds the 43-character base64url secret.
    /// </summary>
    string token = "", account = "", recovery = "";
    bool paymentRequired;
    internal static readonly string Storage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "尘境桌面-测试版");
    internal string? PendingCart { get; private set; }
    internal string AccountName => account.Length >= 8 ? $"账号 {account[..8]}" : "尚未登录";
    /// <summary>
    /// Shown with a CJ1- prefix; Restore accepts the code with or without it.
    /// </summary>
    internal string RecoveryCode => recovery.Length == 43 ? "CJ1-" + recovery : "";
    internal LeaseVerifier Lease { get; }
    internal bool PaymentRequired => paymentRequired || (!Lease.Valid && Lease.EndsTrial);
    internal bool LoggedIn => token.Length > 0;
    /// <summary>
    /// Snapshot for display; expires uses the trial end for trial leases and the subscription end
    /// otherwise.
    /// </summary>
    internal object PublicAccount => new
        {
        name = AccountName, loggedIn = LoggedIn,
        status = Lease.Valid ? Lease.Summary : "请联网核验账号状态", entitlement = Lease.Entitlement,
        expires = Lease.Entitlement == "trial" ? Lease.TrialEnd : Lease.SubscriptionEnd,
        hasRecovery = RecoveryCode.Length > 0
    };
    internal LicenseClient()
        {
            Directory.CreateDirectory(Storage);
            sessionFile = Path.Combine(Storage, "session.dat");
            http = new() { Timeout = TimeSpan.FromSeconds(20) };
            // The device key is made once and kept, guarded by Protect, so the device stays the same
            // from start to start.
            var keyFile = Path.Combine(Storage, "device.key");
            device = ECDsa.Create();
            if (File.Exists(keyFile)) device.ImportPkcs8PrivateKey(Unprotect(File.ReadAllBytes(keyFile)), out _);
            else AtomicWrite(keyFile, Protect(device.ExportPkcs8PrivateKey()));
            var spki = device.ExportSubjectPublicKeyInfo();
            publicKey = LeaseVerifier.B64(spki);
            // The key hash names the device in the challenge request and is the device value the
            // lease must carry.
            keyHash = LeaseVerifier.Hash(spki);
            // Hash of the machine name, sent only when authenticating.
            fingerprint = LeaseVerifier.Hash(Encoding.UTF8.GetBytes(Environment.MachineName));
            Lease = new();
            PendingCart = "";
            if (!File.Exists(sessionFile)) return;
            // The mirror of SaveAccount; a session file that cannot be read is left aside and the
            // client starts logged out.
            try
            {
                using var document = JsonDocument.Parse(Unprotect(File.ReadAllBytes(sessionFile)));
                var root = document.RootElement;
                (token, account, recovery, PendingCart) = (root.GetProperty("token").GetString() ?? "", root.GetProperty("account").GetString() ?? "",
                    root.GetProperty("recovery").GetString() ?? "", root.GetProperty("cart").GetString() ?? "");
            }
            catch { }
        }
    /// <summary>
    /// DPAPI in current-user scope with fixed entropy: only the same Windows user can read the data
    /// back, and Unprotect must pass the same entropy.
    /// </summary>
    static byte[] Protect(byte[] data) => ProtectedData.Protect(data, Encoding.UTF8.GetBytes("chenjing.desktop.v1"), DataProtectionScope.CurrentUser);
    static byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, Encoding.UTF8.GetBytes("chenjing.desktop.v1"), DataProtectionScope.CurrentUser);
    /// <summary>
    /// Writes to a uniquely named temp file, then moves it over the target, so the target never
    /// holds a half-written file.
    /// </summary>
    static void AtomicWrite(string path, byte[] data)
        {
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temp, data); File.Move(temp, path, true);
        }
    /// <summary>
    /// Two round trips under the gate: first a challenge for this path, then the real request
    /// signed over the challenge, method, path and SHA-256 of the body. The body is serialized once
    /// into raw, so the hashed bytes and the sent bytes match.
    /// </summary>
    async Task<JsonElement> Send(string path, object body)
        {
            // Checked before taking the gate, so an unconfigured build fails without waiting.
            if (!CommercialConfig.Ready) throw new LicenseFailure("configuration", "商业版尚未接入在线服务，购买未开放。");
            await gate.WaitAsync();
            try
            {
                var raw = JsonSerializer.Serialize(body);
                using var form = new HttpRequestMessage(HttpMethod.Post,
                    new Uri(new Uri(CommercialConfig.ServiceUrl), "/v1/challenge"))
                { Content = new StringContent(JsonSerializer.Serialize(new { publicKeyHash = keyHash, path }), Encoding.UTF8, "application/json") };
                var challenge = await Read(await http.SendAsync(form));
                var value = challenge.GetProperty("challenge").GetString()!;
                var canonical = $"{value}\nPOST\n{path}\n{LeaseVerifier.Hash(Encoding.UTF8.GetBytes(raw))}";
                var proof = device.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                using var request = new HttpRequestMessage(HttpMethod.Post,
                    new Uri(new Uri(CommercialConfig.ServiceUrl), path))
                    { Content = new StringContent(raw, Encoding.UTF8, "application/json") };
                request.Headers.Add("x-challenge", value);
                request.Headers.Add("x-device-public", publicKey);
                request.Headers.Add("x-device-proof", LeaseVerifier.B64(proof));
                // The token is attached whenever one is held, including while Authenticate
                // switches accounts.
                if (LoggedIn) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                return await Read(await http.SendAsync(request));
            }
            finally { gate.Release(); }
        }
    /// <summary>
    /// Parses the body even on failure so the service's error code and message reach
    /// LicenseFailure; a body that is not JSON throws JsonException instead. Clone keeps the result
    /// alive after the document is disposed.
    /// </summary>
    static async Task<JsonElement> Read(HttpResponseMessage response)
        {
            using (response)
            {
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                var root = document.RootElement;
                if (!response.IsSuccessStatusCode)
                    throw new LicenseFailure(root.TryGetProperty("error", out var e) ? e.GetString() ?? "error" : "error",
                        root.TryGetProperty("message", out var m) ? m.GetString() ?? "请求失败" : "请求失败");
                return root.Clone();
            }
        }
    void SaveAccount()
        {
            AtomicWrite(sessionFile, Protect(JsonSerializer.SerializeToUtf8Bytes(new { token, account, recovery, cart = PendingCart })));
        }
    internal async Task CreateAccount(string invitation)
        {
            // An existing secret is reused, so a retried registration sends the same one; a new
            // secret is saved before the request so a failure cannot lose it.
            if (recovery.Length != 43) { recovery = LeaseVerifier.B64(RandomNumberGenerator.GetBytes(32)); SaveAccount(); }
            await Authenticate(recovery, true, invitation.Trim().ToUpperInvariant());
        }
    internal async Task Restore(string recoveryCode)
        {
            var value = recoveryCode.Trim();
            if (value.StartsWith("CJ1-", StringComparison.Ordinal)) value = value[4..];
            if (!Regex.IsMatch(value, "^[A-Za-z0-9_-]{43}$"))
                throw new LicenseFailure("recovery", "请检查恢复码，需完整包含 CJ1- 后的43位字符。");
            await Authenticate(value, false);
        }
    async Task Authenticate(string value, bool register, string invitation = "")
        {
            var result = await Send("/v1/auth/recovery", new { recovery = value, register, deviceFingerprint = fingerprint, invitation });
            // Logging into a different account drops the previous account's pending cart.
            if (account != result.GetProperty("account").GetString()) PendingCart = "";
            token = result.GetProperty("token").GetString()!;
            account = result.GetProperty("account").GetString()!;
            recovery = value;
            // Any lease held belonged to the previous session, so Renew must run again.
            Lease.Revoke();
            SaveAccount();
        }
    internal Task Renew() => RenewCore(true);
    /// <summary>
    /// On a "login" failure it re-authenticates once with the saved secret and retries with
    /// allowRecovery false, so a second "login" failure falls through to the next filter instead of
    /// looping.
    /// </summary>
    async Task RenewCore(bool allowRecovery)
        {
            // Fresh nonce that the lease must echo, tying it to this request.
            var nonce = LeaseVerifier.B64(RandomNumberGenerator.GetBytes(32));
            // Taken before Send, so time spent waiting for the gate also counts against the lease.
            var started = Stopwatch.GetTimestamp();
            try
            {
                var result = await Send("/v1/lease", new { nonce });
                Lease.Accept(result.GetProperty("lease").GetString()!,
                    CommercialConfig.SigningPublicKeySpki,
                    account, keyHash, nonce, started);
                paymentRequired = false;
            }
            catch (LicenseFailure f) when (f.Code == "login" && allowRecovery && recovery.Length == 43)
            {
                Lease.Revoke();
                await Authenticate(recovery, false);
                await RenewCore(false);
            }
            catch (LicenseFailure f) when (f.Code is "other_device" or "login" or "trial_ended" or "subscription_expired"
                or "proof" or "replay") { paymentRequired = f.Code is "trial_ended" or "subscription_expired"; Lease.Revoke(); throw; }
            // Protocol, signature and clock failures remain fail-closed, but must not masquerade as an expired trial.
            catch (CryptographicException) { Lease.Revoke(); throw; }
        }
    /// <summary>
    /// Re-authenticates with the stored secret, asks the service to move the account to this
    /// device, then fetches a lease for it.
    /// </summary>
    internal async Task Transfer()
        {
            await Authenticate(recovery, false);
            await Send("/v1/transfer", new { });
            await Renew();
        }
    internal async Task<JsonElement> Checkout()
        {
            var r = await Send("/v1/checkout", new { });
            // The cart is stored and persisted only when the response includes one.
            if (r.TryGetProperty("cart", out var cart)) { PendingCart = cart.GetString() ?? ""; SaveAccount(); }
            return r;
        }
    internal async Task<JsonElement> PaymentStatus(string cart, string? orderId = null)
        {
            // orderId is sent only when given, so the service can look up by cart alone.
            var body = orderId is null ? (object)new { cart } : new { cart, orderId };
            var r = await Send("/v1/payment/status", body);
            // A paid result clears and persists the cart so it is not polled again.
            if (r.GetProperty("paid").GetBoolean()) { PendingCart = ""; SaveAccount(); }
            return r;
        }
    internal async Task Logout()
        {
            Lease.Revoke();
            try { if (LoggedIn) await Send("/v1/logout", new { }); }
            finally { token = account = recovery = ""; PendingCart = ""; if (File.Exists(sessionFile)) File.Delete(sessionFile); }
        }
    public void Dispose() { device.Dispose(); http.Dispose(); gate.Dispose(); }
}
