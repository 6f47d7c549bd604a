using System.Security.Cryptography;
using System.Text.Json;

namespace Tormero.Core.Licensing;

/// <summary>
/// Reads and checks a TORMERO licence key. The app holds the PUBLIC half of the signing key and
/// nothing that can create a signature, so it can verify a key but cannot make one.
///
/// Format: TORMERO-&lt;payload&gt;.&lt;signature&gt;, both base64url, both one line, so a key can be
/// e-mailed, copied and pasted without anything being lost.
///
/// The public half below must match the signing key byte-for-byte, or every genuine key is rejected.
/// </summary>
public static class LicenceKey
{
    public const string Prefix = "TORMERO-";

    // A TORMERO binary must never contain a key that can create a signature.
    internal const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEnmNB8xUr910xDXxTh9r3vkJv7" +
        "/Y9f7/I3Rlu67ILgwPBJSwvuyOmvJ+BCtAsxjP6XJ8y1xgFLbb2oMu01u6A3w==";

    /// <returns>the payload, or null with a reason in <paramref name="error"/></returns>
    public static LicencePayload? Parse(string? key, out string error)
    {
        error = "";
        // Mail clients wrap and indent long lines, so every CR, LF and space is removed before
        // decoding.
        key = (key ?? "").Trim().Replace("\r", "").Replace("\n", "").Replace(" ", "");
        if (key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) key = key[Prefix.Length..];

        // A dot at either end would leave an empty payload or signature, so both cases are
        // rejected here.
        int dot = key.IndexOf('.');
        if (dot <= 0 || dot == key.Length - 1)
        { error = "this is not a TORMERO licence key"; return null; }

        byte[] body, sig;
        try
        {
            body = FromB64Url(key[..dot]);
            sig  = FromB64Url(key[(dot + 1)..]);
        }
        catch { error = "the key is damaged (it did not decode) - copy it again from the e-mail"; return null; }

        // The signature is over the payload's EXACT bytes - re-serialising JSON cannot reproduce
        // those bytes. That is why the payload travels as text inside the key.
        bool good;
        // Malformed key material or a signature of the wrong length can throw; either one counts
        // as a bad signature.
        try
        {
            using var pub = ECDsa.Create();
            pub.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            // The fixed-field format means a P-256 signature is exactly 64 bytes (r then s), not
            // DER. Sign must use the same format.
            good = pub.VerifyData(body, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch { good = false; }
        if (!good) { error = "the key's signature does not match - it was altered, or is not from velvavia"; return null; }

        LicencePayload? p;
        // Deserialising happens only after verification, so only signed bytes ever reach the JSON
        // reader.
        try { p = JsonSerializer.Deserialize<LicencePayload>(body); }
        catch { p = null; }
        if (p is null || p.Tier == Tier.Free)
        { error = "the key is signed but its contents are not a licence this version understands"; return null; }

        return p;
    }

    /// <summary>
    /// Sign a payload with a private key, producing a key in the format <see cref="Parse"/> reads.
    /// </summary>
    public static string Sign(LicencePayload p, ECDsa privateKey)
    {
        // These exact bytes are what gets signed and shipped; Parse verifies them without
        // re-serialising.
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(p, Json);
        byte[] sig  = privateKey.SignData(body, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return Prefix + ToB64Url(body) + "." + ToB64Url(sig);
    }

    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// Base64url without padding: '+'→'-', '/'→'_', '=' dropped, so the key survives URLs and
    /// copy-paste.
    /// </summary>
    private static string ToB64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Padding is restored from the length: 2 leftover chars need "==", 3 need "=". A remainder
        // of 1 is left alone, and FromBase64String then throws.
        switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
        return Convert.FromBase64String(s);
    }
}
