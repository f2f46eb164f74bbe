/*
 * Turns server error JSON and caught exceptions into what the user sees, and defines exception
 * types that each carry a fixed text from Strings. Both JSON helpers read an object whose
 * SSS_ERROR property holds the server text; DeserializeException always throws, while
 * GetMessageException returns the parsed object. HandleException picks one message by testing the
 * exception type and then the HTTP status of a WebException, in a fixed order where the first
 * match wins. It then shows a message box, or a registration dialog for one status. Each call also
 * resets the shared static eventMask.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using System.Windows.Forms;

namespace BELLERO.Client.Common
{
    public class Error
    {
        public class ErrorMessage
        {
            public string SSS_ERROR;
            /// <summary>
            /// This class has no parameterless constructor, so Json.NET builds it through this
            /// constructor, matching the JSON property SSS_ERROR to the parameter by name.
            /// </summary>
            public ErrorMessage(string SSS_ERROR)
            {
                this.SSS_ERROR = SSS_ERROR;
            }
        }


        /// <summary>
        /// This flag is static and public, so one value is shared by all callers in the process.
        /// </summary>
        public static Boolean eventMask = false;

        /// <summary>
        /// The server encodes line breaks as the $CRLF$ token; this converts them to Windows line
        /// endings for display.
        /// </summary>
        public static string NewlineEscape(string s)
        {
            // Replace swaps every occurrence, so "a$CRLF$b" becomes "a", CR, LF, "b"; a null s
            // throws NullReferenceException.
            return s.Replace("$CRLF$", "\r\n");
        }


        /// <summary>
        /// Always throws. A missing-view message becomes its own exception type so callers can
        /// catch it separately; any other message becomes a generic LanlerioException carrying the
        /// server text.
        /// </summary>
        public static void DeserializeException(string exception)
        {
            ErrorMessage result;
            // Malformed JSON makes Json.NET throw here, before any Lanlerio exception is built.
            result = JsonConvert.DeserializeObject<ErrorMessage>(exception);
            // This is an exact, case-sensitive comparison. Only text equal to the missing-view
            // message maps to LanlerioMissingViewException, and that exception's own message is
            // the same string.
            if (result.SSS_ERROR == Strings.ERROR_MISSING_VIEW)
            {
                throw new LanlerioMissingViewException();
            }
            // Reached for every other server text, which becomes the message of a plain
            // LanlerioException.
            throw new LanlerioException(result.SSS_ERROR);
        }

        /// <summary>
        /// Parses the same way as DeserializeException, but hands the object back so the caller can
        /// read SSS_ERROR without an exception being thrown.
        /// </summary>
        public static ErrorMessage GetMessageException(string exception)
        {
            ErrorMessage result;
            result = JsonConvert.DeserializeObject<ErrorMessage>(exception);
            return result;
        }


        /// <summary>
        /// Turns an exception into a user-facing message box. Every failure inside is swallowed, so
        /// calling it never throws, even if a cast or the dialog itself fails.
        /// </summary>
        public static void HandleException(Exception e, IWin32Window owner = null) {
            try
            {
                // Cleared on every call, before any dialog is shown.
                eventMask = false;
                // These are status codes with no named HttpStatusCode member. Each is cast to
                // HttpStatusCode below and compared with the response status.
                const int HTTP_STATUS_CODE_MISSING_SIGNED_FORM_USER = 453;
                const int HTTP_STATUS_CODE_PENDING_REGISTRATION = 425;
                const int HTTP_STATUS_CODE_DATA_MISSED = 459;
                
                const int HTTP_STATUS_CODE_DATA_MISSED_COST = 450;


                // The codes 450, 459 and 460 all end in the same DATA_MISSED_COMM_ERROR text.
                const int HTTP_STATUS_CODE_DATA_MISSED_7 = 460;
                const int HTTP_STATUS_CODE_DATA_TABLE_MISSED = 462; // tabella mancante
                const int HTTP_STATUS_CODE_UNAUTHORIZED_PUSH_UPDATES = 463;
                const int HTTP_STATUS_CODE_TOO_MANY_ACTIVE_USER = 474;

                string error = null;

                // The is test also matches every Lanlerio subclass below, so their fixed messages
                // are shown through this branch.
                if (e is LanlerioException)
                {
                    // LanlerioException messages are shown as they are, except for the
                    // send-failure and unauthorized texts, which are swapped for the standard
                    // communication messages.
                    if(e.Message == Strings.SENDING_REQUEST_ERROR)
                    {
                        error = Strings.GENERIC_COMM_ERROR;
                    }
                    else if (e.Message.Contains("WebException") && e.Message.Contains("Unauthorized"))
                    {
                        error = Strings.UNAUTH_COMM_ERROR;
                    }
                    else
                    {
                        error = e.Message;
                    }
                }
                else if (e is WebException && ((WebException)e).Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)((WebException)e).Response).StatusCode == HttpStatusCode.Unauthorized)
                {
                    error = Strings.UNAUTH_COMM_ERROR;
                }
                else if (e is WebException && ((WebException)e).Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)((WebException)e).Response).StatusCode == (HttpStatusCode)HTTP_STATUS_CODE_DATA_MISSED_COST)
                {
                    error = Strings.DATA_MISSED_COMM_ERROR;
                }
                else if (e is WebException && ((WebException)e).Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)((WebException)e).Response).StatusCode == (HttpStatusCode)HTTP_STATUS_CODE_DATA_MISSED)
                {
                    error = Strings.DATA_MISSED_COMM_ERROR;
                }
                else if (e is WebException && ((WebException)e).Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)((WebException)e).Response).StatusCode == (HttpStatusCode)HTTP_STATUS_CODE_DATA_MISSED_7)
                {
                    error = Strings.DATA_MISSED_COMM_ERROR;
                }
                else if (e is WebException && ((WebException)e).Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)((WebException)e).Response).StatusCode == (HttpStatusCode)HTTP_STATUS_CODE_DATA_TABLE_MISSED)
                {
                    error = Strings.DATA_TABLE_MISSED_COMM_ERROR;
                } else  if (e is WebException && ((WebException)e).Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)((WebException)e).Response).StatusCode == (HttpStatusCode)HTTP_STATUS_CODE_PENDING_REGISTRATION)
                {
                    // Nothing shown in this branch uses the owner argument, unlike the message
                    // boxes further down.
                    error = Error.NewlineEscape(Strings.PENDING_REGISTRATION_ERROR);
                    // Pending registration shows its own dialog and returns early, so the error
                    // text set just before is never displayed.
                    PendingRegistrationForm sf = new PendingRegistrationForm();
                    sf.StartPosition = FormStartPosition.CenterParent;
                    sf.ShowDialog();
                    return;
                }
                else if (e is WebException && ((WebException)e).Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)((WebException)e).Response).StatusCode == (HttpStatusCode)HTTP_STATUS_CODE_MISSING_SIGNED_FORM_USER)
                {
                    // For this status the response body is shown as the message text, read as
                    // UTF-8.
                    error = (new StreamReader(((WebException)e).Response.GetResponseStream(), Encoding.UTF8)).ReadToEnd();
                }
                else if (e is WebException && ((WebException)e).Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)((WebException)e).Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                {
                    error = Strings.PROXY_AUTHENTICATION_REQUIRED;
                }
                else if (e is WebException && ((WebException)e).Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)((WebException)e).Response).StatusCode == (HttpStatusCode)HTTP_STATUS_CODE_UNAUTHORIZED_PUSH_UPDATES)
                {
                    error = Strings.UNAUTHORIZED_UPDATE_ERROR;
                }
                else if (e is WebException && ((WebException)e).Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)((WebException)e).Response).StatusCode == (HttpStatusCode)HTTP_STATUS_CODE_TOO_MANY_ACTIVE_USER)
                {
                    error = Strings.TOO_MANY_USER_ERROR;
                }else if ((e is WebException && ((WebException)e).Response != null && ((HttpWebResponse)((WebException)e).Response).StatusCode != HttpStatusCode.InternalServerError && ((HttpWebResponse)((WebException)e).Response).StatusCode != HttpStatusCode.Unauthorized) || (e is WebException && ((WebException)e).Status == WebExceptionStatus.Timeout))
                {
                    error = Strings.GENERIC_COMM_ERROR;
                }
                else if (e is OutOfMemoryException)
                {
                    // Shown as a fixed string, without building a localized message.
                    error = "System.OutOfMemoryException";
                }
                else
                {
                    // Every exception not matched above ends here. That includes a 500 response
                    // and a WebException with no response whose status is not Timeout.
                    error = Strings.GENERIC_NEW_ERROR;
                }

                // With an owner the box is modal to that window; otherwise it has no parent
                // window.
                if(owner != null)
                {
                    MessageBox.Show(owner, error, Strings.ERROR_MSG_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(error, Strings.ERROR_MSG_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Each subclass passes one fixed Strings text to LanlerioException. HandleException then shows
    /// that text unchanged, unless it equals SENDING_REQUEST_ERROR or contains both "WebException"
    /// and "Unauthorized".
    /// </summary>
    [Serializable]
    public class LanlerioSheetCastException : LanlerioException
    {
        public LanlerioSheetCastException()
            : base(Strings.SHEET_CAST_ERROR)
        { }
    }

    [Serializable]
    public class LanlerioNullWbException : LanlerioException
    {
        public LanlerioNullWbException()
            : base(Strings.NULL_WB_ERROR)
        { }
    }

    [Serializable]
    public class LanlerioModifyImportException : LanlerioException
    {
        public LanlerioModifyImportException()
            : base(Strings.MODIFY_IMPORTED_ERROR)
        { }
    }

    [Serializable]
    public class LanlerioModifyCoeditException : LanlerioException
    {
        public LanlerioModifyCoeditException()
            : base(Strings.ERROR_EDIT_COEDIT)
        { }
    }

    [Serializable]
    public class LanlerioAbortException : LanlerioException
    {
        public LanlerioAbortException()
            : base(Strings.ABORT_ERROR)
        { }
    }

    [Serializable]
    public class LanlerioMultipleTableException : LanlerioException
    {
        public LanlerioMultipleTableException()
            : base(Strings.MULTIPLE_TABLE_ERROR)
        { }
    }

    [Serializable]
    public class LanlerioInvalidRangeException : LanlerioException
    {
        public LanlerioInvalidRangeException()
            : base(Strings.INVALID_RANGE_ERROR)
        { }
    }

    [Serializable]
    public class LanlerioFilterRangeException : LanlerioException
    {
        public LanlerioFilterRangeException()
            : base(Strings.INVALID_RANGE_FILTER_ERROR)
        { }
    }

    [Serializable]
    public class LanlerioNullKeyException : LanlerioException
    {
        public LanlerioNullKeyException()
            : base(Strings.NULL_KEY_ERROR)
        { }
    }


    /// <summary>
    /// The offending range text is appended straight after the localized message, with no separator
    /// added.
    /// </summary>
    [Serializable]
    public class LanlerioExternalReferencesException : LanlerioException
    {
        /// <summary>
        /// For example, a message "Refs: " with errorRange "Sheet1!A1" gives "Refs: Sheet1!A1".
        /// </summary>
        public LanlerioExternalReferencesException(String errorRange)
            : base(Strings.EXTERNAL_REFERENCES_ERROR + errorRange)
        { }
    }

    [Serializable]
    public class LanlerioMultipleRangeException : LanlerioException
    {
        public LanlerioMultipleRangeException()
            : base(Strings.VALIDATION_MULTIPLE_RANGE)
        { }
    }


    [Serializable]
    public class LanlerioRangeOverLimitsExceptionSSS : LanlerioException
    {
        /// <summary>
        /// Takes no arguments, so the message never says which range was involved.
        /// </summary>
        public LanlerioRangeOverLimitsExceptionSSS()
            : base(Strings.OVER_LIMITS_ERROR_SSS)
        { }
    }

    [Serializable]
    public class LanlerioRecipientException : LanlerioException
    {
        public LanlerioRecipientException()
            : base(Strings.VALIDATION_RECIPIENT)
        { }
    }

    [Serializable]
    public class LanlerioMissingFileException : LanlerioException
    {
        /// <summary>
        /// The message is the same for every instance, so no file name or path is carried.
        /// </summary>
        public LanlerioMissingFileException()
            : base(Strings.ERROR_MISSING_FILE)
        { }
    }

    [Serializable]
    public class LanlerioMalformedViewException : LanlerioException
    {
        public LanlerioMalformedViewException()
            : base(Strings.ERROR_MALFORMED_VIEW)
        { }
    }

    [Serializable]
    public class LanlerioExceptionPushOldVersion : LanlerioException
    {
        public LanlerioExceptionPushOldVersion()
            : base(Strings.ERROR_PUSH_OLD_VERSION)
        { }
    }

    /// <summary>
    /// DeserializeException throws this type when the server text equals ERROR_MISSING_VIEW, so the
    /// user sees the same text the server sent.
    /// </summary>
    [Serializable]
    public class LanlerioMissingViewException : LanlerioException
    {
        public LanlerioMissingViewException()
            : base(Strings.ERROR_MISSING_VIEW)
        { }
    }

    [Serializable]
    public class LanlerioDeleteChartException : LanlerioException
    {
        public LanlerioDeleteChartException()
            : base(Strings.ERROR_MISSING_CHART)
        { }
    }

    [Serializable]
    public class LanlerioUnauthenticationException : LanlerioException
    {
        /// <summary>
        /// The message is UNAUTH_COMM_ERROR, the same text HandleException shows for a 401
        /// response.
        /// </summary>
        public LanlerioUnauthenticationException()
            : base(Strings.UNAUTH_COMM_ERROR)
        { }
    }
}
