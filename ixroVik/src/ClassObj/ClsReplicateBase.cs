/*
 * Copies whole tables from source databases to target databases, driven by job rows read from a
 * replication control database. Run polls a timer and calls ReplicateNow, which for each job finds
 * the source tables whose schema-qualified name matches the job's pattern, drops and re-creates
 * each one on the target from SMO scripts, bulk-copies its rows, and keeps the target's earlier
 * table permissions. One work DataTable per job collects a row per matched table, fills in timing
 * and row counts, and is bulk-inserted into tbMain2 after all its tables are done.
 * AdvanceToNextTime then moves the job's next execution time forward in tbMain1.
 */
using System;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Dapper;
using Microsoft.SqlServer.Management.Smo;
using log4net;

namespace ixroVik.ClassObj
{
    internal class ClsReplicateBase
    {
        /// <summary>
        /// Blocks the calling thread until Program.exitNow is set. The flag is checked only between
        /// passes and sleeps, so a running pass always finishes first.
        /// </summary>
        internal void Run()
        {
            var rnd = new Random();
            // The first pass waits 5 seconds under a debugger and 45 seconds otherwise.
            DateTimeOffset nextRun = DateTimeOffset.Now.AddSeconds(System.Diagnostics.Debugger.IsAttached ? 5 : 45);
            while ( ! Program.exitNow)
            {
                if (nextRun < DateTimeOffset.Now)
                {
                    ReplicateNow();
                    // The next pass is timed from when this one ends, so passes never overlap. A
                    // pass taking 10 minutes is followed by the next one about 15 seconds later.
                    nextRun = DateTimeOffset.Now.AddSeconds(15);
                }

                // The random 0.75 to 1.5 second sleep sets how closely the 15 second gap is kept.
                Thread.Sleep(rnd.Next(750, 1500));
            }
        }
        private void ReplicateNow()
        {
            try
            {
                using (SqlConnection cnn = new SqlConnection("Server=replication-db.example;Database=sysReplication;Integrated Security=SSPI; MultipleActiveResultSets=True;TrustServerCertificate=True;"))
                {
                    // Dapper opens the closed connection for this call only. The explicit Open
                    // that follows is what lets BeginTransaction work on cnn when the work table
                    // is saved.
                    var jobs = cnn.Query("dbo.[GetReplicationJobs]", commandType: CommandType.StoredProcedure).ToList();
                    cnn.Open();
                    foreach (dynamic rowJob in jobs)
                    {
                        // Each job gets a fresh work table, so its audit rows cover only the
                        // tables matched for that job.
                        DataTable dtWork = InitWorkTable();
                        string cnSource = string.Format("Server={0};Database={1};Integrated Security=SSPI;TrustServerCertificate=True;", rowJob.FromServer.ToString(), rowJob.FromDatabase.ToString());

                        // Lists every user table in the source database with its server, database,
                        // schema and bare name, so each work row can record where the data came
                        // from.
                        string sqlSchemaName = "Select *, Schema_Name(Schema_ID) + '.' + [name] [TableAndSchemaName], @@SERVERNAME [ServerName], DB_Name() [DatabaseName], Schema_Name(Schema_ID) [SchemaName], [name] [TableName] From sys.Tables Where [type_desc]='USER_TABLE'";

                        using (SqlConnection cnnSchemaNames = new SqlConnection(cnSource))
                        {
                            var tableNames = cnnSchemaNames.Query(sqlSchemaName).ToList();
                            foreach (dynamic rowTable in tableNames)
                            {
                                // FromTable is used as a case-insensitive regular expression and
                                // is not anchored. A pattern of dbo.Orders therefore also matches
                                // dbo.Orders2 and dboXOrders, because the dot matches any
                                // character.
                                if (Regex.IsMatch(rowTable.TableAndSchemaName, rowJob.FromTable, RegexOptions.IgnoreCase))
                                {
                                    DataRow drw = dtWork.NewRow();
                                    drw["repMasterID"] = Convert.ToInt64(rowJob.repMasterID);
                                    drw["ServerName"] = rowTable.ServerName.ToString();
                                    drw["DatabaseName"] = rowTable.DatabaseName.ToString();
                                    drw["SchemaName"] = rowTable.SchemaName.ToString();
                                    drw["TableName"] = rowTable.TableName.ToString();
                                    dtWork.Rows.Add(drw);
                                }
                            }
                        }

                        // Errors raised inside this block are logged under Outside300 and the job
                        // is still rescheduled. An error before this point, such as an unreachable
                        // source, reaches the outer catch instead, which ends the whole pass
                        // without rescheduling this job or running the later ones.
                        try
                        {
                            // Scripts the table's CREATE without the IDENTITY property,
                            // declarative constraints or partition schemes. Keys and indexes come
                            // from the next options set, and permissions from the last.
                            var tableScriptingOptions = new ScriptingOptions()
                            {
                                Default = true,
                                NoIdentities = true,
                                DriAll = false,
                                ScriptDrops = false,
                                ScriptOwner = false,
                                NoFileGroup = false,
                                NoIndexPartitioningSchemes = true,
                                NoTablePartitioningSchemes = true,
                                ScriptForCreateDrop = true
                            };
                            var indexScriptingOptions = new ScriptingOptions()
                            {
                                Default = false,
                                DriPrimaryKey = true,
                                Indexes = true,
                                ScriptOwner = false,
                                NoFileGroup = false,
                                NoIndexPartitioningSchemes = true,
                                NoTablePartitioningSchemes = true,
                                ScriptForCreateDrop = true
                            };
                            var permissionScriptingOptions = new ScriptingOptions()
                            {
                                Default = false,
                                Permissions = true
                            };
                            using (SqlConnection cnnTables = new SqlConnection(cnSource))
                            {
                                cnnTables.Open();
                                // SMO works over the already open source connection, which is also
                                // used by the row readers below.
                                var sqlserver = new Microsoft.SqlServer.Management.Smo.Server(new Microsoft.SqlServer.Management.Common.ServerConnection(cnnTables));
                                Database db = sqlserver.Databases[rowJob.FromDatabase.ToString()];
                                foreach (DataRow drw in dtWork.Rows)
                                {
                                    Table tb;
                                    var sbRecreate = new StringBuilder();
                                    tb = db.Tables[drw["TableName"].ToString(), drw["SchemaName"].ToString()];
                                    // The target table is dropped and recreated on every run, so
                                    // any existing rows and changes made on the target are lost;
                                    // only its permissions are granted again.
                                    // The "GO" separators only split batches because
                                    // BatchSeparator is set to "GO" before execution.
                                    sbRecreate.AppendFormat("DROP TABLE IF EXISTS [{0}].[{1}]\nGO\n\n", EscapeIdentifier(drw["SchemaName"].ToString()), EscapeIdentifier(drw["TableName"].ToString()));
                                    // The CREATE script comes from the source table definition tb,
                                    // so the target always takes the source's current column
                                    // layout.
                                    sbRecreate.Append(string.Join("\n", tb.Script(tableScriptingOptions).Cast<string>().ToArray()));
                                    sbRecreate.AppendLine("\nGO\n");
                                    sbRecreate.Append(string.Join("\n", tb.Script(indexScriptingOptions).Cast<string>().ToArray()));
                                    sbRecreate.AppendLine("\nGO\n");
                                    drw["Sql"] = sbRecreate.ToString();

                                    // Each table gets its own target connection. The DDL runs
                                    // through SMO, and the bulk copy runs as a separate
                                    // transaction on the same connection.
                                    using (SqlConnection cnnToSQL = new SqlConnection(string.Format("Server={0};Database={1};Integrated Security=SSPI;TrustServerCertificate=True;", rowJob.ToServer.ToString(), rowJob.ToDatabase.ToString())))
                                    {
                                        string permissionScript = string.Empty;
                                        try
                                        {
                                            cnnToSQL.Open();
                                            var sqlserverTo = new Microsoft.SqlServer.Management.Smo.Server(new Microsoft.SqlServer.Management.Common.ServerConnection(cnnToSQL));
                                            Database db2 = sqlserverTo.Databases[rowJob.ToDatabase.ToString()];
                                            // The permissions of the existing target table are
                                            // scripted here, before the drop removes them, and
                                            // granted again once the table is recreated.
                                            if (db2.Tables.Contains(drw["TableName"].ToString(), drw["SchemaName"].ToString()))
                                            {
                                                var tb2 = db2.Tables[drw["TableName"].ToString(), drw["SchemaName"].ToString()];
                                                permissionScript = string.Join("\n", tb2.Script(permissionScriptingOptions).Cast<string>().ToArray());
                                            }

                                            // SMO splits the script on GO and runs the batches in
                                            // the order drop, create, indexes, then the saved
                                            // permissions, all in a single transaction.
                                            sqlserverTo.ConnectionContext.BatchSeparator = "GO";
                                            sqlserverTo.ConnectionContext.BeginTransaction();
                                            sqlserverTo.ConnectionContext.ExecuteNonQuery(sbRecreate.ToString());
                                            if (!string.IsNullOrWhiteSpace(permissionScript)) sqlserverTo.ConnectionContext.ExecuteNonQuery(permissionScript);
                                            sqlserverTo.ConnectionContext.CommitTransaction();
                                        }
                                        catch (Exception ex)
                                        {
                                            // The failing script is sent with its line breaks
                                            // turned into <br /> tags. Execution goes on to the
                                            // bulk copy into whatever table exists on the target.
                                            // If Open itself failed, BeginTransaction below throws
                                            // and the outer Outside300 catch skips the remaining
                                            // tables of this job and the tbMain2 insert.
                                            evreLor.ClsErrorReporting.ErrorEncountered(ex, "Inside901" + " - " + string.Format("{0}.{1}.{2}.{3}\n\n{4}", rowJob.ToServer.ToString(), rowJob.ToDatabase.ToString(), drw["SchemaName"].ToString(), drw["TableName"].ToString(), Regex.Replace(sbRecreate.ToString(), @"(\r\n|\n\r|\r|\n)", "<br />")));
                                            permissionScript = string.Empty;
                                        }

                                        using (var tran = cnnToSQL.BeginTransaction())
                                        {
                                            // KeepIdentity writes the source identity values as
                                            // they are, instead of letting the target generate new
                                            // ones.
                                            using (var bulkCopy = new SqlBulkCopy(cnnToSQL, SqlBulkCopyOptions.KeepIdentity, tran))
                                            {
                                                bulkCopy.ColumnMappings.Clear();
                                                // Columns are mapped by name from the source
                                                // definition. Computed columns are skipped because
                                                // the target computes them itself.
                                                foreach (Column cl in tb.Columns)
                                                {
                                                    if (cl.Computed == false)
                                                        bulkCopy.ColumnMappings.Add(cl.Name, cl.Name);
                                                }

                                                // A table made only of computed columns gets no copy
                                                // and keeps null result fields in its work row.
                                                if (bulkCopy.ColumnMappings.Count > 0)
                                                {
                                                    // The count runs on the target, and only after the
                                                    // copy is committed. At that point cnnToSQL has no
                                                    // pending transaction, so the command needs none. It
                                                    // reports every row in the target table, not just
                                                    // the rows this copy added.
                                                    using (SqlCommand sqlCommandCount = new SqlCommand(string.Format("Select Count(*) Cnt From [{0}].[{1}]", EscapeIdentifier(drw["SchemaName"].ToString()), EscapeIdentifier(drw["TableName"].ToString())), cnnToSQL) { CommandTimeout = 0 })
                                                    using (SqlCommand sqlCommand = new SqlCommand(string.Format("Select * From [{0}].[{1}]", EscapeIdentifier(drw["SchemaName"].ToString()), EscapeIdentifier(drw["TableName"].ToString())), cnnTables) { CommandTimeout = 0 })
                                                    using (var reader = sqlCommand.ExecuteReader())
                                                    {
                                                        bulkCopy.DestinationTableName = string.Format("[{0}].[{1}]", EscapeIdentifier(drw["SchemaName"].ToString()), EscapeIdentifier(drw["TableName"].ToString()));
                                                        // 21600 seconds allows up to six hours for one
                                                        // table's copy.
                                                        bulkCopy.BulkCopyTimeout = 21600;
                                                        try
                                                        {
                                                            var myStopWatch = System.Diagnostics.Stopwatch.StartNew();
                                                            bulkCopy.WriteToServer(reader);
                                                            tran.Commit();
                                                            myStopWatch.Stop();
                                                            drw["Replicated"] = DateTimeOffset.Now;
                                                            drw["RowsCopied"] = Convert.ToInt64(sqlCommandCount.ExecuteScalar());
                                                            // The elapsed time covers the copy and the commit
                                                            // but not the count, so 65.25 seconds is written as
                                                            // 0:01:05.250.
                                                            drw["Elapsed"] = string.Format("{0:h\\:mm\\:ss\\.fff}", myStopWatch.Elapsed);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            evreLor.ClsErrorReporting.ErrorEncountered(ex, "Inside905");
                                                            // After a rollback, Replicated, RowsCopied and
                                                            // Elapsed stay null for this table. A transaction
                                                            // that is already committed or ended is left as it is.
                                                            if (tran.Connection != null) tran.Rollback();
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                // Saves one audit row per matched table, including rows whose copy
                                // failed and whose result fields are therefore null. The DataTable
                                // column names must match tbMain2, because each column is mapped
                                // by name.
                                using (SqlTransaction tran = cnn.BeginTransaction())
                                {
                                    using (var bulkCopy = new SqlBulkCopy(cnn, SqlBulkCopyOptions.KeepIdentity, tran))
                                    {
                                        bulkCopy.ColumnMappings.Clear();
                                        foreach (DataColumn cl in dtWork.Columns)
                                            bulkCopy.ColumnMappings.Add(cl.ColumnName, cl.ColumnName);
                                        bulkCopy.DestinationTableName = "[dbo].[tbMain2]";
                                        bulkCopy.BulkCopyTimeout = 21600;
                                        bulkCopy.WriteToServer(dtWork);
                                        tran.Commit();
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            evreLor.ClsErrorReporting.ErrorEncountered(ex, "Outside300");
                        }

                        // Runs after both success and Outside300 failures, so a failing job is
                        // still moved to its next slot.
                        AdvanceToNextTime(rowJob);
                    }
                }
            }
            catch (Exception ex)
            {
                evreLor.ClsErrorReporting.ErrorEncountered(ex, "");
            }
        }

        /// <summary>
        /// Doubles each closing bracket so a name stays one identifier inside the [ ] quoting used
        /// by the callers. For example, a]b becomes a]]b.
        /// </summary>
        private static string EscapeIdentifier(string name)
        {
            return name.Replace("]", "]]");
        }

        /// <summary>
        /// Reads the unit and number from the job's Frequency text and rolls dtNextExecution
        /// forward until it is no longer in the past. Any error, such as a null dtNextExecution
        /// failing the cast, is logged, and the job row is left unchanged.
        /// </summary>
        private void AdvanceToNextTime(dynamic rowJob)
        {
            try
            {
                // The pattern is anchored and case-sensitive, so "hour 2" matches while "Hour 2"
                // and "every hour" leave interval empty and skip the update. A plural such as
                // "days 3" matches as day.
                string frequencyRegex = "^(day|hour|minute|week|month)";
                string interval = string.Empty;
                // Takes the first run of digits and dots anywhere in the text. "1.2.3" fails to
                // parse, which leaves intVal at 0 and skips the update.
                string intervalRegex = "([0-9.]{1,})+";
                double intVal = 0;
                if (Regex.IsMatch(rowJob.Frequency, frequencyRegex)) { interval = Regex.Match(rowJob.Frequency, frequencyRegex).Value.ToLower(); }
                foreach (Capture match in Regex.Match(rowJob.Frequency, intervalRegex).Groups[1].Captures)
                {
                    if (double.TryParse(match.Value, out intVal))
                    {
                        break;
                    }
                }

                // Both a unit and a positive number are required. Otherwise neither the next nor
                // the last execution time is written.
                if ( ! string.IsNullOrWhiteSpace(interval) & intVal > 0)
                {
                    DateTimeOffset nextRun = (DateTimeOffset)rowJob.dtNextExecution;
                    // Steps forward from the stored time rather than from now, so the schedule
                    // keeps its phase. For "hour 2", a stored time of 09:00 and a current time of
                    // 14:30 give 11:00, 13:00, then 15:00. A stored time already in the future is
                    // kept unchanged.
                    while (nextRun < DateTimeOffset.Now)
                    {
                        switch(interval)
                        {
                            case "day": case "days": nextRun = nextRun.AddDays(intVal); break;
                            case "hour": case "hours": nextRun = nextRun.AddHours(intVal); break;
                            case "minute": case "minutes": nextRun = nextRun.AddMinutes(intVal); break;
                            case "week": case "weeks": nextRun = nextRun.AddDays(intVal * 7); break;
                            // Months accept only whole counts, so "month 2.7" adds 2 months and
                            // "month 0.5" adds 1.
                            case "month": case "months": nextRun = nextRun.AddMonths(Convert.ToInt32(Math.Max(1, Math.Truncate(intVal)))); break;
                            default: nextRun = DateTimeOffset.Now.AddMinutes(30); break;
                        }
                    }

                    using(SqlConnection cnnReplication = new SqlConnection("Server=replication-db.example;Database=sysReplication;Integrated Security=SSPI; MultipleActiveResultSets=True;TrustServerCertificate=True;"))
                    {
                        // The next execution time is computed from this machine's clock, while the
                        // last execution time comes from the database server's clock.
                        cnnReplication.Execute("Update [dbo].[tbMain1] Set [dtNextExecution]=@dtNextExecution, [dtLastExecution]=SysDateTimeOffset() Where [repMasterID]=@repMasterID", new {repMasterID = Convert.ToInt64(rowJob.repMasterID), dtNextExecution = nextRun});
                    }
                }
            }
            catch (Exception ex)
            {
                evreLor.ClsErrorReporting.ErrorEncountered(ex, "");
            }
        }

        /// <summary>
        /// Builds the per-job audit table. The first five columns are filled when tables are
        /// matched, Sql when the script is built, and the last three only after a committed copy.
        /// </summary>
        private DataTable InitWorkTable()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("repMasterID", typeof(long));
            dt.Columns.Add("ServerName", typeof(string));
            dt.Columns.Add("DatabaseName", typeof(string));
            dt.Columns.Add("SchemaName", typeof(string));
            dt.Columns.Add("TableName", typeof(string));
            dt.Columns.Add("RowsCopied", typeof(long));
            dt.Columns.Add("Sql", typeof(string));
            dt.Columns.Add("Replicated", typeof(DateTimeOffset));
            dt.Columns.Add("Elapsed", typeof(string));
            return dt;
        }
    }
}
