/*
 * Writes a minimal .xlsx package so the workbook tests can build their input without Excel. Each
 * sheet is given as a name plus rows of values. The content types, the package and workbook
 * relationships and the workbook part all number sheets from 1, so that sheetN, rN and their
 * targets line up. Strings are stored inline and XML-escaped. Other values are written as plain
 * cell values.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;

namespace gardeto.addin.tests
{
    /// <summary>Writes a minimal .xlsx (inline strings and numbers) for the workbook tests.</summary>
    public static class XlsxFile
    {
        public static string Write(string path, params (string name, object[][] rows)[] sheets)
        {
            // Create mode refuses an existing file, so each path can be written only once.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                void Put(string name, string xml)
                {
                    // The writer is disposed before the next entry is created, because an archive
                    // in Create mode allows only one open entry at a time. The UTF-8 encoding
                    // writes no byte-order mark.
                    using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                    w.Write(xml);
                }
                const string ns = "http://schemas.openxmlformats.org/";
                Put("[Content_Types].xml", $"<Types xmlns=\"{ns}package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                    string.Concat(sheets.Select((s, i) => $"<Override PartName=\"/xl/worksheets/sheet{i + 1}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>")) + "</Types>");
                Put("_rels/.rels", $"<Relationships xmlns=\"{ns}package/2006/relationships\"><Relationship Id=\"r1\" Type=\"{ns}officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                // The sheet names are escaped so that characters such as & or < keep the XML
                // valid.
                Put("xl/workbook.xml", $"<workbook xmlns=\"{ns}spreadsheetml/2006/main\" xmlns:r=\"{ns}officeDocument/2006/relationships\"><sheets>" +
                    string.Concat(sheets.Select((s, i) => $"<sheet name=\"{SecurityElement.Escape(s.name)}\" sheetId=\"{i + 1}\" r:id=\"r{i + 1}\"/>")) + "</sheets></workbook>");
                Put("xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"{ns}package/2006/relationships\">" +
                    string.Concat(sheets.Select((s, i) => $"<Relationship Id=\"r{i + 1}\" Type=\"{ns}officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet{i + 1}.xml\"/>")) + "</Relationships>");
                // Cell letters come from 'A' + column index, so each row can fill columns A
                // through Z only (26 values).
                for (int i = 0; i < sheets.Length; i++)
                    Put($"xl/worksheets/sheet{i + 1}.xml", $"<worksheet xmlns=\"{ns}spreadsheetml/2006/main\"><sheetData>" +
                        string.Concat(sheets[i].rows.Select((row, r) => $"<row r=\"{r + 1}\">" + string.Concat(row.Select((v, c) =>
                            v is string s ? $"<c r=\"{(char)('A' + c)}{r + 1}\" t=\"inlineStr\"><is><t>{SecurityElement.Escape(s)}</t></is></c>"
                                          : $"<c r=\"{(char)('A' + c)}{r + 1}\"><v>{v}</v></c>")) + "</row>")) + "</sheetData></worksheet>");
            }
            return path;
        }
    }
}
