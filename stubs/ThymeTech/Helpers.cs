// Stand-in for the maker's helper library, written from the program's calls (not the original code).
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace ThymeTech
{
    /// <summary>Licence check. This stand-in holds no licence: always 0 days left, never registers.</summary>
    public static class Registration
    {
        public static int DaysLeft(string productCode, string key, bool silent) => 0;

        public static bool Register(string productCode, string key)
        {
            MessageBox.Show("Registration is not available in this stand-in library.", "Registration",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
    }

    /// <summary>Values handed on to the SDK's SetLicense.</summary>
    public static class VersionInfo
    {
        public static string SerialNumber = "DEMO";
        public static string AuthKey = "";
    }

    public static class Extensions
    {
        static void OnUi(Control c, Action a)
        {
            if (c.InvokeRequired) c.Invoke(a); else a();
        }

        /// <summary>Sets range, step and value (value clamped into the range) from any thread.</summary>
        public static void UpdateProgressBarThreadSafe(this ProgressBar bar, int value, int minimum, int maximum, int step) =>
            OnUi(bar, () =>
            {
                bar.Minimum = Math.Min(minimum, maximum);
                bar.Maximum = Math.Max(minimum, maximum);
                bar.Step = step;
                bar.Value = Math.Max(bar.Minimum, Math.Min(bar.Maximum, value));
            });

        public static void PerformStepThreadSafe(this ProgressBar bar) => OnUi(bar, () => bar.PerformStep());

        public static void ScrollToBottom(this TextBoxBase box) => OnUi(box, () =>
        {
            box.SelectionStart = box.TextLength;
            box.ScrollToCaret();
        });
    }

    /// <summary>File helpers. Internal so that it never clashes with System.IO.File in callers that
    /// import both namespaces; the program reaches it through RenmeRix.File.</summary>
    internal static class File
    {
        /// <summary>Returns the next line without consuming it: the reader's private state and the
        /// stream position are saved before ReadLine and put back afterwards.</summary>
        public static string LinePeek(StreamReader reader)
        {
            var fields = typeof(StreamReader).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            var saved = new object[fields.Length];
            for (int i = 0; i < fields.Length; i++) saved[i] = Copy(fields[i].GetValue(reader));
            Stream s = reader.BaseStream;
            long pos = s.CanSeek ? s.Position : -1;
            string line = reader.ReadLine();
            if (pos >= 0) s.Position = pos;
            for (int i = 0; i < fields.Length; i++) fields[i].SetValue(reader, saved[i]);
            return line;
        }

        // Buffers and the decoder change while reading, so they are saved as copies.
        static object Copy(object o) => o is Array a ? a.Clone() : o is Decoder
            ? typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, null) : o;

        public static void MoveToProcessedFolder(FileInfo file) => MoveTo(file, "Processed");

        public static void MoveToErrorFolder(FileInfo file) => MoveTo(file, "Error");

        /// <summary>Moves the file into a subfolder of its folder (created if missing); a name already
        /// there gets a timestamp added. Throws when the move fails.</summary>
        static void MoveTo(FileInfo file, string folder)
        {
            string dir = Path.Combine(file.DirectoryName, folder);
            Directory.CreateDirectory(dir);
            string dest = Path.Combine(dir, file.Name);
            if (System.IO.File.Exists(dest))
                dest = Path.Combine(dir, Path.GetFileNameWithoutExtension(file.Name) + "_" +
                    DateTime.Now.ToString("yyyyMMdd_HHmmssfff") + file.Extension);
            System.IO.File.Move(file.FullName, dest);
        }
    }

    public static class Web
    {
        public static class String
        {
            /// <summary>
            /// HTTP GET; returns the body as text. The maker's update server cannot be had: when the
            /// application setting "UpdateServer" is set, the URL's scheme and host are replaced by it.
            /// </summary>
            public static string GetString(string url)
            {
                string server = System.Configuration.ConfigurationManager.AppSettings["UpdateServer"];
                if (!string.IsNullOrEmpty(server))
                    url = server.TrimEnd('/') + new Uri(url).PathAndQuery;
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var wc = new WebClient { Encoding = Encoding.UTF8 })
                    return wc.DownloadString(url);
            }
        }
    }
}
