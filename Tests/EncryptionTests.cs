/*
 * Exercises the static string and byte-array encryption calls and the instance form of Encryption,
 * which only works after SetParms_Standard. The static string form gives a different cipher text
 * on each call, while the instance form gives the same one each time.
 */
using System.Text;
using evreLor;

namespace Tests;

public class EncryptionTests
{
    [Fact]
    public void EncryptString_RoundTripsWithBothKeySizes()
    {
        // Keys of 16 and 32 characters are both accepted; a 9-character key is refused in the next
        // test.
        foreach (string key in new[] { "0123456789abcdef", "0123456789abcdef0123456789abcdef" })
        {
            string cipher = Encryption.EncryptString(key, "the secret");
            // Two encryptions of the same text differ, so cipher texts can't be compared for
            // equality.
            Assert.NotEqual(cipher, Encryption.EncryptString(key, "the secret"));
            Assert.Equal("the secret", Encryption.DecryptString(key, cipher));
            // A wrong key of valid length doesn't throw; it decrypts to some other text.
            Assert.NotEqual("the secret", Encryption.DecryptString("fedcba9876543210", cipher));
        }
        // An empty key when encrypting and a null key when decrypting must land on the same key
        // for this round trip to work.
        Assert.Equal("the secret", Encryption.DecryptString(null, Encryption.EncryptString("", "the secret")));
    }

    [Fact]
    public void EncryptString_RefusesAWrongKeyLengthAndAnEmptySecret()
    {
        Assert.Throws<ArgumentException>(() => Encryption.EncryptString("short key", "the secret"));
        Assert.Throws<ArgumentException>(() => Encryption.DecryptString("short key", "c2VjcmV0"));
        // A secret of only whitespace counts as empty.
        Assert.Throws<ArgumentException>(() => Encryption.EncryptString("0123456789abcdef", " "));
    }

    [Fact]
    public void EncryptByteArray_RoundTrips()
    {
        byte[] key = Encoding.ASCII.GetBytes("0123456789abcdef");
        byte[] secret = { 0, 1, 2, 250, 255 };
        byte[] cipher = Encryption.EncryptByteArray(key, secret);
        // Five bytes of secret come back as 32 bytes of cipher text.
        Assert.Equal(32, cipher.Length);
        Assert.Equal(secret, Encryption.DecryptByteArray(key, cipher));
    }

    [Fact]
    public void Encrypt_RoundTripsOnlyAfterSetParmsStandard()
    {
        var encryption = new Encryption();
        // Before SetParms_Standard the instance returns an empty string rather than throwing.
        Assert.Equal("", encryption.Encrypt("the secret"));

        encryption.SetParms_Standard();
        string cipher = encryption.Encrypt("the secret");
        Assert.Equal(cipher, encryption.Encrypt("the secret"));
        Assert.Equal("the secret", encryption.Decrypt(cipher));
        // Input that can't be decoded gives an empty string, not an exception.
        Assert.Equal("", encryption.Decrypt("not base64!"));
    }
}
