/*
 * Exposes the host CPU count and per-database metadata to worksheet formulas. The database
 * functions share GetMetaForRef, which turns a blank reference, a missing metadata record or a
 * negative table count into null. Each function maps that null, or any exception, to #VALUE!, and
 * exceptions are logged first.
 */
using System;
using gardeto.addin.Interop;
using ExcelDna.Integration;

namespace gardeto.addin.Functions
{
    // ─── SystemConfigurationsUDF ──────────────────────────────────────────────
    // Excel user-defined functions accessible from cell formulas.
    // Each function bridges an Excel cell to SystemConfigurationsReference
    // and returns an Excel-compatible value (number or error).
    public static class SystemConfigurationsUDF
    {
        /// <summary>
        /// Returns -1 rather than an Excel error when the native query throws, so formulas must
        /// treat -1 as failure.
        /// </summary>
        [ExcelFunction(
            Name = "CX.GET.CPUCOUNT",
            Description = "Get count of maximum CPUs on this device. Used to allocate compute resources in DS.CREATE.DATABASE of the database.")]
        public static int DS_GetCPUCount()
        {
            try
            {
                return SystemConfigurationsReference.get_logical_cpu_count();
            }
            catch (System.Exception ex)
            {
                NativeLogger.Error($"{nameof(DataExecuteUDF)}: {ex}");
                return -1;
            }
        }


        /// <summary>
        /// Returns object rather than int, so the same function can yield either the count or an
        /// ExcelError value.
        /// </summary>
        [ExcelFunction(Name = "CX.GET.DB.TABLE.COUNT", Description = "Returns the number of tables in the database")]
        public static object DS_GetDatabaseTableCount(
    [ExcelArgument(Name = "Database Reference", Description = "The database reference received from CX.CREATE.DATABASE.CONNECTION")] string dbRef)
        {
            try
            {
                var meta = GetMetaForRef(dbRef);
                if (meta == null)
                {
                    return ExcelError.ExcelErrorValue;
                }

                return meta.TableCount;
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(SystemConfigurationsUDF)}: {ex}");
                return ExcelError.ExcelErrorValue;
            }
        }

        [ExcelFunction(Name = "CX.GET.DB.FILE.SIZE", Description = "Returns the database file size in bytes")]
        public static object DS_GetDatabaseFileSize(
            [ExcelArgument(Name = "Database Reference", Description = "The database reference received from CX.CREATE.DATABASE.CONNECTION")] string dbRef)
        {
            try
            {
                var meta = GetMetaForRef(dbRef);

                if (meta == null)
                {
                    return ExcelError.ExcelErrorValue;
                }

                // Returned as is. GetMetaForRef checks only TableCount, so the size value is not
                // range-checked anywhere here.
                return meta.FileSizeBytes;
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(SystemConfigurationsUDF)}: {ex}");
                return ExcelError.ExcelErrorValue;
            }
        }

        /// <summary>
        /// Shared validation for the metadata functions. A negative TableCount is treated as an
        /// invalid reference, so any record returned has a TableCount of zero or more.
        /// </summary>
        private static DatabaseMetaData? GetMetaForRef(string dbRef)
        {
            // Blank or whitespace references return null without calling the native layer.
            if (string.IsNullOrWhiteSpace(dbRef))
            {
                return null;
            }

            var meta = SystemConfigurationsReference.GetDatabaseMetadataByRef(dbRef);
            if (meta == null || meta.TableCount < 0)
            {
                return null;
            }

            return meta;
        }


    }
}
