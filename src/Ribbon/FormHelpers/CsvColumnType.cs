/*
 * Column kinds with fixed integer values, keeping casts to and from int stable.
 */
namespace gardeto.addin.Ribbon.FormHelpers
{
    internal enum CsvColumnType
    {
        Text = 0,
        Number = 1,
        Date = 2,
    }
}
