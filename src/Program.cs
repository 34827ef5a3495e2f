using System;
using System.IO;
using System.Net;
using System.Windows;

namespace CyraTia
{
    internal static class Program
    {
        [STAThread]
        private static int Main()
        {
            bool createdNew;
            // The mutex is created already owned, and the using block keeps it held until Run
            // returns, so a second launch finds createdNew false for as long as this window is
            // open.
            using (var mutex = new System.Threading.Mutex(true, "CyraTia.SingleInstance", out createdNew))
            {
                if (!createdNew) return 0; // another instance is already running

                // The |= adds TLS 1.2 while keeping any protocols that are already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                var window = new SetupWindow();
                // Run blocks until the main window closes, and its result becomes the process exit
                // code.
                return app.Run(window);
            }
        }
    }

    /// <summary>Parsed electron-updater latest.yml.</summary>
    internal sealed class Release
    {
        public string Version;
        public string FileName;   // installer name on the server
        public string Sha512;     // base64
        public long Size;

        /// <summary>
        /// Reads the text line by line using two flags instead of a full YAML parser, and keeps
        /// only the first entry under files.
        /// </summary>
        public static Release Parse(string yml)
        {
            var r = new Release();
            bool filesSection = false, pastFirstEntry = false;
            var text = yml.Replace("\r", "");
            foreach (var raw in text.Split('\n'))
            {
                if (raw.Trim().Length == 0) continue;
                bool indented = char.IsWhiteSpace(raw[0]);
                var line = raw.Trim();
                // Each unindented line starts or ends the files section.
                if (!indented) filesSection = line.StartsWith("files:");
                if (line.StartsWith("- "))
                {
                    // Once a url has been captured, the next "- " item sets this flag, and
                    // indented keys after it are ignored.
                    if (r.FileName != null) pastFirstEntry = true;   // only first file entry
                    line = line.Substring(2).Trim();
                }
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string key = line.Substring(0, colon).Trim();
                string val = line.Substring(colon + 1).Trim().Trim('\'', '"');
                if (!indented)
                {
                    // Top-level path and sha512 only fill values the first files entry left unset.
                    if (key == "version") r.Version = val;
                    else if (key == "path" && r.FileName == null) r.FileName = val;
                    else if (key == "sha512" && r.Sha512 == null) r.Sha512 = val;
                }
                else if (filesSection && !pastFirstEntry)
                {
                    if (key == "url") r.FileName = val;
                    else if (key == "sha512") r.Sha512 = val;
                    else if (key == "size") long.TryParse(val, out r.Size);
                }
            }
            // For example, "version: 1.2.0", "files:", "  - url: A.exe", "  - url: B.zip" gives
            // Version 1.2.0 and FileName A.exe.
            if (string.IsNullOrEmpty(r.Version) || string.IsNullOrEmpty(r.FileName))
                throw new InvalidDataException("latest.yml has no version/file");
            return r;
        }
    }

    internal sealed class InstallerFailedException : Exception
    {
        public readonly int Code;
        public InstallerFailedException(int code) : base("installer exit code " + code) { Code = code; }
    }
}
