/*
 * Wraps a BouncyCastle P-256 key pair behind an ECDsa-like surface. An instance starts empty from
 * Create, holds a fresh pair from Generate, or is filled by one of the two import methods, each of
 * which replaces the keys it holds. The export methods turn the held keys back into DER, and
 * SignData and VerifyData run SHA-256 ECDSA with them. Any operation that needs a key the instance
 * does not hold throws CryptographicException.
 */
using System.IO;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math.EC.Multiplier;
using Org.BouncyCastle.Security;

namespace ValnoVik.Services;

/// <summary>
/// ECDSA P-256 through BouncyCastle: Mono has no ECDsa implementation and net48 lacks the PKCS#8
/// and SPKI import and export. Keys use the DER forms that .NET exports (PKCS#8 private key, SPKI
/// public key); signatures use the 64-byte IEEE P1363 r||s form. Malformed or non-P-256 keys throw
/// CryptographicException, as ECDsa does.
/// </summary>
internal sealed class EcdsaP256 : IDisposable
{
    private static readonly ECNamedDomainParameters Domain = ECNamedDomainParameters.LookupOid(SecObjectIdentifiers.SecP256r1);
    /// <summary>
    /// Written into every exported key: id-ecPublicKey with the P-256 named-curve OID as its
    /// parameter, the same pair RequireP256 demands on import.
    /// </summary>
    private static readonly AlgorithmIdentifier Algorithm = new(X9ObjectIdentifiers.IdECPublicKey, SecObjectIdentifiers.SecP256r1);

    private ECPrivateKeyParameters? _privateKey;
    private ECPublicKeyParameters? _publicKey;

    /// <summary>
    /// The bit length of the curve order, 256 for P-256, whether or not a key is loaded.
    /// </summary>
    public int KeySize => Domain.N.BitLength;

    public static EcdsaP256 Create() => new();

    public static EcdsaP256 Generate()
    {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(Domain, new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        return new EcdsaP256
        {
            _privateKey = (ECPrivateKeyParameters)pair.Private,
            _publicKey = (ECPublicKeyParameters)pair.Public
        };
    }

    public void ImportPkcs8PrivateKey(byte[] source, out int bytesRead)
    {
        try
        {
            var info = PrivateKeyInfo.GetInstance(ReadOne(source, out bytesRead));
            RequireP256(info.PrivateKeyAlgorithm);
            var d = ECPrivateKeyStructure.GetInstance(info.ParsePrivateKey()).GetKey();
            _privateKey = new ECPrivateKeyParameters(d, Domain);
            // The public point is recomputed as d·G instead of being read from the optional public
            // key inside ECPrivateKey, so the held pair always matches d.
            _publicKey = new ECPublicKeyParameters(new FixedPointCombMultiplier().Multiply(Domain.G, d), Domain);
        }
        catch (Exception ex) when (ex is not CryptographicException)
        {
            // Library parse errors are wrapped here, while a CryptographicException from
            // RequireP256 or ReadOne passes through unchanged.
            throw new CryptographicException("The PKCS#8 data is not a valid P-256 private key.", ex);
        }
    }

    public void ImportSubjectPublicKeyInfo(byte[] source, out int bytesRead)
    {
        try
        {
            var info = SubjectPublicKeyInfo.GetInstance(ReadOne(source, out bytesRead));
            RequireP256(info.Algorithm);
            // DecodePoint throws for bytes it cannot read as a P-256 point, and the catch turns
            // that into CryptographicException. A public-only import drops any private key held
            // before.
            _publicKey = new ECPublicKeyParameters(Domain.Curve.DecodePoint(info.PublicKey.GetOctets()), Domain);
            _privateKey = null;
        }
        catch (Exception ex) when (ex is not CryptographicException)
        {
            throw new CryptographicException("The SPKI data is not a valid P-256 public key.", ex);
        }
    }

    public byte[] ExportPkcs8PrivateKey()
    {
        var privateKey = _privateKey ?? throw new CryptographicException("No private key is loaded.");
        // Like .NET: the curve is named in the algorithm identifier only, and the public point is
        // carried in the ECPrivateKey.
        var structure = new ECPrivateKeyStructure(Domain.N.BitLength, privateKey.D, new DerBitString(EncodePublicPoint()), null);
        // An order length of 256 gives a 32-byte private scalar, and the curve parameters inside
        // ECPrivateKey are left null.
        return new PrivateKeyInfo(Algorithm, structure).GetDerEncoded();
    }

    public byte[] ExportSubjectPublicKeyInfo()
        => new SubjectPublicKeyInfo(Algorithm, EncodePublicPoint()).GetDerEncoded();

    public byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm)
    {
        var signer = CreateSigner(hashAlgorithm);
        // A fresh SecureRandom supplies the nonce for each signature, so signing the same data
        // twice gives two different signatures that both verify.
        signer.Init(true, new ParametersWithRandom(_privateKey ?? throw new CryptographicException("No private key is loaded."), new SecureRandom()));
        signer.BlockUpdate(data, 0, data.Length);
        // PlainDsaEncoding writes r and s as 32 bytes each, giving 64 bytes in all.
        return signer.GenerateSignature();
    }

    public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm)
    {
        var signer = CreateSigner(hashAlgorithm);
        // Only the public key is needed, so an instance loaded from SPKI can verify but cannot
        // sign.
        signer.Init(false, _publicKey ?? throw new CryptographicException("No public key is loaded."));
        signer.BlockUpdate(data, 0, data.Length);
        try
        {
            return signer.VerifySignature(signature);
        }
        catch (ArgumentException)
        {
            // A signature of the wrong length or out of range is simply invalid.
            return false;
        }
    }

    public void Dispose()
    {
        // The references are only dropped. Afterwards the instance acts like one from Create until
        // a key is imported again.
        _privateKey = null;
        _publicKey = null;
    }

    /// <summary>
    /// Uncompressed SEC1 form, 65 bytes: 0x04, then X and Y at 32 bytes each. Normalize converts
    /// the point to affine coordinates so that X and Y can be read.
    /// </summary>
    private byte[] EncodePublicPoint()
        => (_publicKey ?? throw new CryptographicException("No key is loaded.")).Q.Normalize().GetEncoded(false);

    private static DsaDigestSigner CreateSigner(HashAlgorithmName hashAlgorithm)
        => hashAlgorithm == HashAlgorithmName.SHA256
            ? new DsaDigestSigner(new ECDsaSigner(), new Sha256Digest(), PlainDsaEncoding.Instance)
            : throw new CryptographicException("Only SHA-256 is supported.");

    private static void RequireP256(AlgorithmIdentifier algorithm)
    {
        // A key with explicit curve parameters is refused even when those parameters describe
        // P-256.
        var parameters = X962Parameters.GetInstance(algorithm.Parameters);
        if (!X9ObjectIdentifiers.IdECPublicKey.Equals(algorithm.Algorithm) ||
            !parameters.IsNamedCurve ||
            !SecObjectIdentifiers.SecP256r1.Equals(parameters.NamedCurve))
        {
            throw new CryptographicException("Only ECDSA P-256 keys are supported.");
        }
    }

    /// <summary>
    /// Reads one DER object; bytesRead tells the caller whether data trailed it.
    /// </summary>
    private static Asn1Object ReadOne(byte[] source, out int bytesRead)
    {
        using var stream = new MemoryStream(source, writable: false);
        using var reader = new Asn1InputStream(stream, source.Length);
        var value = reader.ReadObject() ?? throw new CryptographicException("The key data is empty.");
        // The stream position after a single ReadObject becomes bytesRead, so a blob with trailing
        // bytes reports fewer than source.Length.
        bytesRead = (int)stream.Position;
        return value;
    }
}
