/*
 * Reads plate and tag rows from a configured import database and hands them in one call to a
 * service reached over IPC on the port given as the first argument. A missing argument, a port
 * outside 40032–41000 or a failed query ends the process with exit code 1 before any IPC call. The
 * connection for the import config is disposed whether or not the query succeeds.
 */
using DbProvider;
using LPRService;
using Ralsavel.Internal.LibCommon;
using System;
using System.Collections.Generic;

namespace LPRImport
{
    static internal class Program
    {
        /// <summary>
        /// Passed to Ext.LogWith as a callback that ignores its string.
        /// </summary>
        private static void Discard(string unused) { }

        static void Main(string[] args)
        {
            if (args.Length < 1)
                Environment.Exit(1);

            // ushort.Parse throws on non-numeric or out-of-range text, so such an argument ends
            // the process with an unhandled exception rather than exit code 1.
            ushort service_port = ushort.Parse(args[0]);
            if (service_port < 40032 || service_port > 41000)
                Environment.Exit(1);

            AppConfig ac = new AppConfig();
            ac.Load();

            DatabaseDispatcher db_dispatcher = new DatabaseDispatcher();
            List<LPRService.Database.TagConfig> imported = new List<LPRService.Database.TagConfig>();

            bool import_failed = false;

            DbConfig import_db_conf = ac.GetTagImportDbConfig();
            try
            {
                imported = db_dispatcher.Dispatch(import_db_conf, dbc => dbc.Query(cmd =>
                {
                    List<LPRService.Database.TagConfig> result = new List<LPRService.Database.TagConfig>();

                    cmd.CommandText = ac.TagsImportQuery;

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            int row_length = reader.FieldCount;
                            // A row with fewer than two columns aborts the whole import; the outer
                            // catch logs it and sets import_failed.
                            if (row_length < 2)
                                throw new InvalidOperationException();

                            LPRService.Database.TagConfig tc = new LPRService.Database.TagConfig();
                            // A failed Plate or Tag read, such as a NULL value, is logged and
                            // rethrown, so it also fails the import.
                            try
                            {
                                tc.Plate = reader.GetString(0);
                            }
                            catch (Exception e) { Ext.LogWith(LF.Ex_(e), Discard); throw; }

                            try
                            {
                                tc.Tag = reader.GetString(1);
                            }
                            catch (Exception e) { Ext.LogWith(LF.Ex_(e), Discard); throw; }

                            // Comments are read only when there are exactly four columns, so a
                            // three-column row leaves both unset; a failed comment read is
                            // ignored.
                            if (row_length == 4)
                            {
                                try { tc.Comment1 = reader.GetString(2); } catch { }
                                try { tc.Comment2 = reader.GetString(3); } catch { }
                            }
                            result.Add(tc);
                        }
                    }
                    import_failed = false;
                    return result;
                }));
            }
            catch (Exception e) { Ext.LogWith(LF.Ex_(e), Discard); import_failed = true; }
            finally { db_dispatcher.DisposeByConfig(import_db_conf); }

            if (import_failed)
                Environment.Exit(1);

            using (var ipc = new IPC_Client<LPRService.Interfaces.ITagImport>(service_port, "/lpr2_import"))
            {
                ipc.ExecuteCommand(i => i.HandOverTags(imported));
            }

            Environment.Exit(import_failed ? 1 : 0);
        }
    }
}
