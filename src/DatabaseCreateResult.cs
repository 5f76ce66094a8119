/*
 * Pairs a database reference string with a native handler pointer.
 */
using System;

namespace gardeto.addin;

public class DatabaseCreateResult
{
    public string DatabaseRef { get; set; }
    public nint HandlerPtr { get; set; }
}
