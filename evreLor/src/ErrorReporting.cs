/*
 * Writes timestamped lines to daily text files and reports errors by e-mail through Emails. At
 * most 15 e-mails are attempted per 24-hour window; a window opens with the first error after the
 * previous one has ended. The ErrorEncountered overloads share one flow: count the error under the
 * lock, build an HTML table and send it, log a failed send, then log the error itself. Write
 * failures are reported with logging turned off, and each write may trigger DeleteOldLogs, which
 * prunes at most once a day.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace evreLor;

public class ErrorReporting : IDisposable
    {
    /// <summary>
    /// Starting far in the past makes the first error reset the counter and open a fresh window.
    /// </summary>
    private DateTime emlResetDate = DateTime.Parse("Jan 1, 1980");
    private uint errCntToday = 0U;
    /// <summary>
    /// Starting at construction means no cleanup happens until a write occurs at least 24 hours
    /// after the instance was created.
    /// </summary>
    private DateTime dtLastLogClear = DateTime.UtcNow;

    public void Dispose()
        {

        }

    public string LogFilePath { get; set; } = AppDomain.CurrentDomain.BaseDirectory.Trim();
    /// <summary>
    /// Reading this also normalizes LogFilePath in place, trimming it and adding a trailing
    /// backslash; the local date in the name starts a new file each day.
    /// </summary>
    public string LogFileName
        {
        get
            {
            this.LogFilePath = this.LogFilePath.Trim();
            if (!this.LogFilePath.EndsWith("\\")) this.LogFilePath += "\\";

            string strFileNameWithOutExtension = Path.GetFileNameWithoutExtension(this.AppName);
            string strFileName = $"log{strFileNameWithOutExtension}_{DateTime.Now:yyyyMMdd}.txt";
            return Path.Combine(this.LogFilePath, strFileName);
            }
        }

    /// <summary>
    /// Same daily name plus " - ERRORS"; this getter leaves LogFilePath untouched and relies on
    /// Path.Combine for any missing separator.
    /// </summary>
    public string ErrorLogFileName
        {
        get
            {
            string strFileNameWithOutExtension = Path.GetFileNameWithoutExtension(this.AppName);
            string strFileName = $"log{strFileNameWithOutExtension}_{DateTime.Now:yyyyMMdd} - ERRORS.txt";
            return Path.Combine(this.LogFilePath, strFileName);
            }
        }

    public string AppName { get; set; } = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName.Trim());

    public string MachineName { get; set; } = Environment.MachineName.Trim();

    /// <summary>
    /// Static, so writes, counter updates and sends of every instance share one lock; Monitor locks
    /// are re-entrant, which lets ErrorEncountered run from a write's catch while the lock is held.
    /// </summary>
    private static object syncObject = new object();

    public void WriteError(string MsgToWrite)
        {
        lock (syncObject)
            {
            try
                {
                // FileShare.ReadWrite lets others keep the file open while this appends; the
                // format gives weekday, date, 12-hour time, AM/PM and UTC offset, and the extra
                // newline leaves a blank line after each entry.
                using (StreamWriter file = new StreamWriter(File.Open(this.ErrorLogFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true })
                    {
                    file.WriteLine("{0:ddd MM/dd/yyyy hh:mm:ss tt zzz}: {1}\n", DateTimeOffset.Now, MsgToWrite.Trim());
                    }
                this.DeleteOldLogs();
                }
            catch (Exception exc)
                {
                // LogTheError is false so this only e-mails; logging would call WriteLog, which
                // could fail the same way again.
                this.ErrorEncountered("WriteError", exc, false);
                }
            }
        }

    public void WriteLog(string MsgToWrite)
        {
        lock (syncObject)
            {
            try
                {
                using (StreamWriter file = new StreamWriter(File.Open(this.ErrorLogFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true })
                    {
                    file.WriteLine("{0:ddd MM/dd/yyyy hh:mm:ss tt zzz}: {1}\n", DateTimeOffset.Now, MsgToWrite.Trim());
                    }
                this.DeleteOldLogs();
                }
            catch (Exception exc)
                {
                this.ErrorEncountered("WriteLog", exc, false);
                }
            }
        }

    /// <summary>
    /// Text-only report, so the Source, Target Site and Stack Trace rows show Unknown.
    /// </summary>
    public void ErrorEncountered(string theArea, string ErrorMessage, bool LogTheError = true)
        {
        bool blnSendEmail;
        lock (syncObject)
            {
            // Reset the daily e-mail counter
            if (DateTime.UtcNow.Subtract(this.emlResetDate).TotalHours >= 24) { this.emlResetDate = DateTime.UtcNow; this.errCntToday = 0U; }
            // Post-increment compares the count before adding, so counts 0 through 14 pass and at
            // most 15 e-mails are attempted per window; later errors are still logged when
            // LogTheError is set.
            blnSendEmail = this.errCntToday++ < 15U;
            }
        if (blnSendEmail)
            {
            try
                {
                // Building and sending under the shared lock makes concurrent reports go out one
                // at a time.
                lock (syncObject)
                    {
                    using (Emails e = new Emails
                        {
                        Subject = $"{this.MachineName}.{this.AppName} - Message"
                        })
                        {
                        StringBuilder strMsg = new StringBuilder();
                        e.AddAddress(enuAddressType.From, "support@mailer.example", "Support Desk");
                        e.AddAddress(enuAddressType.To, "alerts@mailer.example", "Alert Recipient");
                        strMsg.AppendFormat("An error has occurred in {0}:<br /><br />", this.AppName);
                        strMsg.AppendLine("<table cellpadding='4' cellspacing='4'>");
                        if (!string.IsNullOrWhiteSpace(theArea)) strMsg.AppendFormat("<tr><td class='hi'>Area:</td><td>{0}</td></tr>", theArea);
                        strMsg.AppendFormat("<tr><td class='hi'>Message</td><td>{0}</td></tr>", Regex.Replace(ErrorMessage, @"\r\n|\r|\n", "<br />"));
                        strMsg.AppendLine("<tr><td class='hi'>Source</td><td>Unknown</td></tr>");
                        strMsg.AppendLine("<tr><td class='hi'>Target Site</td><td>Unknown</td></tr>");
                        strMsg.AppendLine("<tr><td class='hi'>Stack Trace</td><td>Unknown</td></tr>");
                        strMsg.AppendLine("</table>");
                        e.HtmlBody = strMsg.ToString();
                        e.Send();
                        }
                    }
                }
            catch (Exception exc)
                {
                // A failed send is logged with its full exception text, and the original message
                // is still logged below.
                if (LogTheError) this.WriteLog(theArea + ":: " + exc.ToString());
                }
            }
        if (LogTheError) this.WriteLog(theArea + ":: " + ErrorMessage);
        }

    /// <summary>
    /// Uses the direct caller's stack frame as "Type.Method" for the area; if that lookup throws,
    /// the area becomes UNKNOWN!.
    /// </summary>
    public void ErrorEncountered(Exception exc, bool LogTheError = true)
        {
        string theArea;
        var stackTrace = new StackTrace();        // get call stack

        try
            {
            theArea = $"{stackTrace.GetFrame(1).GetMethod().ReflectedType.Name}.{stackTrace.GetFrame(1).GetMethod().Name}";
            }
        catch
            {
            theArea = "UNKNOWN!";
            }
        this.ErrorEncountered(theArea, exc, LogTheError);
        }

    public void ErrorEncountered(string theArea, Exception exc, bool LogTheError = true)
        {
        bool blnSendEmail;
        lock (syncObject)
            {
            // Reset the daily e-mail counter
            if (DateTime.UtcNow.Subtract(this.emlResetDate).TotalHours >= 24) { this.emlResetDate = DateTime.UtcNow; this.errCntToday = 0U; }
            blnSendEmail = this.errCntToday++ < 15U;
            }
        if (blnSendEmail)
            {
            try
                {
                lock (syncObject)
                    {
                    using (Emails e = new Emails
                        {
                        Subject = $"{this.MachineName}.{this.AppName} - Message"
                        })
                        {
                        StringBuilder strMsg = new StringBuilder();
                        e.AddAddress(enuAddressType.From, "support@mailer.example", "Support Desk");
                        e.AddAddress(enuAddressType.To, "alerts@mailer.example", "Alert Recipient");
                        strMsg.AppendFormat("An error has occurred in {0}:<br /><br />", this.AppName);
                        strMsg.AppendLine("<table cellpadding='4' cellspacing='4'>");
                        if (!string.IsNullOrWhiteSpace(theArea)) strMsg.AppendFormat("<tr><td class='hi'>Area:</td><td>{0}</td></tr>", theArea);
                        // Null exception fields become empty text first, because Regex.Replace
                        // throws on null input.
                        strMsg.AppendFormat("<tr><td class='hi'>Message</td><td>{0}</td></tr>", Regex.Replace((exc.Message ?? string.Empty), @"\r\n|\r|\n", "<br />"));
                        strMsg.AppendFormat("<tr><td class='hi'>Source</td><td>{0}</td></tr>", Regex.Replace((exc.Source ?? string.Empty), @"\r\n|\r|\n", "<br />"));
                        strMsg.AppendFormat("<tr><td class='hi'>Target Site</td><td>{0}</td></tr>", Regex.Replace((exc.TargetSite?.ToString() ?? string.Empty), @"\r\n|\r|\n", "<br />"));
                        strMsg.AppendFormat("<tr><td class='hi'>Stack Trace</td><td>{0}</td></tr>", Regex.Replace((exc.StackTrace ?? string.Empty), @"\r\n|\r|\n", "<br />"));

                        strMsg.AppendLine("</table>");
                        e.HtmlBody = strMsg.ToString();
                        e.Send();
                        }
                    }
                }
            catch (Exception emlExc)
                {
                if (LogTheError) this.WriteLog(theArea + ":: " + emlExc.ToString());
                }
            }
        // Logs the full exception text whether or not the e-mail went out.
        if (LogTheError) this.WriteLog(theArea + ":: " + exc.ToString());
        }

    /// <summary>
    /// Deletes every file in LogFilePath matching log*.txt that has not been written for 40 days,
    /// which covers both daily logs, error logs and any other matching file; files that cannot be
    /// deleted are skipped.
    /// </summary>
    private void DeleteOldLogs()
        {
        // only do once per day
        if (DateTime.UtcNow.Subtract(this.dtLastLogClear).TotalHours >= 24)
            {
            try
                {
                foreach (string fileWithPath in Directory.GetFiles(this.LogFilePath, "log*.txt"))
                    {
                    FileInfo fi = new FileInfo(fileWithPath);

                    //  files must be older than 40 days before we even look at them.
                    if (DateTime.UtcNow.Subtract(fi.LastWriteTimeUtc).TotalDays >= 40)
                        {
                        try
                            {
                            File.Delete(fileWithPath);
                            }
                        catch
                            {
                            //  Do nothing -- this happens quite a bit if the file is "open" by another program.
                            }
                        }
                    }

                }
            finally
                {
                // Recorded even when listing the folder throws, so a failed cleanup waits another
                // 24 hours; that exception still reaches the calling write's catch.
                this.dtLastLogClear = DateTime.UtcNow;
                }
            }
        }
    }
