/*
 * Scans the subfolders of a job-packet work folder and turns each usable one into a status record.
 * GetList skips folders whose paths end in _Archive or OLD plus digits, and folders without
 * Summary.json. For each remaining folder it reads the summary entries, takes step flags from the
 * first entry, collects up to two mail dates, and checks the first .tab file for variable-layout
 * values. A failure inside one folder drops only that folder and adds its message to an error
 * list. That list persists across calls until ClearErrors runs, and HasErrors and GetErrors read
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;

namespace evreLor
{
    public class ClsJobPacketProcessing
    {
        /// <summary>
        /// Collects messages from every GetList call; only ClearErrors empties it.
        /// </summary>
        private List<string> lstErrors = new List<string>();
        public string InProcessFolder { get; set; } = @"\\fileserver.example\k\Mail\InProcess";
        public bool HasErrors
        {
            get { return lstErrors.Count > 0; }
        }
        public string GetErrors
        {
            // Gives one message per line, in the order the folders failed.
            get { return string.Join("\n", lstErrors.ToArray()); }
        }
        public void ClearErrors()
        {
            lstErrors.Clear();
        }
        public List<ClsJobPackets> GetList()
        {
            var retList = new List<ClsJobPackets>();

            // Sits outside the per-folder try, so a missing or unreachable InProcessFolder throws
            // to the caller instead of being recorded.
            foreach (var directory in Directory.GetDirectories(InProcessFolder))
            {
                try
                {
                    // Matches the end of the full path, ignoring case, so folders named
                    // Job_archive or JobOld12 are skipped, while a name ending in OLD with no
                    // digits is kept.
                    if ((!Regex.IsMatch(directory, @"(_Archive|OLD[0-9]{1,})$", RegexOptions.IgnoreCase)) && File.Exists(Path.Combine(directory, "Summary.json")))
                    {
                        var curPacket = new ClsJobPackets();
                        curPacket.FolderName = Path.GetFileName(directory);

                        string[] ary;
                        List<Dictionary<string, string>> lstJobpacket;

                        string jobPacketFlags = "";
                        string jobPacketRunning = "";

                        using (System.IO.StreamReader rdr1 = new System.IO.StreamReader(Path.Combine(directory, "Summary.json")))
                        {
                            // A summary that deserializes to null becomes an empty list, and an
                            // empty summary produces no record because of the count check below.
                            // Malformed JSON throws and is recorded as an error.
                            lstJobpacket = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(rdr1.ReadToEnd()) ?? new List<Dictionary<string, string>>();
                        }

                        if (lstJobpacket.Count > 0)
                        {
                            // Only the first entry supplies the flag strings. Missing keys leave
                            // them empty, so every step stays No.
                            if (lstJobpacket[0].ContainsKey("ProcessJobPacket Flags"))
                                jobPacketFlags = lstJobpacket[0]["ProcessJobPacket Flags"];
                            if (lstJobpacket[0].ContainsKey("ProcessJobPacket Running"))
                                jobPacketRunning = lstJobpacket[0]["ProcessJobPacket Running"];

                            try
                            {
                                // Distinct Mail Date values fill MailDate1 and MailDate2 from the
                                // first two elements the set enumerates. Any further dates are
                                // ignored.
                                HashSet<DateTime> dateSet = new HashSet<DateTime>();
                                foreach (Dictionary<string, string> dct in lstJobpacket)
                                {
                                    // One unparseable date ends the loop before either property is
                                    // assigned, so both keep their defaults and the packet is
                                    // still listed.
                                    if (dct.ContainsKey("Mail Date") && (!dateSet.Contains(DateTime.Parse(dct["Mail Date"]))))
                                        dateSet.Add(DateTime.Parse(dct["Mail Date"]));
                                }
                                if (dateSet.Count>0)
                                    curPacket.MailDate1 = dateSet.ElementAt(0);
                                if (dateSet.Count > 1)
                                    curPacket.MailDate2 = dateSet.ElementAt(1);
                            }
                            catch { }

                            // Only the first file GetFiles returns is inspected. With no .tab
                            // file, LastWriteTime keeps the moment the record was created.
                            ary = Directory.GetFiles(directory, "*.tab");
                            if (ary.Length > 0)
                            {
                                int colFV;
                                int colBV;
                                System.IO.FileInfo fiTab = new FileInfo(ary[0]);
                                curPacket.LastWriteTime = fiTab.LastWriteTime;
                                // The First .tab containes VDF info
                                using (System.IO.StreamReader tabRdr = new System.IO.StreamReader(ary[0]))
                                {
                                    // Reads the header and the first data row only. If both layout
                                    // columns exist and either value on that row is not the text
                                    // 0, hasVDF becomes Yes.
                                    string[] tabHeader = (tabRdr.ReadLine() ?? string.Empty).Split('\t');
                                    colFV = Array.IndexOf(tabHeader, "FrontVariableLayout");
                                    colBV = Array.IndexOf(tabHeader, "BackVariableLayout");
                                    if (colBV > -1 && colFV > -1)
                                    {
                                        tabHeader = (tabRdr.ReadLine() ?? string.Empty).Split('\t');
                                        // A missing or short data row makes this index throw, and
                                        // the whole folder is then dropped with its message
                                        // recorded.
                                        if (tabHeader[colFV] != "0" || tabHeader[colBV] != "0")
                                            curPacket.hasVDF = "Yes";
                                    }
                                }
                            }
                            else
                                curPacket.hasVDF = "No";

                            // Each step follows the same rule: a whole-word match in the Running
                            // string gives Running, otherwise a match in the Flags string gives
                            // Yes, otherwise the default No stays. Word boundaries keep Unsorted
                            // from counting as Sorted, and Running wins when both strings name the
                            // step.
                            if (Regex.IsMatch(jobPacketRunning, @"\bSorted\b", RegexOptions.IgnoreCase))
                                curPacket.isSorted = "Running";
                            else if (Regex.IsMatch(jobPacketFlags, @"\bSorted\b", RegexOptions.IgnoreCase))
                                curPacket.isSorted = "Yes";

                            if (Regex.IsMatch(jobPacketRunning, @"\bProofDeck\b", RegexOptions.IgnoreCase))
                                curPacket.createdProof = "Running";
                            else if (Regex.IsMatch(jobPacketFlags, @"\bProofDeck\b", RegexOptions.IgnoreCase))
                                curPacket.createdProof = "Yes";

                            if (Regex.IsMatch(jobPacketRunning, @"\bPostedProof\b", RegexOptions.IgnoreCase))
                                curPacket.postedProof = "Running";
                            else if (Regex.IsMatch(jobPacketFlags, @"\bPostedProof\b", RegexOptions.IgnoreCase))
                                curPacket.postedProof = "Yes";

                            if (Regex.IsMatch(jobPacketRunning, @"\bFullDeck\b", RegexOptions.IgnoreCase))
                                curPacket.createdFullDeck = "Running";
                            else if (Regex.IsMatch(jobPacketFlags, @"\bFullDeck\b", RegexOptions.IgnoreCase))
                                curPacket.createdFullDeck = "Yes";

                            if (Regex.IsMatch(jobPacketRunning, @"\bJobTicket\b", RegexOptions.IgnoreCase))
                                curPacket.createdJobTicket = "Running";
                            else if (Regex.IsMatch(jobPacketFlags, @"\bJobTicket\b", RegexOptions.IgnoreCase))
                                curPacket.createdJobTicket = "Yes";

                            // The word Printed sets printedJobTicket.
                            if (Regex.IsMatch(jobPacketRunning, @"\bPrinted\b", RegexOptions.IgnoreCase))
                                curPacket.printedJobTicket = "Running";
                            else if (Regex.IsMatch(jobPacketFlags, @"\bPrinted\b", RegexOptions.IgnoreCase))
                                curPacket.printedJobTicket = "Yes";

                            if (Regex.IsMatch(jobPacketRunning, @"\bSentDownstairs\b", RegexOptions.IgnoreCase))
                                curPacket.sentDownstairs = "Running";
                            else if (Regex.IsMatch(jobPacketFlags, @"\bSentDownstairs\b", RegexOptions.IgnoreCase))
                                curPacket.sentDownstairs = "Yes";

                            // Added only after every step has succeeded, so a failing folder never
                            // yields a partial record.
                            retList.Add(curPacket);
                        }
                    }
                }
                catch(Exception ex)
                {
                    lstErrors.Add(ex.Message);
                }
            }

            return retList;
        }

        /// <summary>
        /// Status record for one packet folder. The step fields hold No, Yes or Running, and hasVDF
        /// holds only Yes or No.
        /// </summary>
        public class ClsJobPackets
        {
            public DateTime LastWriteTime { get; set; } = DateTime.Now;
            public string FolderName { get; set; } = "";
            public string isSorted { get; set; } = "No";
            public string hasVDF { get; set; } = "No";
            public string createdProof { get; set; } = "No";
            public string postedProof { get; set; } = "No";
            public string createdFullDeck { get; set; } = "No";
            public string createdJobTicket { get; set; } = "No";
            public string printedJobTicket { get; set; } = "No";
            public string sentDownstairs { get; set; } = "No";
            /// <summary>
            /// A fixed early value marks a mail date that was not found or not parsed. MailDate2
            /// keeps it whenever fewer than two distinct dates exist.
            /// </summary>
            public DateTime MailDate1 { get; set; } = new DateTime(1980, 1, 1);
            public DateTime MailDate2 { get; set; } = new DateTime(1980, 1, 1);
        }
    }
}
