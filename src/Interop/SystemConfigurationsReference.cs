using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace gardeto.addin.Interop
{
    /// <summary>A database's table count, file size and per-table row and column counts.</summary>
    public class DatabaseMetaData
    {
        public int TableCount { get; set; }
        public long FileSizeBytes { get; set; }
        public List<(string Name, long RowCount, int ColCount)> Tables { get; } = new List<(string, long, int)>();
    }

    /// <summary>
    /// System-level entry points of the native core: logging, CPU count and database metadata.
    /// </summary>
    public static class SystemConfigurationsReference
    {
        [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void set_log_file_path([MarshalAs(UnmanagedType.LPStr)] string path);

        [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int get_logical_cpu_count();

        /// <summary>0 on success; the export is released with free_database_metadata.</summary>
        [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int get_database_metadata_api(
            [MarshalAs(UnmanagedType.LPStr)] string dbRef, out DatabaseMetaDataExport meta);

        [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void free_database_metadata(ref DatabaseMetaDataExport meta);

        /// <summary>Null when the reference is unknown or the native call fails.</summary>
        public static DatabaseMetaData? GetDatabaseMetadataByRef(string dbRef)
        {
            if (get_database_metadata_api(dbRef, out var export) != 0) return null;
            try
            {
                var meta = new DatabaseMetaData { TableCount = export.TableCount, FileSizeBytes = export.FileSizeBytes };
                int size = Marshal.SizeOf<TableInfoExport>();
                for (int i = 0; i < export.TableCount && export.Tables != IntPtr.Zero; i++)
                {
                    var t = Marshal.PtrToStructure<TableInfoExport>(export.Tables + i * size);
                    meta.Tables.Add((NativeString.Utf8(t.Name) ?? "", t.RowCount, t.ColCount));
                }
                return meta;
            }
            finally
            {
                free_database_metadata(ref export);
            }
        }
    }
}
