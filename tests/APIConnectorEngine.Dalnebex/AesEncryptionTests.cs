/*
 * Checks AesEncryption through IEncryptor. A key given as "id:secret" yields ciphertext that
 * starts with that id and a colon, and the same text encrypts differently each time yet still
 * decrypts back. A value made under another id is refused with that id named, and keys or values
 * of the wrong shape throw.
 */
using System;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using Xunit;

public class AesEncryptionTests
{
    [Fact]
    public void RoundTripsLongTextAndKeepsTheKeyIdInFront()
    {
        IEncryptor encryptor = new AesEncryption("k1:some secret key");
        string plain = new string('x', 5000) + " ünïcode ✓";

        string encrypted = encryptor.Encrypt(plain);

        Assert.StartsWith("k1:", encrypted);
        // Two encryptions of the same plaintext must differ, so each call has to vary its output
        // while still decrypting correctly.
        Assert.NotEqual(encrypted, encryptor.Encrypt(plain));
        Assert.Equal(plain, encryptor.Decrypt(encrypted));
    }

    [Fact]
    public void RefusesAValueEncryptedUnderAnotherKeyId()
    {
        string encrypted = new AesEncryption("old:key one").Encrypt("secret");

        var ex = Assert.Throws<DalnebexException>(() => new AesEncryption("new:key two").Decrypt(encrypted));
        Assert.Contains("'old'", ex.Message);
    }

    [Fact]
    public void RejectsMalformedKeysAndValues()
    {
        Assert.Throws<ArgumentException>(() => new AesEncryption("no-delimiter"));
        // The key needs exactly one ':', so both none and two are refused.
        Assert.Throws<ArgumentException>(() => new AesEncryption("a:b:c"));
        Assert.Throws<FormatException>(() => new AesEncryption("k:key").Decrypt("not encrypted"));
    }
}
