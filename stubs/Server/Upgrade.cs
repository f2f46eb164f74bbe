// Stand-in (replacement) for the outside servers, for running and testing here: the upgrade
// endpoint of BELLERO.Upgrade (Net.cs), serving packages from a local folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ionic.Zip;
using Newtonsoft.Json.Linq;

namespace BELLERO.Stubs
{
    internal partial class Server
    {
        /// <summary>
        /// POST {orchestrator base}upgrade with {"actualVersion": ...}: when the package folder
        /// holds a package (PACKAGE_FOLDER/&lt;version&gt;/update.exe) of another version than the
        /// client's, {actualVersion, requiredVersion, upgradeFile (base64 zip), status 1}; else
        /// status 0 with requiredVersion = the client's version. The client's text is compared
        /// trimmed and without the "_RC" suffix a release-candidate client appends.
        /// </summary>
        private Reply Upgrade(Request r)
        {
            string actual = Str(r.Object(), "actualVersion") ?? "";
            string clientVersion = NormalizeVersion(actual);
            string package = LatestPackage();
            if (package == null || package == clientVersion)
            {
                return Reply.Json(new JObject
                {
                    ["actualVersion"] = actual,
                    ["requiredVersion"] = clientVersion,
                    ["upgradeFile"] = null,
                    ["status"] = 0
                });
            }
            return Reply.Json(new JObject
            {
                ["actualVersion"] = actual,
                ["requiredVersion"] = package,
                ["upgradeFile"] = Convert.ToBase64String(ZipPackage(package)),
                ["status"] = 1
            });
        }

        internal static string NormalizeVersion(string version)
        {
            string text = (version ?? "").Trim();
            if (text.EndsWith("_RC", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(0, text.Length - 3).Trim();
            }
            return text;
        }

        /// <summary>
        /// The highest version folder of the package folder that holds an update.exe (numeric
        /// comparison when both names parse as versions), or null.
        /// </summary>
        private string LatestPackage()
        {
            if (string.IsNullOrEmpty(packageFolder) || !Directory.Exists(packageFolder))
            {
                return null;
            }
            List<string> names = Directory.GetDirectories(packageFolder)
                .Where(d => File.Exists(Path.Combine(d, "update.exe")))
                .Select(d => Path.GetFileName(d))
                .ToList();
            names.Sort(CompareVersions);
            return names.LastOrDefault();
        }

        private static int CompareVersions(string a, string b)
        {
            Version va, vb;
            if (Version.TryParse(a, out va) && Version.TryParse(b, out vb))
            {
                return va.CompareTo(vb);
            }
            return string.CompareOrdinal(a, b);
        }

        /// <summary>
        /// The package folder as a zip whose entries are relative to the installation folder:
        /// "&lt;version&gt;/" first, each directory entry before the files inside it (the client
        /// opens files with FileMode.CreateNew and deletes an existing directory it meets).
        /// </summary>
        internal byte[] ZipPackage(string version)
        {
            using (var zip = new ZipFile())
            {
                AddFolder(zip, Path.Combine(packageFolder, version), version);
                using (var stream = new MemoryStream())
                {
                    zip.Save(stream);
                    return stream.ToArray();
                }
            }
        }

        private static void AddFolder(ZipFile zip, string folder, string entryPath)
        {
            zip.AddDirectoryByName(entryPath);
            foreach (string file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal))
            {
                zip.AddFile(file, entryPath);
            }
            foreach (string directory in Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal))
            {
                AddFolder(zip, directory, entryPath + "/" + Path.GetFileName(directory));
            }
        }
    }
}
