/*
 * Writes timestamped entries to a daily log file beside the application, mails exception details,
 * and removes old log files. Each of the three public methods guards its work with its own lock
 * object, so logging, mailing and cleanup never wait on each other. Each also swallows its own
 * failures, so a reporting problem never reaches the caller. WriteLog and ErrorEncountered both
 * call DeleteOldLogs after leaving their lock, so cleanup rides on normal traffic while its own
 * time check limits it to one pass a day.
 */
using Microsoft.Data.SqlClient;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace evreLor
{
    public static class ClsErrorReporting
    {
        /// <summary>
        /// Starts as the application base directory. The LogFileName getter may append a backslash
        /// to it, and that change stays in place for WriteLog and DeleteOldLogs too.
        /// </summary>
        private static string LogfilePath { get; set; } = AppDomain.CurrentDomain.BaseDirectory.Trim();
        private static string AppName { get; set; } = AppDomain.CurrentDomain.FriendlyName.Trim();
        private static string MachineName { get; set; } = Environment.MachineName.Trim();
        /// <summary>
        /// Built from the friendly name without its extension, so an executable named Tool.exe
        /// yields logTool.
        /// </summary>
        private static string LogFileBasename { get; set; } = string.Format("log{0}", Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName.Trim()));

        private static string LogFileName
        {
            get
            {
                string strFName = string.Empty;

                // make sure the path ends with a "\"
                if (!LogfilePath.EndsWith("\\")) LogfilePath += "\\";

                // Falls back to log plus AppName only when the base name has been blanked.
                if (string.IsNullOrWhiteSpace(LogFileBasename))
                    LogFileBasename = string.Format("log{0}", AppName);

                // Gives the base name, an underscore, the date as yyyyMMdd and .txt, such as
                // logTool_ followed by eight digits, and joins that onto LogfilePath.
                strFName = string.Format("{0}_{1:yyyyMMdd}.txt", LogFileBasename, DateTime.Now);
                return Path.Combine(LogfilePath, strFName);
            }
        }
        #region "Utility Methods"
        /// <summary>
        /// Writes the specified msgToWrite in the logs
        /// </summary>
        /// <param name="msgToWrite"></param>
        public static void WriteLog(string msgToWrite)
        {
            lock (writeLock)
            {
                // A null message throws on Trim and, like any I/O failure, is swallowed here, so
                // that entry is silently lost.
                try
                {
                    // The file is opened in append mode on each call, so every entry is flushed
                    // and the file is released. The name here is log, AppName and the date with no
                    // separator, one file per day. The format's trailing \n plus WriteLine's own
                    // line ending leaves a blank line between entries.
                    using (StreamWriter sw = new StreamWriter(Path.Combine(LogfilePath, $"log{AppName}{DateTime.Now:yyyyMMdd}.txt"), append: true))
                        sw.WriteLine("{0:ddd MM/dd/yyyy hh:mm:ss tt} -- {1}\n", DateTime.Now, msgToWrite.Trim());

                }
                catch
                {}
            }
            // Called outside writeLock so a cleanup pass never holds up other writers.
            DeleteOldLogs();
        }

        /// <summary>
        /// Deletes log files older than 40 days
        /// </summary>
        public static void DeleteOldLogs()
        {
            lock (cleanupLock)
            {
                // The first call runs a pass because the field starts five seconds in the past.
                // After that, at most one pass runs per 24 hours.
                if (DateTimeOffset.Now > dtNextLogClear)
                {
                    // Moved forward before scanning, so a pass that fails still counts and the
                    // next attempt waits a full day.
                    dtNextLogClear = DateTimeOffset.Now.AddHours(24);
                    try
                    {
                        // The log*.txt pattern matches files named by either WriteLog or
                        // LogFileName.
                        foreach (string strFile in Directory.GetFiles(LogfilePath, "log*.txt"))
                        {
                            try
                            {
                                var fi = new FileInfo(strFile);
                                // Requires strictly more than 40 days since the last UTC write: a
                                // file last touched 41 days ago is removed, but one exactly 40.0
                                // days old stays. The per-file catch skips a locked file without
                                // stopping the rest.
                                if (System.DateTime.UtcNow.Subtract(fi.LastWriteTimeUtc).TotalDays > 40)
                                    File.Delete(strFile);
                            }
                            catch { }
                        }
                    }
                    catch
                    {}
                }
            }
        }

        /// <summary>
        /// Emails the errors to the developer
        /// </summary>
        /// <param name="ex"></param>
        public static void ErrorEncountered(Exception ex, string txtArea = "")
        {
            lock (mailLock)
            {
                try
                {
                    // A failure building or sending the mail, including a null ex, is swallowed by
                    // the catch below, so callers get no signal.
                    using (Emails mailClass = new Emails()
                    {
                        Subject=MachineName+"."+ClsErrorReporting.AppName+" - Message",
                        SendMethod=enuSendMethod.OnsiteServer
                    })
                    {
                        mailClass.AddAddress(enuAddressType.From, "support@company.example", "Error Encountered");
                        mailClass.AddAddress(enuAddressType.To, "developer@company.example", "Developer");
                        // The Area row appears only when txtArea is not blank. Message, source,
                        // target site and stack trace each get one table row.
                        mailClass.HtmlBody = "<h2>An error has occurred in " + AppName + "</h2><br />\n" +
                                     "<table cellpadding='4' cellspacing='4'>" + (!string.IsNullOrWhiteSpace(txtArea) ? "<tr><td class='hi'>Area:</td><td>" + (txtArea) + "</td></tr>" : "") + "<tr><td class='hi'>Message</td><td>" +
                                      Regex.Replace(ex.Message, "(\r\n|\n\r|\r|\n)", "<br />") +
                                     "</td></tr><tr><td class='hi'>Source</td><td>" +
                                      Regex.Replace(ex.Source ?? string.Empty, "(\r\n|\n\r|\r|\n)", "<br />") +
                                     "</td></tr><tr><td class='hi'>Target Site</td><td>" +
                                      Regex.Replace(ex.TargetSite?.ToString() ?? string.Empty, "(\r\n|\n\r|\r|\n)", "<br />") +
                                     "</td></tr><tr><td class='hi'>Stack Trace</td><td>" +
                                      Regex.Replace(ex.StackTrace ?? string.Empty, "(\r\n|\n\r|\r|\n)", "<br />") +
                                     "</td></tr></table>";
                        mailClass.Send();
                    }
                }
                catch
                {}
            }
            // Runs after the mail lock is released, as in WriteLog.
            DeleteOldLogs();
        }

        private static DateTimeOffset dtNextLogClear = DateTimeOffset.Now.AddSeconds(-5);

        #endregion

        #region "Begin Threading Area"
        /// <summary>
        /// Separate locks mean a slow mail send does not block log writes, and two cleanup checks
        /// cannot run at once.
        /// </summary>
        private static object mailLock = new object();
        private static object cleanupLock = new object();
        private static object writeLock = new object();
        #endregion
    }
}
