/*
 * Tests the shared client library in the test process, with settings kept under TestEnvironment's
 * home folder. The tests cover three things: settings saved and loaded with an encrypted password
 * (the upgrader's own Configurator reads the same file), validation in the Config constructor, and
 * how server errors and HTTP statuses turn into exceptions and dialogs. The dialog checks run
 * Error.HandleException on an STA thread through RunUntilDialog, which polls for the first visible
 * form, hands it to a reader and closes it. HttpError supplies real WebExceptions by answering one
 * request from a local HttpListener with the wanted status.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using BELLERO.Client.Common;
using Xunit;

namespace BELLERO.Tests
{
    public class CommonTests
    {
        /// <summary>
        /// Only the URL, the user (passed twice) and the password vary; culture is fixed at
        /// "it-IT". The constructor validates, so bad input throws right here.
        /// </summary>
        internal static Config NewConfig(string url, string user, string password)
        {
            return new Config(url, false, false, null, user, user, password, false, null, 0, false, null, null, null,
                "it-IT", "000000", false, true, true, false, false, 0, false, false, false, true, false);
        }

        [Fact]
        public void SettingsRoundTripKeepsTheAccountAndTheEncryptedPassword()
        {
            // The password goes in already encrypted; the next check proves the plain text never
            // reaches the settings file.
            Config config = NewConfig("http://127.0.0.1:1/orchestrator", "Alice@Example.com", CommonUtil.EncryptString("s3cret"));
            config.id = "user-1";
            Configurator.Save(config);

            Assert.DoesNotContain("s3cret", File.ReadAllText(Common.configfile_path));
            Config loaded = Configurator.Load();
            // The trailing slash is added on load, and the email comes back lower-cased while the
            // upgrader's user_name keeps the original case.
            Assert.Equal("http://127.0.0.1:1/orchestrator/", loaded.baseURI.ToString());
            Assert.Equal("alice@example.com", loaded.email);
            Assert.Equal("it-IT", loaded.culture.GetName());
            Assert.Equal("s3cret", CommonUtil.DecryptString(loaded.password));
            Assert.True(Configurator.isAuthenticated());
            Assert.Equal("user-1", Configurator.ActiveUserProfile.userId);

            // The upgrader reads the same file with its own Config and decryption.
            Assert.Equal("Alice@Example.com", BELLERO.Upgrade.Configurator.config.user_name);
            Assert.Equal("s3cret", BELLERO.Upgrade.Configurator.DecryptString(BELLERO.Upgrade.Configurator.config.password));

            // After the reset, Load still returns a Config, but with a null baseURI, and the user
            // counts as unauthenticated.
            Configurator.ResetConfig();
            Assert.False(Configurator.isAuthenticated());
            Assert.Null(Configurator.Load().baseURI);
        }

        /// <summary>
        /// The first row fails on the empty user; the others fail on an ftp scheme, an empty URL
        /// and an unparseable URL.
        /// </summary>
        [Theory]
        [InlineData("http://host/orchestrator", "", "x", "VALIDATION_MISSING_PARM")]
        [InlineData("ftp://host/orchestrator", "a@b.c", "x", "VALIDATION_SERVER_URL")]
        [InlineData("", "a@b.c", "x", "VALIDATION_SERVER_URL")]
        [InlineData("not a url", "a@b.c", "x", "VALIDATION_SERVER_URL")]
        public void ConfigRefusesMissingCredentialsAndBadServerUrls(string url, string user, string password, string key)
        {
            LanlerioException e = Assert.Throws<LanlerioException>(() => NewConfig(url, user, password));
            // Expected text is looked up by resource key, so the test follows whatever culture the
            // resources resolve to.
            Assert.Equal(Strings.ResourceManager.GetString(key), e.Message);
        }

        [Fact]
        public void ServerErrorTextForAMissingViewBecomesItsOwnException()
        {
            // Only SSS_ERROR text equal to ERROR_MISSING_VIEW yields the subclass. xUnit's
            // Assert.Throws matches the exact type, so the next line also proves other text gives
            // the base exception with that text as Message.
            Assert.Throws<LanlerioMissingViewException>(() => Error.DeserializeException("{\"SSS_ERROR\":\"" + Strings.ERROR_MISSING_VIEW + "\"}"));
            LanlerioException other = Assert.Throws<LanlerioException>(() => Error.DeserializeException("{\"SSS_ERROR\":\"Quota\"}"));
            Assert.Equal("Quota", other.Message);
        }

        /// <summary>
        /// Unlisted statuses fall back to generic texts: 404 to GENERIC_COMM_ERROR and 500 to
        /// GENERIC_NEW_ERROR.
        /// </summary>
        [Theory]
        [InlineData(474, "TOO_MANY_USER_ERROR")]
        [InlineData(462, "DATA_TABLE_MISSED_COMM_ERROR")]
        [InlineData(401, "UNAUTH_COMM_ERROR")]
        [InlineData(404, "GENERIC_COMM_ERROR")]
        [InlineData(500, "GENERIC_NEW_ERROR")]
        public void HttpErrorsAreShownWithTheirMessage(int status, string key)
        {
            Assert.Equal(Strings.ResourceManager.GetString(key), ShownMessage(() => Error.HandleException(HttpError(status))));
        }

        [Fact]
        public void ASendFailureIsShownAsACommunicationError()
        {
            // A failure to send, raised as a LanlerioException with SENDING_REQUEST_ERROR, is
            // shown to the user as the generic communication message.
            Assert.Equal(Strings.GENERIC_COMM_ERROR, ShownMessage(() => Error.HandleException(new LanlerioException(Strings.SENDING_REQUEST_ERROR))));
        }

        [Fact]
        public void PendingRegistrationOpensItsOwnDialog()
        {
            Form shown = null;
            // Status 425 opens PendingRegistrationForm instead of the message dialog that
            // ShownMessage reads.
            RunUntilDialog(() => Error.HandleException(HttpError(425)), form => shown = form);
            Assert.IsType<PendingRegistrationForm>(shown);
        }

        /// <summary>
        /// A WebException with a real response of the given status, from a listener on this machine.
        /// </summary>
        private static WebException HttpError(int status)
        {
            HttpListener listener = new HttpListener();
            int port = TestEnvironment.FreePort();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // The callback answers exactly one request, with the status and an empty body.
            listener.BeginGetContext(ar =>
            {
                HttpListenerContext context = listener.EndGetContext(ar);
                context.Response.StatusCode = status;
                context.Response.Close();
            }, null);
            try
            {
                // An error status makes GetResponse throw WebException, which is the value
                // returned.
                WebRequest.Create("http://127.0.0.1:" + port + "/").GetResponse();
                // Reached only if the request succeeded, so the test fails loudly instead of
                // getting null.
                throw new InvalidOperationException("no error");
            }
            catch (WebException e)
            {
                return e;
            }
            finally
            {
                listener.Close();
            }
        }

        private static string ShownMessage(Action handle)
        {
            string text = null;
            // Reads the private msgbox_text field of whichever dialog opens. If none opens, text
            // stays null and the caller's comparison fails.
            RunUntilDialog(handle, form => text = (string)form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form));
            return text;
        }

        /// <summary>
        /// Runs handle on a UI thread, hands the dialog it opens to read, and closes it.
        /// </summary>
        private static void RunUntilDialog(Action handle, Action<Form> read)
        {
            Thread ui = new Thread(() =>
            {
                // A Windows Forms timer ticks on this thread's message loop, so ticks arrive while
                // the dialog opened by handle is running it.
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
                    if (form != null)
                    {
                        // Stopped before reading so that read and Close run once even if another
                        // tick is queued.
                        timer.Stop();
                        read(form);
                        // Closing the dialog lets handle return, and then the thread ends.
                        form.Close();
                    }
                };
                timer.Start();
                handle();
                timer.Dispose();
            });
            // Windows Forms dialogs need a single-threaded apartment.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Bounds the wait at 20 seconds for a dialog that never closes.
            Assert.True(ui.Join(20000), "the dialog was not closed");
        }
    }
}
