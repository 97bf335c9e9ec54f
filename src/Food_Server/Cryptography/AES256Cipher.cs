/*
 * Turns strings into Base64 ciphertext and back with Rijndael, using 256-bit blocks, zero padding
 * and a key and IV that are fixed for the whole process. No randomness is involved, so equal
 * inputs always give equal ciphertext. Program relies on that when it compares a stored value with
 * a freshly encrypted one. Encrypt logs a failure and returns null, while Decrypt logs it and
 * rethrows.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Food_Server.Cryptography
{
    public class AES256Cipher
    {
        /// <summary>
        /// Shared by every instance and every call; changing these bytes makes all previously
        /// stored ciphertext (such as the licence key in config.ini) undecryptable and unequal to
        /// new output.
        /// </summary>
        private static byte[] rijnKey = Encoding.UTF8.GetBytes("abcdefghijklmnop");
        private static byte[] rijnIV = Encoding.UTF8.GetBytes("12345678");

        public AES256Cipher()
        {
        }

        public string Encrypt(string InputText)
        {
            if(InputText == null)
            {
                throw new ArgumentNullException();
            }

            string Result = null;

            RijndaelManaged RijndaelCipher = new RijndaelManaged();
            RijndaelCipher.Mode = CipherMode.ECB;
            RijndaelCipher.Padding = PaddingMode.Zeros;
            // A 256-bit block is 32 bytes, so zero padding rounds the UTF-8 bytes up to a multiple
            // of 32. For example, "ABC" becomes one 32-byte block and 44 Base64 characters.
            RijndaelCipher.BlockSize = 256;

            try
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // RijndaelManaged 내장 메서드 이용 Encryptor 생성
                    using (ICryptoTransform encryptor = RijndaelCipher.CreateEncryptor(rijnKey, rijnIV))
                    {
                        // 암호화 스트림 생성
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                        {
                            // The plaintext reaches the cipher only as these usings close.
                            // StreamWriter flushes into the CryptoStream, which then writes the
                            // final padded block. The ToArray below must come after them, and
                            // MemoryStream.ToArray still works once the stream is closed.
                            using (StreamWriter streamWriter = new StreamWriter(cryptoStream))
                            {
                                // 스트림에 문자열 작성(암호화 작업 수행)
                                streamWriter.Write(InputText);
                            }
                        }    // 객체 닫기
                    }

                    // 암호화된 문자열 반환
                    Result = Convert.ToBase64String(memoryStream.ToArray());
                }
            }
            catch(Exception ex)
            {
                // Failures are swallowed here, so callers get null instead of an exception.
                Console.WriteLine(ex.Message);
            }
            finally
            {
                // Runs on both success and failure, releasing the cipher object's key material.
                RijndaelCipher.Clear();
            }

            return Result;
        }

        public string Decrypt(string InputText)
        {
            if(InputText == null)
            {
                throw new ArgumentNullException();
            }

            string Result = null;

            RijndaelManaged RijndaelCipher = new RijndaelManaged();
            RijndaelCipher.Mode = CipherMode.ECB;
            RijndaelCipher.Padding = PaddingMode.Zeros;
            RijndaelCipher.BlockSize = 256;

            try
            {
                // Convert.FromBase64String throws FormatException on malformed input, and the
                // catch below rethrows it.
                using (MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(InputText)))
                {
                    // RijndaelManaged 내장 메서드 이용 Decryptor 생성
                    using (ICryptoTransform decryptor = RijndaelCipher.CreateDecryptor(rijnKey, rijnIV))
                    {
                        // 복호화 스트림 생성
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                        {
                            using (StreamReader streamReader = new StreamReader(cryptoStream))
                            {
                                // 복호화 수행 스트림 데이터 읽기 (PaddingMode.Zeros 로 채운 0 제거)
                                Result = streamReader.ReadToEnd().TrimEnd('\0');
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // 잘못된 Base64 나 손상된 암호문은 null 이 아니라 예외로 호출자에게 알린다.
                Console.WriteLine(ex.Message);
                throw;
            }
            finally
            {
                // Runs before the rethrow as well as after a normal read.
                RijndaelCipher.Clear();
            }
            return Result;
        }
    }
}
