/*
 * Exercises the licensing layer in three ways. LeaseVerifier.Accept is tested against leases
 * signed with a freshly generated P-256 key. LicenseClient account creation and restore are tested
 * against a service that refuses. The login window is reached through reflection on private
 * fields. The lease theory builds one valid payload and changes only one field, the signature or a
 * time value in each case, so each refusal traces to a single rule.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using BD2ModDesktop;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BD2ModDesktop.Tests;

public class LicenseTests
{
    /// <summary>
    /// Serves as the lease's trialEnd field and, unless a case moves it, as until; subscriptionEnd
    /// sits one below it, so a subscription lease whose until equals TrialEnd is one unit past its
    /// subscriptionEnd.
    /// </summary>
    const long TrialEnd = 1_900_000_000_000;

    /// <summary>
    /// A lease signed with a key the test makes itself, whose public key it passes as the pinned key.
    /// </summary>
    [Theory]
    [InlineData("valid", true)]
    [InlineData("signature", false)]
    [InlineData("account", false)]
    [InlineData("device", false)]
    [InlineData("nonce", false)]
    [InlineData("kind", false)]
    [InlineData("lifetime 0", false)]
    [InlineData("lifetime 180001", false)]
    [InlineData("trial past trialEnd", false)]
    [InlineData("subscription past subscriptionEnd", false)]
    public void AcceptChecksEveryRuleOfTheLease(string change, bool valid)
    {
        // A new key pair per case; its DER SubjectPublicKeyInfo, base64-encoded by
        // LeaseVerifier.B64, is handed to Accept as the pinned key, so the valid case passes only
        // with a signature from pair.Private.
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(X9ObjectIdentifiers.Prime256v1, new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        var pinned = LeaseVerifier.B64(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetDerEncoded());
        // Only the trial case moves until, to TrialEnd + 1, one past the trialEnd field.
        var until = change == "trial past trialEnd" ? TrialEnd + 1 : TrialEnd;
        // issuedAt is until minus this value, so the valid lease spans 120000; the test expects
        // both 0 and 180001 to be refused.
        var lifetime = change switch { "lifetime 0" => 0, "lifetime 180001" => 180_001, _ => 120_000 };
        var payload = LeaseVerifier.B64(JsonSerializer.SerializeToUtf8Bytes(new
        {
            kind = change == "kind" ? "chenjing.lease.v2" : "chenjing.lease.v1",
            account = change == "account" ? "other" : "account-1",
            device = change == "device" ? "other" : "device-1",
            nonce = change == "nonce" ? "other" : "nonce-1",
            epoch = 1,
            issuedAt = until - lifetime,
            until,
            entitlement = change.StartsWith("subscription") ? "subscription" : "trial",
            trialEnd = TrialEnd,
            subscriptionEnd = TrialEnd - 1
        }));
        // PLAIN-ECDSA yields the fixed-length r and s concatenation rather than DER, and the
        // signature covers the UTF-8 bytes of the base64 payload text, not the raw JSON.
        var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        signer.Init(true, pair.Private);
        var text = Encoding.UTF8.GetBytes(payload);
        signer.BlockUpdate(text, 0, text.Length);
        var signature = signer.GenerateSignature();
        // Flipping one bit of byte 5 keeps the length intact, so the refusal must come from
        // verification rather than from parsing.
        if (change == "signature") signature[5] ^= 1;
        var lease = new LeaseVerifier();

        // The lease is payload and signature joined by a dot; the expected account, device and
        // nonce match the unchanged fields, so the account, device and nonce cases each mismatch
        // exactly one.
        var error = Record.Exception(() => lease.Accept(payload + "." + LeaseVerifier.B64(signature), pinned,
            "account-1", "device-1", "nonce-1", Stopwatch.GetTimestamp()));

        // Every refusal must surface as a CryptographicException and leave Valid false; the one
        // valid case is a trial lease whose until equals trialEnd, which the test expects to set
        // EndsTrial.
        Assert.Equal(valid, error == null);
        Assert.Equal(valid, lease.Valid);
        if (valid) { Assert.Equal("trial", lease.Entitlement); Assert.True(lease.EndsTrial); }
        else Assert.IsType<System.Security.Cryptography.CryptographicException>(error);
    }

    [Fact]
    public async Task CreateAccountShowsTheServiceRefusalAndKeepsTheRecoveryCode()
    {
        // kept is read inside the using block, so the second client is created only after the
        // first is disposed, showing the recovery code outlives the instance that made it.
        string kept;
        using (var client = new LicenseClient())
        {
            var failure = await Assert.ThrowsAsync<LicenseFailure>(() => client.CreateAccount("cjtest-0123456789abcdef0123456789abcdef"));
            Assert.Equal("授权服务拒绝了此次请求。", failure.Message);
            kept = client.RecoveryCode;
            Assert.False(client.LoggedIn);
        }
        using var again = new LicenseClient();
        Assert.StartsWith("CJ1-", kept);
        Assert.Equal(kept, again.RecoveryCode);
    }

    [Fact]
    public async Task RestoreRefusesAMalformedCode()
    {
        using var client = new LicenseClient();
        // A code with the expected prefix but too short is refused with Code set to recovery.
        var failure = await Assert.ThrowsAsync<LicenseFailure>(() => client.Restore("CJ1-short"));
        Assert.Equal("recovery", failure.Code);
    }

    [Fact]
    public void LoginWithAMalformedInvitationExplainsInTheStatusLineAndClosingEndsTheProgram()
    {
        var context = new CommercialContext();
        // ThreadExit firing is how the test observes that closing the window ends the context.
        var ended = false;
        context.ThreadExit += (_, _) => ended = true;
        // The window and its controls are private fields reached by reflection, so renaming
        // account, invitation, login or state breaks this test.
        var window = (LicenseWindow)typeof(CommercialContext).GetField("account", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(context)!;
        T Field<T>(string name) => (T)typeof(LicenseWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
        // An incomplete invitation; the status line must explain it rather than the click
        // throwing.
        Field<TextBox>("invitation").Text = "CJTEST-123";

        Field<ClearButton>("login").PerformClick();

        Assert.Equal("请输入作者单独提供的完整邀请码。", Field<Label>("state").Text);
        window.Close();
        Assert.True(ended);
    }
}
