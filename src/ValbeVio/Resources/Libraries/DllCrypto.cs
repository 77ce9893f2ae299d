/*
 * Encrypts and decrypts whole byte arrays with AES, using the caller's key and IV and the Aes
 * defaults of CBC mode and PKCS7 padding. Decrypt reverses Encrypt only when given the same key
 * and IV.
 */
using System.IO;
using System.Security.Cryptography;

namespace Talrovel.Resources.Libraries;

public class DllCrypto
{
    public static byte[] Encrypt(byte[] data, byte[] key, byte[] iv)
    {
        using Aes myAes = Aes.Create("Aes") ?? throw new Exception("クラスのインスタンス生成に失敗しました。");

        // The setters reject a key that is not 16, 24 or 32 bytes long and an IV that is not 16
        // bytes long.
        myAes.Key = key;
        myAes.IV = iv;

        using var msEncrypt = new MemoryStream();
        using var csEncrypt = new CryptoStream(msEncrypt, myAes.CreateEncryptor(), CryptoStreamMode.Write);
        csEncrypt.Write(data, 0, data.Length);
        // Until FlushFinalBlock runs, the last block is held back and no padding is added, so
        // ToArray must come after it.
        csEncrypt.FlushFinalBlock();

        return msEncrypt.ToArray();
    }

    public static byte[] Decrypt(byte[] data, byte[] key, byte[] iv)
    {
        using Aes myAes = Aes.Create("Aes") ?? throw new Exception("クラスのインスタンス生成に失敗しました。");
        // 与えた情報を格納する
        myAes.Key = key;
        myAes.IV = iv;

        using var msDecrypt = new MemoryStream();
        using var csDecrypt = new CryptoStream(msDecrypt, myAes.CreateDecryptor(), CryptoStreamMode.Write);
        csDecrypt.Write(data, 0, data.Length);
        // This removes the padding; a wrong key or IV usually shows up here as a
        // CryptographicException.
        csDecrypt.FlushFinalBlock();

        return msDecrypt.ToArray();
    }
}
