/*
 * Checks the Ed25519 verifier against one fixed key, message and signature: the genuine triple
 * must pass, while a changed message byte, one flipped signature bit or a signature cut to 63
 * bytes must each be refused.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

public class Ed25519Tests
{
    /// <summary>
    /// Reads the string two hex digits at a time; an odd trailing digit is dropped.
    /// </summary>
    internal static byte[] Hexa(string s) => Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(2 * i, 2), 16)).ToArray();

    // RFC 8032, 7.1, TEST 2: a one-byte message.
    const string CLE = "3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c";
    const string SIGNATURE = "92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00";

    [Fact]
    public void VerifieLeVecteurDeLaRfcEtRefuseToutEcart()
    {
        var message = new byte[] { 0x72 };
        Assert.True(Ed25519.Verifier(Hexa(CLE), message, Hexa(SIGNATURE)));
        Assert.False(Ed25519.Verifier(Hexa(CLE), new byte[] { 0x73 }, Hexa(SIGNATURE)));
        var alteree = Hexa(SIGNATURE); alteree[10] ^= 1;
        Assert.False(Ed25519.Verifier(Hexa(CLE), message, alteree));
        Assert.False(Ed25519.Verifier(Hexa(CLE), message, Hexa(SIGNATURE).Take(63).ToArray()));
    }
}
