using System;

namespace gardeto.addin.Models
{
    /// <summary>
    /// Outcome of a native call: the value and native handle on success, the message on failure.
    /// </summary>
    public class UdfResult<T>
    {
        public bool Success { get; private set; }
        public T Result { get; private set; }
        public string Error { get; private set; }
        public int Code { get; private set; }
        public IntPtr NativeHandle { get; private set; }

        public static UdfResult<T> Ok(T value, int code = 0, IntPtr handle = default)
            => new UdfResult<T> { Success = true, Result = value, Code = code, NativeHandle = handle };

        public static UdfResult<T> Fail(string message, int code = -1)
            => new UdfResult<T> { Success = false, Error = message, Code = code };
    }
}
