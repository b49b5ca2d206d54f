// Stand-in for System.Security.Cryptography.ECDsa, compiled into the program.
// Mono has no ECDSA (its ECDsa.Create() throws NotImplementedException), and net48 has neither
// ImportSubjectPublicKeyInfo nor DSASignatureFormat. The compiler prefers this internal type over
// the platform's (warning CS0436, silenced in the project); the work is handed to BouncyCastle.
// Only P-256 keys and IEEE P1363 (r‖s) signatures, and only the members the program calls.
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace System.Security.Cryptography;

internal enum DSASignatureFormat
{
    IeeeP1363FixedFieldConcatenation
}

internal sealed class ECDsa : IDisposable
{
    ECPublicKeyParameters publicKey;
    ECPrivateKeyParameters? privateKey;

    ECDsa(ECPublicKeyParameters publicKey, ECPrivateKeyParameters? privateKey)
    {
        this.publicKey = publicKey;
        this.privateKey = privateKey;
    }

    /// <summary>
    /// A new P-256 key pair.
    /// </summary>
    internal static ECDsa Create()
    {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(X9ObjectIdentifiers.Prime256v1, new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        return new((ECPublicKeyParameters)pair.Public, (ECPrivateKeyParameters)pair.Private);
    }

    internal int KeySize => publicKey.Parameters.Curve.FieldSize;

    /// <summary>
    /// Replaces the key with the public key of one DER SubjectPublicKeyInfo; bytesRead tells how
    /// much of source that blob took.
    /// </summary>
    internal void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
    {
        using var stream = new IO.MemoryStream(source.ToArray());
        using var input = new Asn1InputStream(stream);
        var info = SubjectPublicKeyInfo.GetInstance(input.ReadObject());
        bytesRead = (int)stream.Position;
        publicKey = (ECPublicKeyParameters)PublicKeyFactory.CreateKey(info);
        privateKey = null;
    }

    internal byte[] ExportSubjectPublicKeyInfo() => SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey).GetDerEncoded();

    internal byte[] ExportPkcs8PrivateKey() => PrivateKeyInfoFactory.CreatePrivateKeyInfo(
        privateKey ?? throw new CryptographicException("No private key")).GetDerEncoded();

    /// <summary>
    /// Replaces the key with a PKCS#8 private key; its public key is derived from it.
    /// </summary>
    internal void ImportPkcs8PrivateKey(ReadOnlySpan<byte> source, out int bytesRead)
    {
        var key = (ECPrivateKeyParameters)PrivateKeyFactory.CreateKey(source.ToArray());
        privateKey = key;
        publicKey = new("EC", key.Parameters.G.Multiply(key.D).Normalize(), key.PublicKeyParamSet);
        bytesRead = source.Length;
    }

    internal byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm, DSASignatureFormat format)
    {
        var signer = Signer(hashAlgorithm, format);
        signer.Init(true, privateKey ?? throw new CryptographicException("No private key"));
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    internal bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat format)
    {
        var signer = Signer(hashAlgorithm, format);
        signer.Init(false, publicKey);
        signer.BlockUpdate(data, 0, data.Length);
        return signer.VerifySignature(signature);
    }

    static ISigner Signer(HashAlgorithmName hashAlgorithm, DSASignatureFormat format) =>
        hashAlgorithm == HashAlgorithmName.SHA256 && format == DSASignatureFormat.IeeeP1363FixedFieldConcatenation
            ? SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA")
            : throw new CryptographicException("Only SHA-256 with IEEE P1363 signatures");

    public void Dispose() => privateKey = null;
}
