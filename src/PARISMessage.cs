/*
 * PARISMessage is the envelope that a request and its answer both travel in, written either as XML
 * through SerializeObject or as bytes through SerializeObjectBinary. EncryptMe and DecryptMe
 * replace its five payload fields in place and set IsEncrypted to match. MessageId, Command, the
 * type names and IsBinary stay readable either way. IEntityBase declares no members and only marks
 * the entity classes.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace PARISMessage.Model
{
    public interface IEntityBase
    {
    }
}

namespace PARISMessage
{
    [Serializable]
    public class PARISMessage
    {
        /// <summary>
        /// Aes accepts only keys of 16, 24 or 32 bytes; these 32 ASCII bytes select AES-256.
        /// </summary>
        static readonly byte[] SharedKey = Encoding.ASCII.GetBytes("PARISMessage shared AES key 2026");

        public String MessageId { get; set; }
        public String Command { get; set; }
        public String RequestValueType { get; set; }
        public String RequestSingleElementType { get; set; }
        public byte[] SerialzedNHQuery { get; set; }
        public Boolean IsBinary { get; set; }
        public String ParameterString { get; set; }
        public byte[] ParameterBinary { get; set; }
        public String ReturnValue { get; set; }
        public byte[] ReturnValueBinary { get; set; }
        public Boolean IsEncrypted { get; set; }

        public void EncryptMe()
        {
            Crypt(true);
        }

        public void DecryptMe()
        {
            Crypt(false);
        }

        /// <summary>
        /// Neither EncryptMe nor DecryptMe reads IsEncrypted first, so the caller decides which one
        /// applies; the flag only records the last call.
        /// </summary>
        void Crypt(Boolean encrypt)
        {
            SerialzedNHQuery = Crypt(SerialzedNHQuery, encrypt);
            ParameterBinary = Crypt(ParameterBinary, encrypt);
            ReturnValueBinary = Crypt(ReturnValueBinary, encrypt);
            ParameterString = Crypt(ParameterString, encrypt);
            ReturnValue = Crypt(ReturnValue, encrypt);
            IsEncrypted = encrypt;
        }

        /// <summary>
        /// Strings go through UTF-8 and then Base64, so the cipher fits back into a string field
        /// and into XML. For example, "secret" (6 bytes) pads to one 16-byte block; with the
        /// 16-byte IV that makes 32 bytes, or 44 Base64 characters.
        /// </summary>
        static String Crypt(String text, Boolean encrypt)
        {
            if (text == null)
            {
                return null;
            }
            return encrypt ? Convert.ToBase64String(Crypt(Encoding.UTF8.GetBytes(text), true)) : Encoding.UTF8.GetString(Crypt(Convert.FromBase64String(text), false));
        }

        // AES-CBC with the shared key; the random IV is sent ahead of the cipher text.
        static byte[] Crypt(byte[] data, Boolean encrypt)
        {
            if (data == null)
            {
                return null;
            }
            // Aes.Create defaults to CBC with PKCS7 padding, so the cipher is the data rounded up
            // to the next 16 bytes, with one whole extra block when the length is already a
            // multiple of 16. For example, 3 bytes give a 16-byte cipher and a 32-byte result.
            using (Aes aes = Aes.Create())
            {
                aes.Key = SharedKey;
                if (encrypt)
                {
                    // A fresh IV on each call makes the same plaintext encrypt to different bytes
                    // each time.
                    aes.GenerateIV();
                    using (ICryptoTransform transform = aes.CreateEncryptor())
                    {
                        byte[] cipher = transform.TransformFinalBlock(data, 0, data.Length);
                        byte[] result = new byte[aes.IV.Length + cipher.Length];
                        Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
                        Buffer.BlockCopy(cipher, 0, result, aes.IV.Length, cipher.Length);
                        return result;
                    }
                }
                // On decryption, the first BlockSize/8 = 16 bytes are the IV that encryption put
                // in front, and only the bytes after them are deciphered.
                byte[] iv = new byte[aes.BlockSize / 8];
                Buffer.BlockCopy(data, 0, iv, 0, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform transform = aes.CreateDecryptor())
                {
                    return transform.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                }
            }
        }
    }

    public static class Utility
    {
        /// <summary>
        /// A null value gives null here, and DeserializeObjectFromBinary turns null back into
        /// default(T), so an empty field makes the round trip.
        /// </summary>
        public static byte[] SerializeObjectBinary(Object value)
        {
            if (value == null)
            {
                return null;
            }
            using (MemoryStream stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, value);
                return stream.ToArray();
            }
        }

        public static T DeserializeObjectFromBinary<T>(byte[] data)
        {
            if (data == null)
            {
                return default(T);
            }
            using (MemoryStream stream = new MemoryStream(data))
            {
                // The cast throws InvalidCastException if the bytes hold an object of another
                // type.
                return (T)new BinaryFormatter().Deserialize(stream);
            }
        }

        /// <summary>
        /// XmlSerializer is built for the static type T, not for the runtime type of value.
        /// </summary>
        public static String SerializeObject<T>(T value)
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T DeserializeObject<T>(String xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
