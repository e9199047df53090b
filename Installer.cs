/*
 * Writes and removes the Windows Add/Remove Programs entry for an executable. The constructor
 * takes the key name from the executable's file name. RegisterUninstall creates or updates that
 * key under HKEY_LOCAL_MACHINE, and UnregisterUninstall deletes it, so both must use the same
 * path.
 */
using System;
using System.IO;

namespace TalneZo
{
    class Installer
    {
        #region Variables

        string UninstallGuid { get; set; }
        string UninstallExeFullPath { get; set; }
        /// <summary>
        /// The uninstall command runs TalneZo.exe from the same folder as the given executable, not
        /// the given executable itself.
        /// </summary>
        string UninstallProgramExeFullPath { get { return Path.Combine(Path.GetDirectoryName(UninstallExeFullPath), "TalneZo.exe"); } }

        #endregion

        #region Methods


        public Installer(string uninstallExeFullPath)
        {
            UninstallExeFullPath = uninstallExeFullPath;
            // For example, C:\Apps\Tool.exe gives the key name Tool.exe, so two executables with
            // the same file name share one entry.
            UninstallGuid = Path.GetFileName(uninstallExeFullPath); // Use file name as GUID
        }

        public void RegisterUninstall()
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{UninstallGuid}"))
            {
                if (key != null)
                {
                    key.SetValue("DisplayName", TalneZo.Properties.Settings.Default["AppName"]);
                    key.SetValue("Publisher", "Ralverel Technologies");
                    key.SetValue("DisplayIcon", UninstallExeFullPath);
                    key.SetValue("DisplayVersion", "1.0.0");
                    key.SetValue("URLInfoAbout", "http://www.vendor.example");
                    key.SetValue("Contact", "support@vendor.example");
                    key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                    // The path is quoted so a folder with spaces stays one argument.
                    key.SetValue("UninstallString", "\"" + UninstallProgramExeFullPath + "\" /uninstall");
                }
            }
        }

        public void UnregisterUninstall()
        {
            // Passing false means a missing key raises no error, so this can run twice or before
            // registering.
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{UninstallGuid}", false);
        }
        #endregion
    }
}
