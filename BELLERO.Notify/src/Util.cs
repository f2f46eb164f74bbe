using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BELLERO.Client.Common;
using log4net;
using Newtonsoft.Json;

namespace BELLERO.Notify
{
    /// <summary>
    /// The user's key pair and the envelope of every pushed file. The private key stays in
    /// privateKey.xml in the user's folder; the public one is sent to the orchestrator.
    /// An encrypted file is AES encrypted, its AES key RSA encrypted once per recipient.
    /// </summary>
    public static class Util
    {
        private static readonly ILog log = Logger.getLogger();

        public class PublicKeysResponse
        {
            public List<PublicKey> publicKeys;
        }

        public class PublicKey
        {
            public string userMail;
            public string key;
        }

        public enum SymmetricAlgorithmEnum
        {
            NONE, AES
        }

        /// <summary>
        /// keys: the data key encrypted for each recipient mail (null when not encrypted); data:
        /// the text, or base64 of IV and cipher text.
        /// </summary>
        public class DataEncrypt
        {
            public bool honey_ballooning;
            public Dictionary<string, string> keys;
            public string data;
            public SymmetricAlgorithmEnum algorithm;

            public DataEncrypt(bool honey_ballooning, Dictionary<string, string> keys, string data, SymmetricAlgorithmEnum algorithm)
            {
                this.honey_ballooning = honey_ballooning;
                this.keys = keys;
                this.data = data;
                this.algorithm = algorithm;
            }
        }

        private static string PrivateKeyPath()
        {
            return Path.Combine(FileUtil.UserFolder(), "privateKey.xml");
        }

        private static string MyMail()
        {
            return (Configurator.config.email ?? Configurator.config.user_name ?? "").ToLower();
        }

        /// <summary>
        /// The envelope (JSON of a DataEncrypt) for the recipients' keys and the sender's own.
        /// </summary>
        public static string Encrypt(string text, PublicKeysResponse publicKeys)
        {
            using (var aes = Aes.Create())
            {
                var keys = new Dictionary<string, string>();
                var recipients = new List<PublicKey>(publicKeys?.publicKeys ?? new List<PublicKey>());
                if (File.Exists(PrivateKeyPath()))
                {
                    recipients.Add(new PublicKey { userMail = MyMail(), key = File.ReadAllText(PrivateKeyPath()) });
                }
                foreach (PublicKey recipient in recipients)
                {
                    using (var rsa = new RSACryptoServiceProvider())
                    {
                        rsa.FromXmlString(recipient.key);
                        keys[recipient.userMail.ToLower()] = Convert.ToBase64String(rsa.Encrypt(aes.Key, true));
                    }
                }
                byte[] plain = Encoding.UTF8.GetBytes(text ?? "");
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                byte[] data = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(data, 0);
                cipher.CopyTo(data, aes.IV.Length);
                return JsonConvert.SerializeObject(new DataEncrypt(false, keys, Convert.ToBase64String(data), SymmetricAlgorithmEnum.AES));
            }
        }

        /// <summary>
        /// The text of a file as the view server keeps it (base64 of a DataEncrypt).
        /// </summary>
        public static string Decrypt(string blobData)
        {
            if (blobData == null)
                return null;
            DataEncrypt envelope = JsonConvert.DeserializeObject<DataEncrypt>(Encoding.UTF8.GetString(Convert.FromBase64String(blobData)));
            if (envelope.algorithm == SymmetricAlgorithmEnum.NONE)
                return envelope.data;

            string myKey;
            if (envelope.keys == null || !envelope.keys.TryGetValue(MyMail(), out myKey))
                throw new LanlerioException(Strings.NULL_KEY_ERROR);
            using (var rsa = new RSACryptoServiceProvider())
            using (var aes = Aes.Create())
            {
                rsa.FromXmlString(File.ReadAllText(PrivateKeyPath()));
                aes.Key = rsa.Decrypt(Convert.FromBase64String(myKey), true);
                byte[] data = Convert.FromBase64String(envelope.data);
                byte[] iv = new byte[aes.IV.Length];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
            }
        }

        /// <summary>
        /// Makes the user's key pair when it has none, and sends the public key.
        /// </summary>
        public static bool GenerateKey()
        {
            try
            {
                if (!File.Exists(PrivateKeyPath()))
                {
                    using (var rsa = new RSACryptoServiceProvider(1024))
                    {
                        File.WriteAllText(PrivateKeyPath(), rsa.ToXmlString(true));
                    }
                }
                return SendPublicKey();
            }
            catch (Exception e)
            {
                log.Error("Exception in GenerateKey", e);
                return false;
            }
        }

        /// <summary>
        /// Takes the private key file the user chose (privateKey.xml exported elsewhere) as this
        /// user's key.
        /// </summary>
        public static bool UpdateKey(string path)
        {
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(File.ReadAllText(path));
                    File.WriteAllText(PrivateKeyPath(), rsa.ToXmlString(true));
                }
                return SendPublicKey();
            }
            catch (Exception e)
            {
                log.Error("Exception in UpdateKey", e);
                return false;
            }
        }

        private static bool SendPublicKey()
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(File.ReadAllText(PrivateKeyPath()));
                long new_ts = 0;
                Net.doPostUTF8(Net.orchestrator, "keyMgmt/setKey", true, JsonConvert.SerializeObject(new PublicKey { userMail = MyMail(), key = rsa.ToXmlString(false) }), ref new_ts, false);
                return true;
            }
        }
    }
}
