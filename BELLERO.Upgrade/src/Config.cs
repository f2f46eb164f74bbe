/*
 * Holds the connection settings for the upgrade request: server address, login, and an optional
 * proxy with its own login. The constructor starts every field empty or off, except
 * untrusted_cert, which takes a default from Configurator. IsComplete tells whether the server
 * fields are enough to connect.
 */
using System;

namespace BELLERO.Upgrade
{
    public class Config
    {

        public Uri baseURI { get; set; }

        public bool untrusted_cert { get; set; }

        public bool httpProtocol { get; set; }

        public String id { get; set; }

        public String user_name { get; set; }

        /// <summary>
        /// Passed through Configurator.DecryptString before it is sent, so it holds the form that
        /// method expects.
        /// </summary>
        public String password { get; set; }

        public bool useProxy { get; set; }

        public String proxy { get; set; }

        public int port { get; set; }

        public bool useCredentials { get; set; }

        public String proxy_user_name { get; set; }

        public String proxy_password { get; set; }

        public String proxy_domain { get; set; }

        public Config()
        {
            baseURI = null;
            untrusted_cert = Configurator.defaulUntrustedCert;
            id = null;
            user_name = null;
            password = null;

            useProxy = false;
            proxy = null;
            port = 0;

            useCredentials = false;
            proxy_user_name = null;
            proxy_password = null;
            proxy_domain = null;
        }

        /**
         * Returns true if all the necessary fields for connection are not empty.
         */
        public bool IsComplete()
        {
            // Only user_name is also checked against the empty string, so a password of "" still
            // counts as complete.
            if (baseURI != null && user_name != null && user_name != "" && password != null)
            {
                return true;
            }
            else return false;
        }

    }
}
