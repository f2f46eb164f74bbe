/*
 * Holds the connection and sign-in settings for one server: address, port and HTTPS choice, an
 * optional proxy with its own credentials and domain, the user's credentials, culture and a test
 * flag. The constructor copies each argument into a public field unchanged, except serverPort,
 * which it truncates.
 */
namespace BELLERO.Client.Common
{
    public class ClientLogin
    {
        public string serverAddress;
        public string serverIPAdressTextBox;
        public decimal serverPort;
        public bool useHttps;
        public bool useProxy;
        public bool useCredentials;
        public string proxyDomain;
        public bool untrusted_cert;
        public string userName;
        public string password;
        public string proxy;

        /// <summary>
        /// A separate port from serverPort, and unlike serverPort it is stored exactly as passed,
        /// so a value of 8080.5 stays 8080.5 here.
        /// </summary>
        public decimal port;
        public string proxyUserName;
        public string proxyPassword;
        public Culture culture;
        public bool testConfig;

        /// <summary>
        /// testConfig defaults to false, so callers that leave it out build an ordinary login;
        /// every other argument is required, and none is checked for null or range.
        /// </summary>
        public ClientLogin(string serverAddress, string serverIPAdressTextBox, decimal serverPort, bool useHttps, bool useProxy, bool useCredentials, string proxyDomain, bool untrusted_cert, string userName, string password, 
            string proxy, decimal port, string proxyUserName, string proxyPassword, Culture culture, bool testConfig = false)
        {
            this.serverAddress = serverAddress;
            this.serverIPAdressTextBox = serverIPAdressTextBox;
            // JSON carries a decimal as 1234.0; the port goes into the server URL as 1234
            this.serverPort = decimal.Truncate(serverPort);
            this.useHttps = useHttps;
            this.useProxy = useProxy;
            this.useCredentials = useCredentials;
            this.proxyDomain = proxyDomain;
            this.untrusted_cert = untrusted_cert;
            this.userName = userName;
            this.password = password;
            this.proxy = proxy;

            this.port = port;
            this.proxyUserName = proxyUserName;
            this.proxyPassword = proxyPassword;
            this.culture = culture;
            this.testConfig = testConfig;
        }
    }
}
