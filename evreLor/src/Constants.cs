/*
 * Holds connection strings, share roots and SMTP setting lookups used across the program. The
 * connection strings all use Windows integrated authentication and accept the server certificate
 * without validating it, and all but one enable multiple active result sets. Each of the three
 * smtp methods opens a fresh connection to the Common database per call and reads one key from its
 * flags table. On any failure they fall back to a fixed value, so callers always get a string but
 * cannot tell a stored value from the fallback.
 */
using Microsoft.Data.SqlClient;

namespace evreLor
{
    public class Constants
    {
        public const string cnAdhocs = "Server=sqlmain.example; Database=Adhocs; Integrated Security=SSPI; MultipleActiveResultSets=True;TrustServerCertificate=True;";
        public const string cnPortal = "Server=sqlmain.example; Database=kmPortal; Integrated Security=SSPI;MultipleActiveResultSets=True;TrustServerCertificate=True;";
        public const string cnRDB = "Server=sqlmain.example; Database=KMRDB; Integrated Security=SSPI;MultipleActiveResultSets=True;TrustServerCertificate=True;";
        public const string cnCommon = "Server=sqlmain.example; Database=Common; Integrated Security=SSPI;MultipleActiveResultSets=True;TrustServerCertificate=True;";
        public const string cnSentMail = "Server=sqlmain.example; Database=kmSentMail; Integrated Security=SSPI;MultipleActiveResultSets=True;TrustServerCertificate=True;";
        public const string cnSelections = "Server=sqlmain.example; Database=Selections; Integrated Security=SSPI;MultipleActiveResultSets=True;TrustServerCertificate=True;";
        public const string cnInformedVisibility = "Server=sqlmain.example; Database=USPS_InformedVisibility; Integrated Security=SSPI;MultipleActiveResultSets=True;TrustServerCertificate=True;";
        public const string cnMyCarHq = "Server=sqlmain.example; Database=MyCarHQ; Integrated Security=SSPI;MultipleActiveResultSets=True;TrustServerCertificate=True;";
        public const string cnCustomerReviews = "Server=sqlmain.example; Database=CustomerReviews; Integrated Security=SSPI; MultipleActiveResultSets=True;TrustServerCertificate=True;";
        /// <summary>
        /// The only string here without MultipleActiveResultSets, so a connection made from it can
        /// have only one open reader at a time.
        /// </summary>
        public const string cnWoprEmailServer = "Server=mailsql1.example;Database=hMailServer;Integrated Security=SSPI;TrustServerCertificate=True;";
        public const string cnSysReplication = "Server=sqlmain.example;Database=sysReplication;Integrated Security=SSPI; MultipleActiveResultSets=True;TrustServerCertificate=True;";
        public const string cnOpportunities = "Server=sqlmain.example;Database=Opportunities;Integrated Security=SSPI; MultipleActiveResultSets=True;TrustServerCertificate=True;";
        public const string cnAccounting = "Server=sqlmain.example;Database=Accounting;Integrated Security=SSPI; MultipleActiveResultSets=True;TrustServerCertificate=True;";
        public const string cnKeyMail = "Server=sqlmain.example;Database=KeyMail;Integrated Security=SSPI; MultipleActiveResultSets=True;TrustServerCertificate=True;";
        public const string cnWorks = "Server=sqlmain.example;Database=Works;Integrated Security=SSPI; MultipleActiveResultSets=True;TrustServerCertificate=True;";
        public const string cnWelrolixStores = "Server=sqlmain.example;Database=WelrolixStores;Integrated Security=SSPI; MultipleActiveResultSets=True;TrustServerCertificate=True;";
        public const string cnInMarketNow = "Server=sqlmain.example;Database=InMarketNow;Integrated Security=SSPI; MultipleActiveResultSets=True;TrustServerCertificate=True;";
        public const string cnMarketing = "Server=sqlmain.example;Database=Marketing;Integrated Security=SSPI; MultipleActiveResultSets=True;TrustServerCertificate=True;";
        public const string cnPhoenixEmailServer = "Server=mailsql2.example;Database=hMailServer;Integrated Security=SSPI; MultipleActiveResultSets=True;TrustServerCertificate=True;";


        /// <summary>
        /// Network share roots, written as verbatim strings so the backslashes need no escaping.
        /// </summary>
        public const string KDrive = @"\\fileserver.example\K";
        public const string FtpRoot = @"\\ftpserver.example\ftproot$";

        /// <summary>
        /// Each call is a separate database round trip with no caching, limited to 15 seconds by
        /// CommandTimeout.
        /// </summary>
        public static string smtpMailServer()
        {
            string retVal = "";
            try
            {
                // The value is converted to varchar(50) in SQL, so anything longer arrives cut to
                // 50 characters.
                using (SqlConnection cn = new SqlConnection(cnCommon))
                using (SqlCommand cmd = new SqlCommand("Select convert(varchar(50), [Value]) [Value] From [dbo].[_dbFlags] Where [Key]='smtpMailServer'", cn) { CommandTimeout = 15 })
                {
                    cn.Open();
                    // ExecuteScalar returns null when the key has no row, and ToString then throws
                    // into the fallback. A stored NULL comes back as DBNull, whose ToString gives
                    // an empty string that is returned as it is.
                    retVal = cmd.ExecuteScalar().ToString();
                }
            }
            catch { retVal = "192.168.187.205"; }
            return retVal;
        }

        /// <summary>
        /// Same pattern as smtpMailServer, reading the smtpUserName key.
        /// </summary>
        public static string smtpUserName()
        {
            string retVal = "";
            try
            {
                using (SqlConnection cn = new SqlConnection(cnCommon))
                using (SqlCommand cmd = new SqlCommand("Select convert(varchar(50), [Value]) [Value] From [dbo].[_dbFlags] Where [Key]='smtpUserName'", cn) { CommandTimeout = 15 })
                {
                    cn.Open();
                    retVal = cmd.ExecuteScalar().ToString();
                }
            }
            catch { retVal = "support@company.example"; }
            return retVal;
        }

        /// <summary>
        /// Same pattern for the smtpPassword key, with its own fallback on any failure.
        /// </summary>
        public static string smtpPassword()
        {
            string retVal = "";
            try
            {
                using (SqlConnection cn = new SqlConnection(cnCommon))
                using (SqlCommand cmd = new SqlCommand("Select convert(varchar(50), [Value]) [Value] From [dbo].[_dbFlags] Where [Key]='smtpPassword'", cn) { CommandTimeout = 15 })
                {
                    cn.Open();
                    retVal = cmd.ExecuteScalar().ToString();
                }
            }
            catch { retVal = "SMTP_PASSWORD_PLACEHOLDER"; }
            return retVal;
        }

    }
}
