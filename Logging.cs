using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;

namespace TalneZo
{
    public class Logging
    {
        #region Variables
        RichTextBox rtbLogWindow;
        Form parent;
        public static Color ErrorColor = Color.Red;
        public static string HorizontalLine = "------------";
        private delegate void AppendTraceCallback(string text, Color textcolor);
        private string _logFilePath;
        // Set while a failure of AppendTrace is being logged, so a second failure is not logged again.
        private bool _loggingTraceFailure;
        #endregion

        #region Methods
        public Logging(RichTextBox rtbLogWindow, Form parent)
        {
            this.rtbLogWindow = rtbLogWindow;
            this.parent = parent;
            // Old logs are cleaned first: the cleanup removes month folders without log files, which
            // would include this month's folder while it is still empty.
            CleanOldLogs();
            InitLogFile();
        }

        private void InitLogFile()
        {
            try
            {
                // Folders are per month, such as "2024-Mar", and each day gets its own file, for
                // example "15-Log.txt".
                string monthFolder = Path.Combine(Application.StartupPath, "Logs",
                    DateTime.Now.ToString("yyyy-MMM"));
                Directory.CreateDirectory(monthFolder);
                _logFilePath = Path.Combine(monthFolder, DateTime.Now.ToString("dd") + "-Log.txt");
            }
            catch { }
        }

        private void CleanOldLogs()
        {
            try
            {
                string logRoot = Path.Combine(Application.StartupPath, "Logs");
                if (!Directory.Exists(logRoot)) return;

                // Age is judged by last write time, so a file still being appended to is kept.
                DateTime cutoff = DateTime.Now.AddDays(-180);

                // Delete log files older than 180 days (by file modified date)
                foreach (string file in Directory.GetFiles(logRoot, "*.txt", SearchOption.AllDirectories))
                {
                    try
                    {
                        if (File.GetLastWriteTime(file) < cutoff)
                            File.Delete(file);
                    }
                    catch { }
                }

                // Remove month folders that no longer hold any log files
                foreach (string monthFolder in Directory.GetDirectories(logRoot))
                {
                    try
                    {
                        if (Directory.GetFiles(monthFolder, "*.txt").Length == 0)
                            Directory.Delete(monthFolder);
                    }
                    catch { }
                }
            }
            catch { }
        }

        public void LogActivity(string activity, Color c)
        {
            AppendTrace(activity + "\n", c);

            // Writing to disk is skipped when the log path could not be set up.
            if (!string.IsNullOrEmpty(_logFilePath))
            {
                try
                {
                    File.AppendAllText(_logFilePath, "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + activity + Environment.NewLine);
                }
                catch { }
            }
        }

        public void AppendTrace(string text, Color textcolor)
        {
            try
            {
                // Check for invokeRequired assumes the calling thread is not the same
                // as the user interface thread.
                if (parent.InvokeRequired)
                {

                    // Schedule a call for this function on the UI thread.
                    AppendTraceCallback d = new AppendTraceCallback(AppendTrace);
                    // Invoke blocks until the UI thread has appended the text, which keeps
                    // messages in order.
                    parent.Invoke(d, new object[] { text, textcolor });

                }
                else
                {
                    // Append the text and color to the log screen
                    rtbLogWindow.SelectionStart = rtbLogWindow.Text.Length;
                    rtbLogWindow.SelectionLength = 0;
                    rtbLogWindow.SelectionColor = textcolor;
                    rtbLogWindow.AppendText(text);
                    // Clearing the undo history stops it from growing with every appended message.
                    rtbLogWindow.ClearUndo();
                }
            }
            catch(Exception ex)
            {
                // A failure while logging a failure goes no further, or the two calls would repeat
                // without end; LogActivity still writes it to the day's file.
                if (_loggingTraceFailure)
                    return;
                _loggingTraceFailure = true;
                // Out of memory: clear the log window
                if (ex.Message.Contains("System.OutOfMemoryException"))
                {
                    // This call goes back into AppendTrace; if it fails again, that failure is
                    // not logged again.
                    LogActivity("System Logging has run out of memory, clearing logging window\r\nError" + ex.Message, Color.OrangeRed);
                    _loggingTraceFailure = false;
                    rtbLogWindow.Clear();
                    rtbLogWindow.ClearUndo();
                    return;
                }
                else
                {
                    LogActivity("Exception in AppendTrace function\r\nError: " + ex.Message, Color.OrangeRed);
                    _loggingTraceFailure = false;
                }
            }

        }
        #endregion
    }

}
