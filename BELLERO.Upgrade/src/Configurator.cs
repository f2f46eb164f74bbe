using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace BELLERO.Upgrade
{
    /// <summary>
    /// The upgrader's view of the settings file that the client writes: the server, the account
    /// and the proxy of the active configuration.
    /// </summary>
    public static class Configurator
    {
        public enum ClientInstance
        {
            JARVIS, WWW, INTERNAL, RELEASE
        }

        public const ClientInstance clientType = ClientInstance.WWW;
        public const bool defaulUntrustedCert = false;

        public delegate void MenuInvalidateDelegateType();
        public static MenuInvalidateDelegateType menuInvalidateDelegate;

        private static readonly string configfile_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SpreadSheetSpace.2.0.config");
        private static readonly string secret = "CHANGEME";

        /// <summary>
        /// Read from the settings file at each use, so a login made after the start is seen;
        /// an empty Config when there is no file.
        /// </summary>
        public static Config config
        {
            get
            {
                if (!File.Exists(configfile_path))
                    return new Config();
                return JsonConvert.DeserializeObject<Config>(File.ReadAllText(configfile_path)) ?? new Config();
            }
        }

        /// <summary>
        /// Decrypts a password stored by the client (DES with the client's shared secret, one line).
        /// </summary>
        public static string DecryptString(string data)
        {
            if (data == null || data == "") return data;
            DESCryptoServiceProvider provider = new DESCryptoServiceProvider();
            provider.Key = Encoding.ASCII.GetBytes(secret);
            provider.IV = Encoding.ASCII.GetBytes(secret);
            using (StreamReader reader = new StreamReader(new CryptoStream(new MemoryStream(Convert.FromBase64String(data)), provider.CreateDecryptor(), CryptoStreamMode.Read)))
            {
                return reader.ReadLine();
            }
        }
    }
}
