/*
 * Provides two kinds of symmetric encryption. The static methods use AES-CBC with PKCS7 padding
 * and a fresh random IV on each call, and return the IV followed by the ciphertext: Base64 for the
 * string pair, raw bytes for the array pair. Each decrypt method reads that same layout back. The
 * instance pair derives its key with PBKDF2 from passPhrase, saltValue and passwordIterations and
 * uses the fixed initVector, so these must be set, for example by SetParms_Standard, first. The
 * string methods turn cryptographic failures into an empty string; the byte-array methods let
 * exceptions propagate.
 */
using System.Security.Cryptography;
using System.Text;

namespace evreLor;

public class Encryption
    {
    /// <summary>
    /// A blank key falls back to a built-in default before the length check. Length is checked in
    /// characters, but the key bytes are UTF-8, so a key with non-ASCII characters gives a byte
    /// length AES rejects, and that failure comes back as an empty string.
    /// </summary>
    public static string EncryptString(string key, string secret)
        {
        if (string.IsNullOrWhiteSpace(key)) key = @"PLACEHOLDER_KEY_32_CHARACTERS___";
        if (string.IsNullOrWhiteSpace(secret)) throw new ArgumentException("Missing 'secret' parameter");
        if (key.Length != 16 && key.Length != 32)
            throw new ArgumentException("Key must either be 16 characters (128 bit) or 32 characters (256 bit) long.");

        string outStr = "";
        try
            {
            using (MemoryStream ms = new MemoryStream())
                {
                using (Aes aesAlg = Aes.Create())
                    {
                    aesAlg.Mode = CipherMode.CBC;
                    aesAlg.Padding = PaddingMode.PKCS7;
                    aesAlg.KeySize = key.Length == 16 ? 128 : 256;
                    aesAlg.BlockSize = 128;

                    // Reading IV from a new Aes instance yields a random 16-byte vector, so
                    // encrypting the same secret twice gives different output.
                    byte[] iv = aesAlg.IV;
                    byte[] secretBytes = Encoding.UTF8.GetBytes(secret);
                    byte[] keyBytes = Encoding.UTF8.GetBytes(key);

                    using (CryptoStream cryptoStream = new CryptoStream(ms,
                        aesAlg.CreateEncryptor(keyBytes, iv),
                        CryptoStreamMode.Write))
                        {
                        cryptoStream.Write(secretBytes, 0, secretBytes.Length);
                        }


                    // The buffer is read only after the CryptoStream using block has ended,
                    // because disposing it writes the final padded block; ToArray still works on
                    // the closed MemoryStream.
                    byte[] secretEncrypted = ms.ToArray();

                    // The layout is IV then ciphertext; for example, a 5-byte secret pads to one
                    // 16-byte block, giving 32 bytes and a 44-character Base64 string.
                    byte[] combinedIvSecret = new byte[iv.Length + secretEncrypted.Length];
                    Buffer.BlockCopy(iv, 0, combinedIvSecret, 0, iv.Length);
                    Buffer.BlockCopy(secretEncrypted, 0, combinedIvSecret, iv.Length, secretEncrypted.Length);

                    // Convert encrypted data into a base64-encoded string.
                    outStr = Convert.ToBase64String(combinedIvSecret);
                    }
                }
            }
        catch (Exception)
            {
            outStr = "";
            }

        return outStr;
        }

    public static string DecryptString(string key, string secret)
        {
        if (string.IsNullOrWhiteSpace(key)) key = @"PLACEHOLDER_KEY_32_CHARACTERS___";
        if (string.IsNullOrWhiteSpace(secret)) throw new ArgumentException("Missing 'secret' parameter");
        if (key.Length != 16 && key.Length != 32)
            throw new ArgumentException("Key must either be 16 characters (128 bit) or 32 characters (256 bit) long.");

        string outStr = "";
        try
            {
            byte[] iv = new byte[16];
            byte[] secretBytes = Convert.FromBase64String(secret);
            // The first 16 decoded bytes are the IV and the rest the ciphertext. Input that
            // decodes to fewer than 16 bytes makes this size negative and throws. That failure,
            // bad Base64, and a wrong key (which usually fails the padding check) all return an
            // empty string.
            byte[] ctext = new byte[secretBytes.Length - 16];
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);


            Buffer.BlockCopy(secretBytes, 0, iv, 0, iv.Length);
            Buffer.BlockCopy(secretBytes, iv.Length, ctext, 0, ctext.Length);

            using (MemoryStream ms = new MemoryStream())
                {
                using (Aes aesAlg = Aes.Create())
                    {
                    aesAlg.Mode = CipherMode.CBC;
                    aesAlg.Padding = PaddingMode.PKCS7;
                    aesAlg.KeySize = key.Length == 16 ? 128 : 256;
                    aesAlg.BlockSize = 128;


                    using (CryptoStream cryptoStream = new CryptoStream(
                        ms,
                        aesAlg.CreateDecryptor(keyBytes, iv),
                        CryptoStreamMode.Write))
                        {
                        cryptoStream.Write(ctext, 0, ctext.Length);
                        }

                    outStr = Encoding.UTF8.GetString(ms.ToArray());
                    }
                }
            }
        catch (Exception)
            {
            outStr = "";
            }

        return outStr;
        }

    /// <summary>
    /// Byte-array form of EncryptString with no default key and no catch. The key must be a valid
    /// AES length (16, 24 or 32 bytes) or CreateEncryptor throws, regardless of the KeySize set
    /// below.
    /// </summary>
    public static byte[] EncryptByteArray(byte[] key, byte[] secret)
        {
        using (MemoryStream ms = new MemoryStream())
            {
            using (Aes aesAlg = Aes.Create())
                {
                aesAlg.Mode = CipherMode.CBC;
                aesAlg.Padding = PaddingMode.PKCS7;
                aesAlg.KeySize = 128;
                aesAlg.BlockSize = 128;

                byte[] iv = aesAlg.IV;

                using (CryptoStream cryptoStream = new CryptoStream(ms,
                    aesAlg.CreateEncryptor(key, iv),
                    CryptoStreamMode.Write))
                    {
                    cryptoStream.Write(secret, 0, secret.Length);
                    }


                byte[] secretEncrypted = ms.ToArray();

                byte[] combinedIvSecret = new byte[iv.Length + secretEncrypted.Length];
                Buffer.BlockCopy(iv, 0, combinedIvSecret, 0, iv.Length);
                Buffer.BlockCopy(secretEncrypted, 0, combinedIvSecret, iv.Length, secretEncrypted.Length);

                return combinedIvSecret;
                }
            }
        }

    public static byte[] DecryptByteArray(byte[] key, byte[] secret)
        {
        byte[] iv = new byte[16];
        // A secret shorter than 16 bytes makes this length negative and throws; input must have
        // the IV-first layout that EncryptByteArray produces.
        byte[] ctext = new byte[secret.Length - 16];

        Buffer.BlockCopy(secret, 0, iv, 0, iv.Length);
        Buffer.BlockCopy(secret, iv.Length, ctext, 0, ctext.Length);

        using (MemoryStream ms = new MemoryStream())
            {
            using (Aes aesAlg = Aes.Create())
                {
                aesAlg.Mode = CipherMode.CBC;
                aesAlg.Padding = PaddingMode.PKCS7;
                aesAlg.KeySize = 128;
                aesAlg.BlockSize = 128;


                using (CryptoStream cryptoStream = new CryptoStream(
                    ms,
                    aesAlg.CreateDecryptor(key, iv),
                    CryptoStreamMode.Write))
                    {
                    cryptoStream.Write(ctext, 0, ctext.Length);
                    }

                return ms.ToArray();
                }
            }
        }

    /// <summary>
    /// Settings for the instance Encrypt/Decrypt pair. The default empty initVector is not a
    /// 16-byte IV, so creating the transform throws and both methods return an empty string until
    /// these are set.
    /// </summary>
    public string passPhrase { get; set; } = string.Empty;
    public string saltValue { get; set; } = string.Empty;
    public int passwordIterations { get; set; } = 2;
    public string initVector { get; set; } = string.Empty;
    public int keySize { get; set; } = 256;

    /// <summary>
    /// Loads the built-in passphrase, salt, IV and key size; Encrypt and Decrypt round-trip only
    /// when both sides use the same five values.
    /// </summary>
    public void SetParms_Standard()
        {
        this.passPhrase = @"PLACEHOLDER_PASSPHRASE";
        this.saltValue = @"PLACEHOLDER_SALT_VALUE";
        this.passwordIterations = 2;
        this.initVector = @"PLACEHOLDER_IV16";
        this.keySize = 256;
        }

    public string Encrypt(string plainText)
        {
        string strRet = "";

        try
            {
            // Convert strings into byte arrays
            byte[] initVectorBytes = Encoding.ASCII.GetBytes(this.initVector);
            byte[] saltValueBytes = Encoding.ASCII.GetBytes(this.saltValue);
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

            // Derive key from password
            Rfc2898DeriveBytes password = new Rfc2898DeriveBytes(this.passPhrase, saltValueBytes, this.passwordIterations);
            // keySize is in bits, so 256 asks PBKDF2 for 32 key bytes.
            byte[] KeyBytes = password.GetBytes(this.keySize / 8);

            // Establish actual encryptor for encrypting text
            RijndaelManaged symmetricKey = new RijndaelManaged
                {
                Mode = CipherMode.CBC
                };

            // get the ICryptoTransform of the SymmetricKey and pass
            // in the Key and the initial vector itself.
            ICryptoTransform encryptor = symmetricKey.CreateEncryptor(KeyBytes, initVectorBytes);

            using (MemoryStream memoryStream = new MemoryStream())
                {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                    cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                    // FlushFinalBlock writes the padded last block before ToArray reads the
                    // buffer; without it the final block would be missing from the output.
                    cryptoStream.FlushFinalBlock();
                    byte[] cipherTextBytes = memoryStream.ToArray();
                    memoryStream.Close();
                    cryptoStream.Close();
                    strRet = Convert.ToBase64String(cipherTextBytes);
                    }
                }
            }
        catch
            {
            strRet = "";
            }

        return strRet;
        }

    public string Decrypt(string cipherText)
        {
        string strRet = "";

        try
            {
            // Convert strings into byte arrays
            byte[] initVectorBytes = Encoding.ASCII.GetBytes(this.initVector);
            byte[] saltValueBytes = Encoding.ASCII.GetBytes(this.saltValue);
            byte[] cipherTextBytes = Convert.FromBase64String(cipherText);

            // Derive key from password
            Rfc2898DeriveBytes password = new Rfc2898DeriveBytes(this.passPhrase, saltValueBytes, this.passwordIterations);
            byte[] KeyBytes = password.GetBytes(this.keySize / 8);

            // Establish actual decryptor for decrypting text
            RijndaelManaged symmetricKey = new RijndaelManaged
                {
                Mode = CipherMode.CBC
                };

            // get the ICryptoTransform of the SymmetricKey and pass
            // in the Key and the initial vector itself.
            ICryptoTransform decryptor = symmetricKey.CreateDecryptor(KeyBytes, initVectorBytes);

            using (MemoryStream memoryStream = new MemoryStream(cipherTextBytes))
                {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                    {
                    // With PKCS7 the plaintext is never longer than the ciphertext, so a buffer of
                    // that length is enough. Read is looped because a call may return fewer bytes
                    // than asked, and only decryptedByteCount bytes are decoded.
                    byte[] plainTextBytes = new byte[cipherTextBytes.Length];
                    int decryptedByteCount = 0;
                    int bytesRead;
                    while ((bytesRead = cryptoStream.Read(plainTextBytes, decryptedByteCount, plainTextBytes.Length - decryptedByteCount)) > 0)
                        decryptedByteCount += bytesRead;
                    memoryStream.Close();
                    cryptoStream.Close();
                    strRet = Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                    }
                }
            }
        catch
            {
            strRet = "";
            }

        return strRet;
        }
    }
