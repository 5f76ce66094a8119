using System;
using System.Runtime.InteropServices;
using System.Text;

namespace gardeto.addin.Interop
{
    /// <summary>Reads the native core's NUL-terminated UTF-8 strings.</summary>
    public static class NativeString
    {
        /// <summary>Null for a null pointer.</summary>
        public static string Utf8(this IntPtr ptr)
        {
            if (ptr == IntPtr.Zero) return null;
            int len = 0;
            while (Marshal.ReadByte(ptr, len) != 0) len++;
            var bytes = new byte[len];
            Marshal.Copy(ptr, bytes, 0, len);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
