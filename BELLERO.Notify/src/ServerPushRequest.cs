/*
 * Builds the body of a push to the server in one of two ways: from raw file contents plus layout
 * options, or from a PushRequest whose files are read from disk. The second way turns each file
 * into a base64 string. That string is either encrypted with the given public keys or wrapped
 * unencrypted in a DataEncrypt JSON object using algorithm NONE, so both modes send the same outer
 * form. Owner, permissions, description, add-in flag and metadata pass through unchanged.
 */
using System.Collections.Generic;
using System.IO;
using BELLERO.Client.Common;
using System;
using Newtonsoft.Json;
using System.Text;

namespace BELLERO.Notify
{
    public class ServerPushRequest
    {
        public string id;

        public string viewServer;

        public List<FileBlob> optionalFileList;

        public List<FileBlob> fileList;

        public string owner;

        public List<UserPermissionWs> usersPermission;

        public string description;

        public bool fromAddin;

        public string metadata;

        /// <summary>
        /// Json.NET uses this constructor when deserializing. It builds one template blob of type
        /// XLS with sequence 0 and one unnamed CELL blob, packs the layout arguments into
        /// serialized Metadata, and leaves id null.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        public ServerPushRequest(string xlsFile, string dataFile, string description, string owner, List<UserPermissionWs> usersPermission, bool is_table, bool has_headers, string viewServer, int rows, int cols, bool fromAddin, ExcelType excelType, int unlockedRow, int unlockedColumn, int unlockedRows, int unlockedCols, bool exportFormula)
        {
            optionalFileList = new List<FileBlob>
            {
                new FileBlob("template", 0, xlsFile, FileType.XLS)
            };
            fileList = new List<FileBlob>();
            fileList.Add(new FileBlob(null, 0, dataFile, FileType.CELL));
            this.description = description;
            this.owner = owner;
            this.usersPermission = usersPermission;
            this.viewServer = viewServer;
            this.fromAddin = fromAddin;
            metadata = JsonConvert.SerializeObject(new Metadata(is_table, has_headers, rows, cols, excelType, false, unlockedRow, unlockedColumn, unlockedRows, unlockedCols, null, null, exportFormula));
        }

        /// <summary>
        /// Each list stays null when the matching PushRequest list is null.
        /// </summary>
        public ServerPushRequest(PushRequest pushRequest, bool encryption, Util.PublicKeysResponse publicKeys)
        {
            id = pushRequest.id;
            viewServer = pushRequest.viewServer;
            if (pushRequest.optionalFileList != null)
            {
                optionalFileList = new List<FileBlob>();
                foreach (FileDescriptor optionalFile in pushRequest.optionalFileList)
                {
                    string text = null;
                    // A missing file leaves text null, and that null still goes through encryption
                    // or wrapping and is added as a blob.
                    if (File.Exists(optionalFile.filepath))
                    {
                        // XLS content is binary, so it is read as bytes and base64 encoded; other
                        // types are read as text.
                        text = optionalFile.type == FileType.XLS ? Convert.ToBase64String(File.ReadAllBytes(optionalFile.filepath)) : File.ReadAllText(optionalFile.filepath);
                    }
                    if (encryption)
                    {
                        // The encrypted string is UTF-8 encoded and then base64 encoded; for
                        // example, 3 bytes become 4 base64 characters.
                        text = Convert.ToBase64String(Encoding.UTF8.GetBytes(Util.Encrypt(text, publicKeys)));
                    }
                    else
                    {
                        Util.DataEncrypt obj = new Util.DataEncrypt(honey_ballooning: false, null, text, Util.SymmetricAlgorithmEnum.NONE);
                        // Without encryption the content is still wrapped and base64 encoded, so
                        // the receiver sees the same outer shape in both modes.
                        text = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj)));
                    }
                    optionalFileList.Add(new FileBlob(optionalFile.filename, optionalFile.sequenceNumber, text, optionalFile.type));
                }
            }
            if (pushRequest.files != null)
            {
                fileList = new List<FileBlob>();
                foreach (FileDescriptor file in pushRequest.files)
                {
                    string text2 = null;
                    if (File.Exists(file.filepath))
                    {
                        // Main files are always read as text, whatever their type.
                        text2 = File.ReadAllText(file.filepath);
                    }
                    if (encryption)
                    {
                        text2 = Convert.ToBase64String(Encoding.UTF8.GetBytes(Util.Encrypt(text2, publicKeys)));
                    }
                    else
                    {
                        Util.DataEncrypt obj2 = new Util.DataEncrypt(honey_ballooning: false, null, text2, Util.SymmetricAlgorithmEnum.NONE);
                        text2 = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj2)));
                    }
                    // Each blob keeps the descriptor's name, sequence number and type next to the
                    // encoded content.
                    FileBlob fileBlob = new FileBlob(file.filename, file.sequenceNumber, text2, file.type);
                    fileList.Add(fileBlob);
                }
            }
            owner = pushRequest.owner;
            usersPermission = pushRequest.usersPermission;
            description = pushRequest.description;
            fromAddin = pushRequest.fromAddin;
            // Metadata is taken as an already serialized string, whereas the other constructor
            // serializes it itself.
            metadata = pushRequest.metadata;
        }
    }
}
