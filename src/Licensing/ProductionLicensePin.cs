/*
 * Builds the one pinned production signing key and hands it out only if it passes a structural
 * check and matches a fixed SHA-256 thumbprint, so a change to any pinned constant makes
 * GetValidatedKey throw.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Talnozo.Compatibility;

namespace Talnozo.Licensing;

public static class ProductionLicensePin
{
    public const string Kid = "talnozo-license-rs256-2026-01";
    public const string Thumbprint = "Ip1XiJaoXTbZAmJTltfivcmzlhQqCdqLck1biNEXrQo";
    private const string Modulus = "yy35Ch0rxNYAW0bRCyrfleDyZhaH9IdiQ_eRR7JCEUCo6QfUHh8JKAL511EG8-9hgiZ1M8PvPLVGl9gufOIBXTAPDuCkQv-4jYhPF3tOgxpv7ol8s4YUcfnKWJ5cgFFB2N6EM-phxsDiAQH9vfeowS37s1eQbiPr2BrAjhnMUMpcWedPW5Cb3Y4zPLMCfcQ7JU610M_KNzuNBk9rLrKXJxC-CuWV8oQlMTP-rM8m76UnNlkgHZPLIDQYi5Xb1glYVLSFg295uDlCzZbjDMNV0zYBBeb1jN4jHfn_2F2-kL-vPspOclgutARaLnPb3iHrvt3v0w7i2Q_oh7u27KiJ1rnYMQhk9jdTupeidwmEpu61TDC9pXSlC_n8GzleLHwQlENvNMz39NNbUw121_7Y_MbMG6O2b3RTLEdDJ01f3WfSsSmWcGu2ntDUtvhQCFygG5LPchhNXIwu5-Sm4Pof05o4KdfRi-02AzK1DISdty2Zn1N06JKejn4UiO-E4zWn";

    public static PublicRsaJwk GetValidatedKey()
    {
        var key = new PublicRsaJwk("RSA", "RS256", "sig", Kid, Modulus, "AQAB");
        if (!IsExpectedKey(key)) throw new InvalidOperationException("Invalid production public pin.");
        return key;
    }

    internal static bool IsExpectedKey(PublicRsaJwk? key)
    {
        // 512 base64url characters carry 3072 bits, which decode to exactly the 384-byte modulus
        // required below; the alphabet check rejects padding and standard base64 characters.
        if (key is null || key.Kty != "RSA" || key.Alg != "RS256" || key.Use != "sig" ||
            key.Kid != Kid || key.E != "AQAB" || string.IsNullOrEmpty(key.N) || key.N.Length != 512 ||
            !key.N.All(ch => ch is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_')) return false;
        try
        {
            var modulus = Convert.FromBase64String(key.N.Replace('-', '+').Replace('_', '/'));
            // A set top bit confirms the full 3072-bit length, and an odd last byte fits any RSA
            // modulus, which is a product of odd primes.
            if (modulus.Length != 384 || modulus[0] < 0x80 || (modulus[^1] & 1) == 0) return false;
            // Members in this fixed lexicographic order with no whitespace follow the RFC 7638 JWK
            // thumbprint form, which is hashed and encoded as unpadded base64url for an ordinal
            // comparison.
            var canonical = $$"""{"e":"AQAB","kty":"RSA","n":"{{key.N}}"}""";
            var actual = Convert.ToBase64String(RuntimeCompat.Sha256(Encoding.UTF8.GetBytes(canonical))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return string.Equals(actual, Thumbprint, StringComparison.Ordinal);
        }
        catch (FormatException) { return false; }
    }
}
