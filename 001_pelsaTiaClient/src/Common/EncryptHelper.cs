/*
 * Encrypts and decrypts strings with AES-256 in CBC mode with PKCS7 padding under one static key.
 * The key must encode to exactly 32 UTF-8 bytes, or both methods throw ArgumentException.
 * Encryption draws a fresh random IV on every call and returns Base64 of the IV followed by the
 * ciphertext; decryption splits that layout back apart, so only AESEncrypt output made with the
 * same key decrypts. Empty input yields an empty string in both directions, and cryptographic
 * failures are rethrown wrapped.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace pelsaTia.Client.Common
{
    /// <summary>
    /// 加解密工具类（AES 算法，CBC 模式，PKCS7 填充）
    /// </summary>
    public class EncryptHelper
    {
        private const int KeySize = 256; // AES密钥长度（256位，最高的安全级别）

        private const CipherMode CipherModeType = CipherMode.CBC;
        private const PaddingMode PaddingModeType = PaddingMode.PKCS7;
        /// <summary>
        /// Read by both methods; changing it means earlier ciphertexts no longer decrypt to their
        /// plaintext.
        /// </summary>
        private static string key = "YOUR_32_BYTE_AES_KEY_PLACEHOLDER";

        /// <summary>
        /// AES加密（返回Base64格式的加密字符串）
        /// </summary>
        /// <param name="plainText">待加密的明文字符串</param>
        /// <returns>Base64格式的加密字符串</returns>
        /// <exception cref="ArgumentException">密钥无效时抛出</exception>
        public static string AESEncrypt(string plainText)
        {
            // 1. 空值校验（明文、密钥不能为null或空字符串）
            if (string.IsNullOrEmpty(plainText))
            {
                return ""; // 提前返回空字符串
            }
            if (string.IsNullOrEmpty(key))
            {
                return "";
            }

            // 2. 密钥字节数组（UTF-8编码）+ 长度校验
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            // Length is measured in bytes, not characters, so a non-ASCII character counts as two
            // or more of the 32.
            int requiredKeyByteLength = KeySize / 8; // 256/8=32字节（1字节=8位）
            if (keyBytes.Length != requiredKeyByteLength)
            {
                throw new ArgumentException(
                    $"密钥长度不合法，{KeySize}位AES密钥需{requiredKeyByteLength}个UTF-8字符",
                    nameof(key)
                );
            }

            // 3. 初始化AES加密器
            using var aes = Aes.Create();
            aes.KeySize = KeySize;
            aes.Key = keyBytes;
            aes.Mode = EncryptHelper.CipherModeType;
            aes.Padding = EncryptHelper.PaddingModeType;

            // 自动生成安全的16字节随机IV，并获取（后续拼接到密文头部）
            aes.GenerateIV();
            // A new IV on each call means encrypting the same text twice gives different output.
            var iv = aes.IV; // IV（明文）

            // 4. 执行加密 + 拼接IV+密文
            try
            {
                // 用流容器工具类加密明文
                var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                using var memoryStream = new System.IO.MemoryStream();
                // The writer and the crypto stream must be disposed before ToArray, because
                // disposing flushes the final padded block; reading earlier would lose it.
                using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                using (var streamWriter = new System.IO.StreamWriter(cryptoStream))
                {
                    streamWriter.Write(plainText);
                }
                var encryptedBytes = memoryStream.ToArray(); // 取加密后的密文

                // 拼接IV+密文（格式：[16字节IV] + [密文字节]）
                var resultBytes = new byte[iv.Length + encryptedBytes.Length];
                // Example: abc is 3 bytes, padded to one 16-byte block; with the 16-byte IV that
                // makes 32 bytes, which Base64 turns into 44 characters. A 16-byte text gets a
                // full extra padding block, giving 48 bytes and 64 characters.
                Buffer.BlockCopy(iv, 0, resultBytes, 0, iv.Length); // 拷贝IV到开头
                Buffer.BlockCopy(encryptedBytes, 0, resultBytes, iv.Length, encryptedBytes.Length); // 拷贝密文

                return Convert.ToBase64String(resultBytes); // 最终转成Base64字符串返回
            }
            catch (CryptographicException ex)
            {
                // Only CryptographicException is wrapped; other failures propagate unchanged.
                throw new Exception("AES加密失败", ex);
            }
        }

        /// <summary>
        /// AES解密（传入Base64格式的加密字符串，返回明文）
        /// </summary>
        /// <param name="cipherTextBase64">Base64格式的加密字符串</param>
        /// <returns>解密后的明文字符串</returns>
        /// <exception cref="ArgumentException">密钥/密文格式无效时抛出</exception>
        public static string AESDecrypt(string cipherTextBase64)
        {
            // 1. 空值校验（密文、密钥不能为null或空字符串）
            if (string.IsNullOrEmpty(cipherTextBase64))
            {
                return "";

            }
            if (string.IsNullOrEmpty(key))
            {
                return "";
            }

            // 2. 密钥字节数组（UTF-8编码）+ 长度校验
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            int requiredKeyByteLength = KeySize / 8;
            if (keyBytes.Length != requiredKeyByteLength)
            {
                throw new ArgumentException(
                    $"密钥长度不合法，{KeySize}位AES密钥需{requiredKeyByteLength}个UTF-8字符",
                    nameof(key)
                );
            }

            string? decryptedText = null; // 存储解密结果（默认null，返回前必赋值）
            try
            {
                // 3. Base64字符串→字节数组 + 拆分IV+密文
                byte[] cipherBytes = Convert.FromBase64String(cipherTextBase64);
                int ivLength = 16; // AES固定IV长度：16字节
                // This ArgumentException is not caught by the handlers below and reaches the
                // caller as is.
                if (cipherBytes.Length < ivLength)
                {
                    throw new ArgumentException("密文格式错误，长度不足", nameof(cipherTextBase64));
                }
                // 拆分IV（头部16字节）和实际密文（剩余字节）
                byte[] iv = new byte[ivLength];
                byte[] actualCipherBytes = new byte[cipherBytes.Length - ivLength];
                Buffer.BlockCopy(cipherBytes, 0, iv, 0, ivLength); // 拷贝IV
                Buffer.BlockCopy(cipherBytes, ivLength, actualCipherBytes, 0, actualCipherBytes.Length); // 拷贝密文

                // 4. 初始化解密器+执行解密
                using var aes = Aes.Create();
                aes.KeySize = KeySize;
                aes.Key = keyBytes;
                // The IV comes from the first 16 bytes of the input, matching the layout
                // AESEncrypt writes.
                aes.IV = iv;
                aes.Mode = EncryptHelper.CipherModeType;
                aes.Padding = EncryptHelper.PaddingModeType;

                // 用流容器工具类解密实际密文
                var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                using var memoryStream = new System.IO.MemoryStream(actualCipherBytes);
                using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                using (var streamReader = new System.IO.StreamReader(cryptoStream))
                {
                    // StreamReader decodes the bytes as UTF-8 by default, the same encoding
                    // StreamWriter used during encryption.
                    decryptedText = streamReader.ReadToEnd();
                }
            }
            catch (FormatException ex)
            {
                // 密文非Base64格式，属于参数问题，抛ArgumentException
                throw new ArgumentException("密文格式错误，非有效的Base64字符串", nameof(cipherTextBase64), ex);
            }
            catch (CryptographicException ex)
            {
                // 密钥错误/密文被篡改
                throw new Exception("AES解密失败（密钥错误或密文被篡改）", ex);
            }

            return decryptedText;
        }
    }

}
