/*
 * Hooks the add-in's load and unload into Excel. On load it installs IntelliSense, ensures the
 * native core library is loaded, and passes the log file path to the native side. It then opens a
 * DuckDB database at the resolved SYSTEM_CONFIGURATIONS path and runs setup SQL on its handle. On
 * unload it calls the native database shutdown, then removes IntelliSense.
 */
using System;
using System.Management;
using ExcelDna.Integration;
using ExcelDna.IntelliSense;

namespace gardeto.addin;

/// <summary>
/// ExcelDna entry point — called once when the XLL is loaded.
/// </summary>
public class ExcelEntry : IExcelAddIn
{
    public void AutoOpen()
    {
        try
        {
            IntelliSenseServer.Install();
            NativeLogger.Info("Add-in loaded");
            NativeLogger.Info(NativeLogger.LogFilePath!);
            NativeLoader.EnsureNativeLoaded();
            Interop.SystemConfigurationsReference.set_log_file_path(NativeLogger.LogFilePath);

            var pathHelper = new Helpers.DBPathHelper();
            var dbPath = pathHelper.GetInDiskDBPath("SYSTEM_CONFIGURATIONS");

            // A blank path stops setup after a warning, and no database is created.
            if(string.IsNullOrWhiteSpace(dbPath))
            {
                NativeLogger.Warn("Invalid DB Path");
                return;
            }

            // IF NOT EXISTS and ON CONFLICT DO NOTHING let this run on every load while leaving
            // existing tables and an already seeded local_duckdb row as they are.
            var ddl = @" 
                    CREATE TABLE IF NOT EXISTS connections (
                        connection_name VARCHAR PRIMARY KEY,
                        engine_type VARCHAR NOT NULL,
                        connection_string VARCHAR NOT NULL,
                        created_on TIMESTAMP DEFAULT CURRENT_TIMESTAMP
                    );

                    CREATE TABLE IF NOT EXISTS databases (
                        database_name VARCHAR PRIMARY KEY,
                        connection_name VARCHAR NOT NULL,
                        physical_location VARCHAR,
                        created_on TIMESTAMP DEFAULT CURRENT_TIMESTAMP
                    );

                    INSERT INTO connections
                    (connection_name, engine_type, connection_string)
                    VALUES
                    ('local_duckdb','duckdb','local')
                    ON CONFLICT DO NOTHING;
                    ";       

            var createDBResult = DataExecuteReference.CreateDatabaseConnectionApi("duckdb", dbPath);
            if (createDBResult.Success)
            {
                var dbHandle = createDBResult.NativeHandle;
                var ret = DataExecuteReference.create_table_sql_api(dbHandle, ddl, out nint out_message_ptr);
                // The message pointer is read only when the call reports failure and actually
                // returned one.
                if (ret != 0 && out_message_ptr != IntPtr.Zero)
                {
                    var errorMessage = Interop.NativeString.Utf8(out_message_ptr);
                    NativeLogger.Error("SQL execution failed: " + errorMessage); 
                }

            }
        }
        catch (Exception ex)
        {
            // Any exception from the steps above ends setup here and is only logged, so it never
            // escapes AutoOpen.
            NativeLogger.Error($"ExcelEntry : " + ex.Message);
        }
    }

    public void AutoClose()
    {
        // Shutdown has its own try, so a failure there still lets IntelliSense be uninstalled and
        // the unload be logged.
        try { DataExecuteReference.shutdown_all_databases(); }
        catch (Exception ex) { NativeLogger.Error($"ExcelEntry.AutoClose shutdown_all_databases: " + ex.Message); }
        IntelliSenseServer.Uninstall();
        NativeLogger.Info("Add-in unloaded");
    }
}
