using System;

namespace gardeto.addin.Ribbon.Forms
{
    /// <summary>
    /// Represents a connected database item.
    /// </summary>
    internal class DatabaseItem
    {
        /// <summary>Gets or sets the display name of the database.</summary>
        public string Name { get; set; }
        /// <summary>Gets or sets the database engine type.</summary>
        public string Engine { get; set; }
        /// <summary>Gets or sets the table descriptions.</summary>
        public string Tables { get; set; }
        /// <summary>Gets or sets the size.</summary>
        public string Size { get; set; }
        /// <summary>Gets or sets the location.</summary>
        public string Location { get; set; }
        /// <summary>Gets or sets the creation date/time.</summary>
        public string CreatedDateTime { get; set; }

        /// <summary>Gets or sets the native handle.</summary>
        public IntPtr NativeHandle { get; set; }
        /// <summary>Gets or sets the DbRef.</summary>
        public string DbRef { get; set; }

        /// <summary>
        /// Leaves every string property null and NativeHandle as IntPtr.Zero, so display code must
        /// allow for unset values until the caller fills them in.
        /// </summary>
        public DatabaseItem()
        {
        }
    }
}
