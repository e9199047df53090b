// Stand-in for the maker's helper library, written from the program's calls (not the original code).
// The RenmeRix names forward to the single implementation in ThymeTech.
using System.IO;
using System.Windows.Forms;

namespace RenmeRix
{
    public static class File
    {
        public static string LinePeek(StreamReader reader) => ThymeTech.File.LinePeek(reader);
        public static void MoveToProcessedFolder(FileInfo file) => ThymeTech.File.MoveToProcessedFolder(file);
        public static void MoveToErrorFolder(FileInfo file) => ThymeTech.File.MoveToErrorFolder(file);
    }

    public static class Registration
    {
        public static int DaysLeft(string productCode, string key, bool silent) => ThymeTech.Registration.DaysLeft(productCode, key, silent);
        public static bool Register(string productCode, string key) => ThymeTech.Registration.Register(productCode, key);
    }

    public static class UIExtensions
    {
        public static void ScrollToBottom(TextBoxBase box) => ThymeTech.Extensions.ScrollToBottom(box);
    }

    public class frmAbout : ThymeTech.frmAbout
    {
        public frmAbout(string productName, string version, string libraryVersion, int daysLeft)
            : base(productName, version, libraryVersion, daysLeft) { }
    }
}
