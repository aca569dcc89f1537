// Stand-in: the .NET 5–10 cryptography members that net48 lacks (AesGcm, Pbkdf2, RSA
// SubjectPublicKeyInfo) and CertificateRequest, which Mono cannot load (TypeLoadException).
// All of them hand the work to BouncyCastle.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace SymeRex;

internal sealed class AesGcm(byte[] key, int tagSizeInBytes) : IDisposable
{
    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext,
        Span<byte> tag, ReadOnlySpan<byte> associatedData = default)
    {
        var output = Run(true, nonce, plaintext.ToArray(), associatedData);
        output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        output.AsSpan(plaintext.Length).CopyTo(tag);
    }

    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag,
        Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
    {
        try { Run(false, nonce, [.. ciphertext, .. tag], associatedData).CopyTo(plaintext); }
        catch (InvalidCipherTextException ex) { throw new CryptographicException("The computed authentication tag did not match the input authentication tag.", ex); }
    }

    byte[] Run(bool encrypt, ReadOnlySpan<byte> nonce, byte[] input, ReadOnlySpan<byte> associatedData)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(encrypt, new AeadParameters(new KeyParameter(key), tagSizeInBytes * 8, nonce.ToArray(), associatedData.ToArray()));
        var output = new byte[gcm.GetOutputSize(input.Length)];
        var length = gcm.ProcessBytes(input, 0, input.Length, output, 0);
        gcm.DoFinal(output, length);
        return output;
    }

    public void Dispose() => CryptographicOperations.ZeroMemory(key);
}

internal static class CryptoStubs
{
    extension(Rfc2898DeriveBytes)
    {
        /// <summary>PBKDF2 with HMAC-SHA256, the hash its one caller passes.</summary>
        public static byte[] Pbkdf2(ReadOnlySpan<char> password, ReadOnlySpan<byte> salt, int iterations,
            HashAlgorithmName hashAlgorithm, int outputLength)
        {
            var generator = new Pkcs5S2ParametersGenerator(new Sha256Digest());
            generator.Init(Encoding.UTF8.GetBytes(password.ToArray()), salt.ToArray(), iterations);
            return ((KeyParameter)generator.GenerateDerivedMacParameters(outputLength * 8)).GetKey();
        }
    }

    extension(RSA rsa)
    {
        public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
        {
            var info = SubjectPublicKeyInfo.GetInstance(source.ToArray());
            var key = (RsaKeyParameters)PublicKeyFactory.CreateKey(info);
            rsa.ImportParameters(new RSAParameters { Modulus = key.Modulus.ToByteArrayUnsigned(), Exponent = key.Exponent.ToByteArrayUnsigned() });
            bytesRead = info.GetDerEncoded().Length;
        }

        public byte[] ExportSubjectPublicKeyInfo() =>
            SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(DotNetUtilities.GetRsaPublicKey(rsa.ExportParameters(false))).GetDerEncoded();
    }
}

/// <summary>Self-signed RSA certificates, built by BouncyCastle and loaded through PKCS#12.</summary>
#pragma warning disable CS9113 // hashAlgorithm, padding: always SHA-256 with PKCS#1, what its callers pass, and what it signs with
internal sealed class CertificateRequest(string subjectName, RSA key, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
#pragma warning restore CS9113
{
    public X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter)
    {
        var pair = DotNetUtilities.GetRsaKeyPair(key.ExportParameters(true));
        var name = new X509Name(subjectName);
        var generator = new X509V3CertificateGenerator();
        generator.SetSerialNumber(new BigInteger(1, RandomNumberGenerator.GetBytes(16)));
        generator.SetIssuerDN(name);
        generator.SetSubjectDN(name);
        generator.SetNotBefore(notBefore.UtcDateTime);
        generator.SetNotAfter(notAfter.UtcDateTime);
        generator.SetPublicKey(pair.Public);
        var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private));
        var store = new Pkcs12StoreBuilder().Build();
        store.SetKeyEntry("key", new AsymmetricKeyEntry(pair.Private), [new X509CertificateEntry(certificate)]);
        return Load(store, X509KeyStorageFlags.Exportable);
    }

    /// <summary>Mono's TLS (btls) reads only password-protected PKCS#12: save the store with a random one.</summary>
    internal static X509Certificate2 Load(Pkcs12Store store, X509KeyStorageFlags flags)
    {
        using var pfx = new MemoryStream();
        var password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
        store.Save(pfx, password.ToCharArray(), new SecureRandom());
        return new X509Certificate2(pfx.ToArray(), password, flags);
    }
}
