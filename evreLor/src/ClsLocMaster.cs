/*
 * Loads the whole location master once from a stored procedure and answers lookups by DataUID or
 * LocationID from memory. The first FindByDataUID or FindByLocationID call triggers Init, which
 * fills two dictionaries with separate element copies. Each find then stores its hit, or null, as
 * the current element, and every public property reads from that element. FriendlyComesFromRoot
 * and IncludeRoots are sent as procedure parameters, so they only take effect if set before the
 * first find.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Microsoft.Data.SqlClient;

namespace evreLor
{
    public class ClsLocMaster : IDisposable
    {
        public bool FriendlyComesFromRoot { get; set; } = true;
        public bool IncludeRoots { get; set; } = true;

        /// <summary>
        /// DataUID keys ignore case, so two UIDs that differ only in case count as one and the
        /// first row read wins.
        /// </summary>
        private Dictionary<string, MdlLocationElement> dctLocationDataUID = new Dictionary<string, MdlLocationElement>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<int, MdlLocationElement> dctLocationLocID = new Dictionary<int, MdlLocationElement>();

        /// <summary>
        /// One row of the location master. Each instance belongs to only one of the two
        /// dictionaries.
        /// </summary>
        private class MdlLocationElement
        {
            public string DataUID { get; set; } = "";
            public int LocationID { get; set; } = -1;
            /// <summary>
            /// Phone Number
            /// </summary>
            public string LocPhone { get; set; } = "";
            /// <summary>
            /// Area code of the Location Phone
            /// </summary>
            public string LocAreaCode { get; set; } = "";
            /// <summary>
            /// The RootID
            /// </summary>
            public int RootID { get; set; } = -1;
            /// <summary>
            /// RootId and kmFriendlyName
            /// </summary>
            public string CustomerAndRootID { get; set; } = "";
            public string FriendlyName { get; set; } = "";
            public string CustomerReference { get; set; } = "";
            /// <summary>
            /// Name of the Comapny with store number omitted
            /// </summary>
            public string Customer { get; set; } = "";
            /// <summary>
            /// Store Number
            /// </summary>
            public string Division { get; set; } = "";
            public int LocationType { get; set; } = -1;

        }

        /// <summary>
        /// Null before any find and after a miss, because TryGetValue writes null when the key is
        /// absent.
        /// </summary>
        private MdlLocationElement curLocElement;
        #region Interface-Level Variables and Properties
        /// <summary>
        /// This and the other string properties return an empty string when there is no current
        /// element.
        /// </summary>
        public string DataUID
        {
            get
            {
                if (curLocElement != null) return curLocElement.DataUID;
                else return string.Empty;
            }
        }
        public int? LocationID
        {
            // Reports 0 when there is no current element, while RootID below reports null in that
            // case.
            get { return curLocElement?.LocationID ?? 0; }
        }

        public string Customer
        {
            get
            {
                if (curLocElement != null) return curLocElement.Customer;
                else return string.Empty;
            }
        }
        public string Division
        {
            get
            {
                if (curLocElement != null) return curLocElement.Division;
                else return string.Empty;
            }
        }
        public string LocAreaCode
        {
            get
            {
                if (curLocElement != null) return curLocElement.LocAreaCode;
                else return string.Empty;
            }
        }
        public string CustomerAndRootID
        {
            get
            {
                if (curLocElement != null) return curLocElement.CustomerAndRootID;
                else return string.Empty;
            }
        }
        public string LocPhone
        {
            get
            {
                if (curLocElement != null) return curLocElement.LocPhone;
                else return string.Empty;
            }
        }

        public int? RootID
        {
            get { return curLocElement?.RootID; }
        }
        public string kmFriendlyName
        {
            get
            {
                if (curLocElement != null) return curLocElement.FriendlyName;
                else return string.Empty;
            }
        }

        public string CustomerReference
        {
            get
            {
                if (curLocElement != null) return curLocElement.CustomerReference;
                else return string.Empty;
            }
        }
        /// <summary>
        /// True only if the most recent find succeeded.
        /// </summary>
        public bool LastMatch
        {
            get { return (curLocElement != null); }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// A null DataUID makes the dictionary lookup throw ArgumentNullException.
        /// </summary>
        public bool FindByDataUID(string DataUID)
        {
            Init();
            return dctLocationDataUID.TryGetValue(DataUID, out curLocElement);
        }

        public bool FindByLocationID(int LocationID)
        {
            Init();
            return dctLocationLocID.TryGetValue(LocationID, out curLocElement);
        }

        private bool didInit = false;
        private void Init()
        {
            // The flag is set before the query runs, so if loading throws, later finds do not
            // retry and search whatever was loaded, possibly nothing.
            if (!didInit)
            {
                didInit = true;
                using (SqlConnection cn = new SqlConnection(Constants.cnPortal))
                using (var cmd = new SqlCommand("loc.[ViewLocationMaster]", cn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // DeriveParameters asks the server for the procedure's parameter list and
                    // needs an open connection, so Open comes first. The three names below must
                    // appear in that list or the indexer throws.
                    cn.Open();
                    SqlCommandBuilder.DeriveParameters(cmd);

                    cmd.Parameters["@RootID"].Value = DBNull.Value;
                    // The two bool options are sent as bytes, 1 for true and 0 for false.
                    cmd.Parameters["@FriendlyNameComesFromRoot"].Value = Convert.ToByte(FriendlyComesFromRoot == true ? 1 : 0);
                    cmd.Parameters["@IncludeRoots"].Value = Convert.ToByte(IncludeRoots == true ? 1 : 0);

                    // Let's populate our dictionary's
                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            // Pass 0 fills the DataUID dictionary and pass 1 the LocationID
                            // dictionary. Each pass builds its own element, and a key already
                            // present keeps the first row read with it.
                            for (byte i = 0; i < 2; i++)
                            {
                                bool DoAdd = false;
                                // A DBNull DataUID becomes an empty-string key and a DBNull
                                // LocationID becomes 0, so such rows share those keys and only the
                                // first is kept.
                                if (i == 0 && !dctLocationDataUID.ContainsKey(rdr["DataUID"]?.ToString()?.Trim() ?? string.Empty)) DoAdd = true;
                                if (i == 1 && !dctLocationLocID.ContainsKey(rdr["LocationID"] is DBNull ? 0 : Convert.ToInt32(rdr["LocationID"]))) DoAdd = true;

                                if (DoAdd)
                                {
                                    // CustomerAndRootID joins the raw RootID, or 0, and the
                                    // untrimmed friendly name with a space: RootID 12 and name
                                    // North give 12 North. Customer and Division are trimmed on
                                    // the right only, and a null LocationType becomes 5000.
                                    var newLocElement = new MdlLocationElement()
                                    {
                                        DataUID = rdr["DataUID"]?.ToString()?.Trim() ?? string.Empty,
                                        LocPhone = rdr["LocPhone"]?.ToString()?.Trim() ?? string.Empty,
                                        LocationID = rdr["LocationID"] is DBNull ? 0 : Convert.ToInt32(rdr["LocationID"]),
                                        RootID = rdr["RootID"] is DBNull ? 0 : Convert.ToInt32(rdr["RootID"]),
                                        FriendlyName = rdr["kmFriendlyName"]?.ToString()?.Trim() ?? string.Empty,
                                        CustomerReference = rdr["CustomerReference"]?.ToString()?.Trim() ?? string.Empty,
                                        CustomerAndRootID = string.Format("{0} {1}", rdr["RootID"] is DBNull ? 0 : rdr["RootID"], rdr["kmFriendlyName"] ?? string.Empty),
                                        Customer= rdr["Customer"]?.ToString()?.TrimEnd() ?? string.Empty,
                                        Division = rdr["Division"]?.ToString()?.TrimEnd() ?? string.Empty,
                                        LocationType = rdr["LocationType"] is DBNull ? 5000 : Convert.ToInt32(rdr["LocationType"])
                                    };

                                    // The area code is the first three characters of the phone as
                                    // stored, so 5551234567 gives 555. Phones shorter than three
                                    // characters give an empty code.
                                    if (newLocElement.LocPhone.Length>=3)
                                        newLocElement.LocAreaCode = newLocElement.LocPhone.Substring(0,3);
                                    else
                                        newLocElement.LocAreaCode = "";
                                        

                                    if (i == 0) dctLocationDataUID.Add(newLocElement.DataUID, newLocElement);
                                    else dctLocationLocID.Add(newLocElement.LocationID, newLocElement);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears both dictionaries but leaves didInit and the current element unchanged. Later
        /// finds therefore do not reload and return false, while the properties keep showing the
        /// last match until a find misses.
        /// </summary>
        public void Dispose()
        {
            dctLocationDataUID.Clear();
            dctLocationLocID.Clear();
        }

        #endregion

    }
}
