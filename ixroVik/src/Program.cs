/*
 * Configures log4net from log4net.config in the application folder and records a version string,
 * then either hosts ServiceMain as a Windows service through Topshelf or, when a debugger is
 * attached, runs a console routine instead. That routine opens a SQL Server connection, uses SMO
 * to find the objects one table depends on, and prints a create script for each of them in
 * dependency order.
 */
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using ixroVik.ClassObj;
using log4net;
using log4net.Config;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Topshelf;

namespace ixroVik
{
    internal class Program
    {
        #region "    Declarations    "

        /// <summary>
        /// Used to find log4net.config, so the config is read from the executable's folder rather
        /// than the current working directory.
        /// </summary>
        internal static string AppPath = AppDomain.CurrentDomain.BaseDirectory.Trim();
        internal static string AppName = AppDomain.CurrentDomain.FriendlyName.Trim();
        internal static string MachineName = Environment.MachineName.Trim();
        internal static string ProgramVersion = string.Empty;
        internal static bool exitNow = false;

        #endregion "Declarations"

        private static void Main(string[] args)
        {
            var logRepository = log4net.LogManager.GetRepository(Assembly.GetEntryAssembly());
            XmlConfigurator.Configure(logRepository, new System.IO.FileInfo(System.IO.Path.Combine(AppPath, "log4net.config")));
            // Exposes the process name to log4net layouts as the Application property.
            log4net.GlobalContext.Properties["Application"] = AppName;
            // Runs before either branch, so ProgramVersion is already set by the time any service
            // or test code reads it.
            SetProgramVersion();
            // With a debugger attached, the service host never starts; only Test1 runs.
            if (Debugger.IsAttached)
            {
                Test1();
            }
            else
            {
                HostFactory.Run(x =>
                {
                    x.Service<ServiceMain>();
                    // If the service fails, the service control manager restarts it after 15
                    // seconds.
                    x.EnableServiceRecovery(r => r.RestartService(TimeSpan.FromSeconds(15)));
                    x.SetServiceName("ixroVik");
                    x.StartAutomaticallyDelayed();
                    x.SetDescription("Will handle replicating of tables in SQL between two servers.");
                    x.UseLog4Net();
                });
            }
        }

        private static void SetProgramVersion()
        {
            string Filename = Process.GetCurrentProcess().MainModule.FileName;
            FileInfo fi = new FileInfo(Filename);
            DateTime lastModified = fi.LastWriteTime;
            ProgramVersion = string.Format("{0} ({1:d-MMM-yyyy})", FileVersionOf(Filename), lastModified);
        }

        /// <summary>
        /// Builds the version from the product version parts, not the file version parts. For
        /// example, parts 2, 1, 0 and 0 give 2.1.0.0. Any exception, such as an unreadable file,
        /// returns 1.0 instead.
        /// </summary>
        internal static Version FileVersionOf(string Filename)
        {
            Version myResult;
            try
            {
                var fileInfo = FileVersionInfo.GetVersionInfo(Filename);
                myResult = new Version(string.Format("{0}.{1}.{2}.{3}", fileInfo.ProductMajorPart, fileInfo.ProductMinorPart, fileInfo.ProductBuildPart, fileInfo.ProductPrivatePart));
            }
            catch
            {
                myResult = new Version("1.0");
            }
            return myResult;
        }

        #region "   Testing     "

        internal static void Test1()
        {
            // https://msdn.microsoft.com/en-us/library/microsoft.sqlserver.management.smo.scriptingoptions_members(v=sql.110).aspx
            ScriptingOptions so = new ScriptingOptions
            {
                Default = true,
                ScriptDrops = false,
                ScriptForCreateDrop = true,
                DriAllConstraints = true
                ,
                DriForeignKeys = true,
                IncludeIfNotExists = true,
                DriAllKeys = true,
                DriChecks = true,
                DriAll = true,
            };

            ScriptingOptions soTables = new ScriptingOptions
            {
                Default = true,
                NoIdentities = false,
                ScriptDrops = false,
                ScriptOwner = false,
                NoFileGroup = false,
                NoIndexPartitioningSchemes = true,
                NoTablePartitioningSchemes = true
            };

            var soIndexes = new ScriptingOptions
            {
                Default = false,
                DriPrimaryKey = true,
                Indexes = true,
                ScriptOwner = false,
                NoFileGroup = false,
                NoIndexPartitioningSchemes = true,
                NoTablePartitioningSchemes = true,
                ScriptForCreateDrop = true,
                FullTextIndexes = true,
                DriAll = true
            };

            var soPermissions = new ScriptingOptions
            {
                Default = false,
                Permissions = true
            };

            // Integrated Security signs in with the Windows account the process runs under.
            using (SqlConnection sqlConn = new SqlConnection(string.Format("Server={0};Database={1};Integrated Security=SSPI;TrustServerCertificate=True;", "dbserver.example", "SampleDb")))
            {
                sqlConn.Open();
                // Wrapping the already open connection lets SMO reuse it rather than open its own.
                Server myServer = new Server(new ServerConnection(sqlConn));
                Database myDB = myServer.Databases["SampleDb"];

                // The indexer takes the table name first and the schema second.
                Microsoft.SqlServer.Management.Smo.Table TestTable = myDB.Tables["SourceFiles", "appt"];

                // Only the so option set is given to the scripter.
                Scripter tScripter = new Scripter(myServer)
                {
                    Options = so
                };

                var dw = new DependencyWalker(myServer);

                // Passing true discovers parents, meaning the objects the table depends on, with
                // the table itself as the root.
                DependencyTree tree = dw.DiscoverDependencies(new Microsoft.SqlServer.Management.Sdk.Sfc.Urn[] { TestTable.Urn }, true);
                // Flattens the tree into a list in which dependencies come before the objects that
                // need them, so the printed scripts can be run in sequence.
                var dependencies = dw.WalkDependencies(tree);

                foreach (DependencyCollectionNode dn in dependencies)
                {
                    // ScriptDrops would script only drops; with it off and IncludeIfNotExists set,
                    // each object yields an existence-checked create.
                    foreach (string stmt in tScripter.EnumScript(new Microsoft.SqlServer.Management.Sdk.Sfc.Urn[] { dn.Urn }))
                    {
                        Console.WriteLine(stmt);
                    }
                }

                // Keeps the console open until Enter is pressed; the connection is disposed only
                // after that.
                Console.ReadLine();
            }
        }

        #endregion "    Testing     "
    }
}
