using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System;
using System.Management;
using Newtonsoft.Json;

namespace BELLERO.Client.Common
{
    public enum SSSGetType
    {
        PULL, PUSH, UPDATE, VIEW_LIST, OBJECTLIST_UPDATE, EVENT_CREATION, EVENT_UPDATE, EVENT_IMPORT, EVENT_REFRESH,
        EVENT_FORM, USER_FEATURES, GLOBAL_FEATURES, ADDRESSBOOK_CONTACTS, ADDRESSBOOK_GROUPS, LOGIN, GET_FORM, PULL_LIST,
        RECALCULATE, SUBSCRIBE, UNSUBSCRIBE, GET_TICKERS, GET_STOCK_VIEW, GET_CUSTOM_STOCK, TSPACE_SUBSCRIBE,
        TSPACE_UNSUBSCRIBE, CREATE_TSPACE_VIEW, PUBLISH_VIEW, GET_VIEW, VIEW_LIST_PUBLISHED, DELETE_FILE, UPDATE_KEY,
        LOCK_COEDIT, UNLOCK_COEDIT, GET_COEDIT_OBJ, GET_COEDIT, EVENT_UNLINK, UPDATE_ICON_UPDATED, CHECK_RECIPIENTS, REFRESH_HISTORY,
        GET_TSPACE_VIEW, PUBLISHED_VIEW_DETAIL, SUBSCRIBE_LIST, REFRESH_LOGIN, VIEW_OWNED_LIST, GET_VERSION_INFO, VERSION_INFO_HIDE_SHOW, DISCONNECT = 99
    }

    public enum SSSResponseType
    {
        UPDATE, FORM_UPDATE, SBC_STATE, FORCE_DELETE_METADATA, FORCE_DELETE_USER, CLIENT_MESSAGE, REFRESH_LOGIN
    }

    public enum NotificationType
    {
        NEW_VIEW, UPDATE_VIEW, CHANGE_RECIPIENTS,
        DELETED_USER, UPDATE_FORM, DELETE_METADATA, UNLINK_VIEW, IMPORT_VIEW, REFRESH_VIEW
    }

    public enum ObjType
    {
        UNKNOWN, CONNECTION, FORM, SNAPSHOT, OPENDATA, SHARING, SYNC, COEDIT, SLIDE, WORKBOOK
    }

    public enum ExcelType
    {
        VIEW, SNAPSHOT, SHARING, OPENDATA,FORM, COEDIT, WORKBOOK
    }

    public enum ClientType
    {
        EXCEL, POWERPOINT
    }

    public enum FileType
    {
        FULL, DELTA, OPTIONAL
    }

    public enum ViewState
    {
        PRIVATE, MARKET_READY, PUBLISHED
    }

    public enum ViewPermissionType
    {
        NULL = -1, ONLY_PULL, PUSH_AND_PULL
    }
    public enum ViewCategory
    {
        OTHER, STOCK
    }

    public enum Sorting
    {
        ASC, DESC
    }

    public static class CommonUtil
    {
        public class ViewBase
        {
            public string id;
            public string view_server;

            public ViewBase(string id, string view_server)
            {
                this.id = id;
                this.view_server = view_server;
            }
        }

        public enum ClientInstance
        {
            JARVIS, WWW, INTERNAL, RELEASE
        }

        public enum OBJECT_TYPE
        {
            Connection = 1,
            OpenData = 7
        }

        public enum ServerCodeLog
        {
            SSS_API_ADDIN_NEW_MANUAL_UPDATE_4_SENDER = 5110,
            SSS_API_ADDIN_NEW_MANUAL_UPDATE_4_RECEIVER = 5111,

            SSS_API_ADDIN_NEW_AUTOMATIC_UPDATE_4_SENDER = 5112,
            SSS_API_ADDIN_NEW_AUTOMATIC_UPDATE_4_RECEIVER = 5113,

            SSS_API_ADDIN_CHANGE_MANUAL2AUTO_UPDATE_4_SENDER = 5114,
            SSS_API_ADDIN_CHANGE_MANUAL2AUTO_UPDATE_4_RECEIVER = 5115,

            SSS_API_ADDIN_CHANGE_AUTO2MANUAL_UPDATE_4_SENDER = 5116,
            SSS_API_ADDIN_CHANGE_AUTO2MANUAL_UPDATE_4_RECEIVER = 5117,

            SSS_API_ADDIN_CLICK_AUTOMATIC_CHECKBOX = 5118,

            SSS_API_ADDIN_FIRSTSTART_EXCEL_VERSION = 5200,
            SSS_API_ADDIN_FIRSTSTART_WINDOWS_VERSION = 5201
        };



        public static object[,] MatrixShift(object[,] m)
        {
            object[,] result = new object[m.GetLength(0), m.GetLength(1)];
            for (int i = 0; i < m.GetLength(0); ++i)
                for (int j = 0; j < m.GetLength(1); ++j)
                    result[i, j] = m[i + 1, j + 1];
            return result;
        }

        public static string NewlineEscape(string s)
        {
            return s.Replace("$CRLF$", "\r\n");
        }
        public static string secret = "CHANGEME";

        public static readonly string file_path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"ZALVOZO\SpreadSheetSpace\ViewFiles\");
        public static object SSSFileLocker = new object();


        public static string getMd5Hash(string input)
        {
            var md5Hash = MD5.Create();
            byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
            StringBuilder sBuilder = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }
            return sBuilder.ToString();
        }

        public static bool verifyMd5Hash(string input, string hash)
        {
            string hashOfInput = getMd5Hash(input);
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;
            if (comparer.Compare(hashOfInput, hash) == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        public static string EncryptString(string data)
        {
            if (data == null) return null;
            MemoryStream memoryStream = new MemoryStream();
            DESCryptoServiceProvider provider = new DESCryptoServiceProvider();
            provider.Key = ASCIIEncoding.ASCII.GetBytes(secret);
            provider.IV = ASCIIEncoding.ASCII.GetBytes(secret);
            ICryptoTransform cryptoTransform = provider.CreateEncryptor();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write);
            StreamWriter streamWriter = new StreamWriter(cryptoStream);
            streamWriter.WriteLine(data);
            streamWriter.Close();
            cryptoStream.Close();
            return Convert.ToBase64String(memoryStream.ToArray());
        }

        public static string EncryptStringDES(string data, string mysecret)
        {
            if (data == null) return null;
            MemoryStream memoryStream = new MemoryStream();
            DESCryptoServiceProvider provider = new DESCryptoServiceProvider();
            provider.Key = ASCIIEncoding.ASCII.GetBytes(mysecret);
            provider.IV = ASCIIEncoding.ASCII.GetBytes(mysecret);
            ICryptoTransform cryptoTransform = provider.CreateEncryptor();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write);
            StreamWriter streamWriter = new StreamWriter(cryptoStream);
            streamWriter.WriteLine(data);
            streamWriter.Close();
            cryptoStream.Close();
            return Convert.ToBase64String(memoryStream.ToArray());
        }

        public static string EncryptStringAES(string data, string mysecret)
        {
            try
            {
                if (data == null) return null;
                using (Aes aes = Aes.Create())
                {
                    aes.Key = ASCIIEncoding.ASCII.GetBytes(mysecret);
                    aes.IV = ASCIIEncoding.ASCII.GetBytes(mysecret.Substring(0, 16));
                    ICryptoTransform cryptoTransform = aes.CreateEncryptor();
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write))
                        {
                            using (StreamWriter streamWriter = new StreamWriter(cryptoStream))
                            {
                                streamWriter.Write(data);
                            }
                            return Convert.ToBase64String(memoryStream.ToArray());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public static string DecryptString(string data)
        {
            if (data == null || data == "") return data;
            DESCryptoServiceProvider provider = new DESCryptoServiceProvider();
            provider.Key = ASCIIEncoding.ASCII.GetBytes(secret);
            provider.IV = ASCIIEncoding.ASCII.GetBytes(secret);
            MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(data));
            CryptoStream cryptoStream = new CryptoStream(memoryStream, provider.CreateDecryptor(), CryptoStreamMode.Read);
            StreamReader streamReader = new StreamReader(cryptoStream);
            string value = streamReader.ReadLine();
            streamReader.Close();
            cryptoStream.Close();
            memoryStream.Close();

            return value;
        }

        public static string DecryptStringDES(string data, string mysecret)
        {
            try
            {
                if (data == null || data == "") return data;
                DESCryptoServiceProvider provider = new DESCryptoServiceProvider();
                provider.Key = ASCIIEncoding.ASCII.GetBytes(mysecret);
                provider.IV = ASCIIEncoding.ASCII.GetBytes(mysecret);
                MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(data));
                CryptoStream cryptoStream = new CryptoStream(memoryStream, provider.CreateDecryptor(), CryptoStreamMode.Read);
                StreamReader streamReader = new StreamReader(cryptoStream);
                string value = streamReader.ReadLine();
                streamReader.Close();
                cryptoStream.Close();
                memoryStream.Close();
                return value;
            } catch (Exception e)
            {
                throw e;
            }
        }

        public static string DecryptStringAES(string cipherText, string mysecret)
        {
            try
            {
                if (cipherText == null || cipherText == "") return cipherText;
                byte[] cipherBytes = Convert.FromBase64String(cipherText);

                using (Aes aes = Aes.Create())
                {
                    aes.Key = ASCIIEncoding.ASCII.GetBytes(mysecret);
                    aes.IV = ASCIIEncoding.ASCII.GetBytes(mysecret.Substring(0, 16));
                    using (MemoryStream memoryStream = new MemoryStream(cipherBytes))
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, aes.CreateDecryptor(), CryptoStreamMode.Read))
                        {
                            using (StreamReader streamReader = new StreamReader(cryptoStream))
                            {
                                return streamReader.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public static void saveCSV(object[,] values, string filePath)
        {
            using (var writer = new StreamWriter(filePath))
            {
                for (int i = 1; i <= values.GetLength(0); ++i)
                {
                    var sb = new StringBuilder();
                    for (int j = 1; j <= values.GetLength(1); ++j)
                    {
                        if (values[i, j] == null)
                            sb.Append("");
                        else
                            sb.Append(values[i, j].ToString()
                                .Replace("\r\n", "\x1b")
                                .Replace('\n', '\x1b')
                                .Replace('\r', '\x1b')
                                .Replace('\t', '\x1a'));
                        if (j < values.GetLength(1))
                            sb.Append('\t');
                    }
                    writer.WriteLine(sb.ToString());
                }
            }
        }

        public static bool getNotificationEnable(ViewBase view, long timestamp = 0)
        {
            try
            {
                bool result = true;
                long dialog_timestamp = 0;
                string viewPath = Path.Combine(file_path, Configurator.config.id, view.view_server.Replace(":", "_").Replace("/", ""), view.id);
                string notificationPath = viewPath + @"\NotificationEnable.sss";

                lock (CommonUtil.SSSFileLocker)
                {
                    //まとめてExceptionにならないように必ず呼び出し手で定義してcatch, finallyで閉じなければならない
                    StreamWriter newTmplFilePath = null;
                    StreamReader streamReader = null;
                    try
                    {
                        //Directoryがない場合は作る
                        if (!Directory.Exists(viewPath)) Directory.CreateDirectory(viewPath);

                        //そのファイルがない場合には作る
                        if (!File.Exists(notificationPath))
                        {
                            File.Create(notificationPath).Close();
                        }

                        streamReader = new StreamReader(notificationPath);

                        for (int i = 0; streamReader.Peek() >= 0 && i < 2; ++i)
                        {
                            string line = streamReader.ReadLine();
                            if (i == 0)
                                result = Convert.ToBoolean(line);
                            else if (i == 1)
                                dialog_timestamp = Convert.ToInt64(line);
                        }

                        if (streamReader != null)
                        {
                            streamReader.Close();
                            streamReader.Dispose();
                        }

                        newTmplFilePath = new StreamWriter(notificationPath, false);//上書き
                        if (result && timestamp != 0)
                        {
                            //OnではなくOffにしている途中ならファイルを開かないってことでおｋ
                            if (dialog_timestamp == 0//初めて出すとき
                                || (dialog_timestamp + 90 * 1000) <= timestamp)//90秒たっていたら
                            {
                                newTmplFilePath.WriteLine(result);
                                newTmplFilePath.WriteLine(timestamp);
                            }
                            else//ファイルありかつでNotificationが出ている状態
                            {
                                newTmplFilePath.WriteLine(result);
                                if (dialog_timestamp != 0)//出ているならtimestampを更新しちゃだめ
                                    newTmplFilePath.WriteLine(dialog_timestamp);
                                result = false;//非表示(通知オフ)にして返す
                            }
                        }
                        else
                        {
                            newTmplFilePath.WriteLine(result);
                            if (dialog_timestamp != 0)//出ているならtimestampを更新しちゃだめ
                                newTmplFilePath.WriteLine(dialog_timestamp);
                        }


                        return result;
                    }
                    catch
                    {
                        return true;
                    }
                    finally
                    {
                        if (streamReader != null)
                        {
                            streamReader.Close();
                            streamReader.Dispose();
                        }
                        if (newTmplFilePath != null)
                        {
                            newTmplFilePath.Close();
                            newTmplFilePath.Dispose();
                        }
                    }
                }
            }
            catch
            {
                return true;
            }
        }

        public static void setNotificationEnable(ViewBase view, bool enable)
        {
            try
            {
                string viewPath = Path.Combine(file_path, Configurator.config.id, view.view_server.Replace(":", "_").Replace("/", ""), view.id);
                string notificationPath = viewPath + @"\NotificationEnable.sss";

                lock (CommonUtil.SSSFileLocker)
                {
                    //まとめてExceptionにならないように必ず呼び出し手で定義してcatch, finallyで閉じなければならない
                    StreamWriter newTmplFilePath = null;
                    try
                    {
                        //Directoryがない場合は作る
                        if (!Directory.Exists(viewPath)) Directory.CreateDirectory(viewPath);

                        //そのファイルがない場合には作る
                        if (!File.Exists(notificationPath))
                        {
                            File.Create(notificationPath).Close();
                        }

                        newTmplFilePath = new StreamWriter(notificationPath, false);//上書き
                        newTmplFilePath.WriteLine(enable);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        if (newTmplFilePath != null)
                        {
                            newTmplFilePath.Close();
                            newTmplFilePath.Dispose();
                        }
                    }
                }
            }
            catch
            {
            }
        }

        public static string GetProcessOwner(int processId)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_Process WHERE ProcessId = {processId}"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        var argList = new object[2];
                        var returnVal = Convert.ToInt32(obj.InvokeMethod("GetOwner", argList));
                        if (returnVal == 0)
                        {
                            return argList[0]?.ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            return null;
        }


    }
}
