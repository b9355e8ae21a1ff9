/*
 * Turns a spreadsheet export in .xlsx or .csv form into a list of rows, where each row is a string
 * array exactly MaxColumns wide and absent cells are null. Read checks that the file exists and is
 * not too large, then picks a parser by file extension. The .xlsx path first finds the styles that
 * show two decimals, then loads the shared strings, then walks one worksheet. The .csv path is a
 * character-by-character parser. Callers read the returned cells with At, Date and Money, and
 * every limit that is exceeded throws InvalidOperationException.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.IO.Compression; using System.Linq; using System.Text; using System.Xml; using System.Xml.Linq;
namespace IxvoLor.App.Services;
/// <summary>
/// The size check runs before any parsing, and the extension is lower-cased, so ".XLSX" and ".Csv"
/// are both accepted.
/// </summary>
public static class QuickBooksExportReader { private const int MaxFileBytes = 25*1024*1024; private const int MaxRows = 75000; private const int MaxColumns = 64; private const int MaxText = 16384; private static readonly XNamespace Main="http://schemas.openxmlformats.org/spreadsheetml/2006/main"; public static IReadOnlyList<string[]> Read(string path) { if(!File.Exists(path))throw new InvalidOperationException("The QuickBooks export file was not found: "+Path.GetFileName(path)); if(new FileInfo(path).Length>MaxFileBytes)throw new InvalidOperationException("QuickBooks export exceeds the 25 MB per-file safety limit."); return Path.GetExtension(path).ToLowerInvariant() switch{".xlsx"=>ReadXlsx(path),".csv"=>ReadCsv(path),_=>throw new InvalidOperationException("Supported QuickBooks exports are .xlsx and .csv. Re-export .xls, .pdf or .iif as Excel or CSV first.")}; }
 /// <summary>
 /// A number strictly between 1 and 100000 is taken as an OLE Automation date serial and its time
 /// part is dropped. Any other text is trimmed and tried against the listed en-US formats in order,
 /// and null comes back when nothing matches.
 /// </summary>
 public static DateTime? Date(string value){ if(string.IsNullOrWhiteSpace(value))return null; if(double.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out var serial)&&serial>1&&serial<100000){ try{return DateTime.FromOADate(serial).Date;}catch(ArgumentException){return null;}} foreach(var format in new[]{"yyyy-MM-dd","MM/dd/yyyy","M/d/yyyy","MM/dd/yy","M/d/yy","MMM dd, yy","MMM d, yy","MMM dd, yyyy","MMM d, yyyy"}) if(DateTime.TryParseExact(value.Trim(),format,CultureInfo.GetCultureInfo("en-US"),DateTimeStyles.None,out var date))return date.Date; return null; }
 /// <summary>
 /// Blank text and a lone dash both succeed as zero. Otherwise en-US currency parsing accepts text
 /// such as "$1,234.50" or "(12.00)", but it fails when rounding to two decimals would change the
 /// value, so "1.50" passes and "1.005" fails.
 /// </summary>
 public static bool Money(string value,out decimal amount){ var text=(value??"").Trim(); if(text.Length==0){amount=0;return true;} if(text is "-" or "—"){amount=0;return true;} return decimal.TryParse(text,NumberStyles.Currency,CultureInfo.GetCultureInfo("en-US"),out amount)&&decimal.Round(amount,2,MidpointRounding.AwayFromZero)==amount; }
public static string NormalizeExcelTwoDecimalNumeric(string raw)
{
    // Text that is not numeric comes back unchanged.
    if (!decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var original)) return raw;
    var rounded = decimal.Round(original, 2, MidpointRounding.AwayFromZero);
    // The tolerance absorbs binary floating-point noise. "12.3499999999" differs from 12.35 by
    // 1e-10, so it becomes "12.35", while "12.345" differs by 0.005 and is kept as is.
    return Math.Abs(original-rounded) <= 0.000000001m ? rounded.ToString("0.00", CultureInfo.InvariantCulture) : raw;
}

    /// <summary>
    /// Returns positions in cellXfs, which is the list that a cell's s attribute points into, for
    /// formats that show two decimals. These are either the built-in ids 2, 4, 39, 40 and 44, or
    /// custom codes that contain "0.00" not followed by another 0 or #. So "#,##0.00" matches and
    /// "0.000" does not. Without styles.xml the set is empty and no value is normalized.
    /// </summary>
    private static HashSet<int> TwoDecimalStyles(ZipArchive archive){ var entry=archive.GetEntry("xl/styles.xml"); if(entry==null)return[]; using var stream=entry.Open(); var doc=SafeXml(stream); var custom=doc.Descendants(Main+"numFmt").Where(x=>x.Attribute("numFmtId")!=null).ToDictionary(x=>(int)x.Attribute("numFmtId")!,x=>(string?)x.Attribute("formatCode")??""); var styles=new HashSet<int>(); var i=0; foreach(var xf in doc.Descendants(Main+"cellXfs").Elements(Main+"xf")){ int id=(int?)xf.Attribute("numFmtId") ?? 0; if(id is 2 or 4 or 39 or 40 or 44 || (custom.TryGetValue(id,out var code) && System.Text.RegularExpressions.Regex.IsMatch(code,@"0\.00(?![0#])"))) styles.Add(i); i++; } return styles; }

 /// <summary>
 /// For ReadXlsx: row r attributes must rise, and gaps are filled with all-null rows so that list
 /// index equals row number minus one. For example, r=1 followed by r=4 adds two padding rows. A
 /// formula cell throws, while a column at 64 or beyond is skipped. Shared-string indexes are
 /// bounds-checked, and untyped or numeric cells in a two-decimal style pass through
 /// NormalizeExcelTwoDecimalNumeric.
 /// </summary>
 public static string At(string[] row,int column)=>column>=0&&column<row.Length?(row[column]??"").Trim():""; private static IReadOnlyList<string[]> ReadXlsx(string path){ using var archive=ZipFile.OpenRead(path); if(archive.Entries.Count>256||archive.Entries.Sum(e=>e.Length)>130L*1024*1024)throw new InvalidOperationException("Unsafe Excel archive size or entry count."); var excelNumericTextStyles=TwoDecimalStyles(archive); var shared=new List<string>(); var sharedEntry=archive.GetEntry("xl/sharedStrings.xml"); if(sharedEntry!=null){using var stream=sharedEntry.Open(); foreach(var item in SafeXml(stream).Descendants(Main+"si")){ if(shared.Count>=300000)throw new InvalidOperationException("Too many Excel shared strings."); var text=string.Concat(item.Descendants(Main+"t").Select(x=>x.Value)); if(text.Length>MaxText)throw new InvalidOperationException("Excel cell text exceeds the safe limit."); shared.Add(text);}} var entry=archive.GetEntry("xl/worksheets/sheet1.xml") ?? archive.Entries.FirstOrDefault(e=>e.FullName.StartsWith("xl/worksheets/sheet",StringComparison.OrdinalIgnoreCase)&&e.FullName.EndsWith(".xml",StringComparison.OrdinalIgnoreCase)); if(entry==null)throw new InvalidOperationException("No worksheet was found in the Excel export."); using var sheetStream=entry.Open(); var doc=SafeXml(sheetStream); var rows=new List<string[]>(); int next=1; foreach(var row in doc.Descendants(Main+"sheetData").Elements(Main+"row")){ if(rows.Count>=MaxRows)throw new InvalidOperationException("QuickBooks export has too many rows."); int rowNumber=(int?)row.Attribute("r") ?? next; if(rowNumber<next||rowNumber>MaxRows)throw new InvalidOperationException("Invalid Excel row number."); while(next<rowNumber){ if(rows.Count>=MaxRows)throw new InvalidOperationException("Excel export has too many rows."); rows.Add(new string[MaxColumns]);next++;} var values=new string[MaxColumns]; foreach(var cell in row.Elements(Main+"c")){ if(cell.Element(Main+"f")!=null)throw new InvalidOperationException("The Excel export contains formulas. Export QuickBooks values-only data before conversion."); var col=ColumnIndex((string?)cell.Attribute("r") ?? ""); if(col<0||col>=MaxColumns)continue; var type=(string?)cell.Attribute("t") ?? ""; var v=type=="inlineStr" ? string.Concat(cell.Descendants(Main+"t").Select(x=>x.Value)) : cell.Element(Main+"v")?.Value ?? ""; if(type=="s"){if(!int.TryParse(v,NumberStyles.Integer,CultureInfo.InvariantCulture,out int i)||i<0||i>=shared.Count)throw new InvalidOperationException("Invalid Excel shared-string reference."); v=shared[i];} else if(type is "" or "n" && int.TryParse((string?)cell.Attribute("s"),out var style) && excelNumericTextStyles.Contains(style)) v=NormalizeExcelTwoDecimalNumeric(v); if(v.Length>MaxText)throw new InvalidOperationException("Excel cell text exceeds the safe limit."); values[col]=v;} rows.Add(values);next++;} return rows; }
    /// <summary>
    /// DTDs are prohibited and there is no resolver, so entity declarations make loading fail. The
    /// character cap matches the 130 MB archive limit.
    /// </summary>
    private static XDocument SafeXml(Stream stream){ var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=130L*1024*1024}; using var reader=XmlReader.Create(stream,settings); return XDocument.Load(reader); }
 /// <summary>
 /// Leading letters are read as base-26 digits and the result is zero-based: "A1" gives 0, and
 /// "AB7" gives 1*26+2-1 = 27. A reference with no letters gives -1, which the caller skips, and a
 /// very long letter run overflows the checked arithmetic.
 /// </summary>
 private static int ColumnIndex(string reference){int n=0,i=0;while(i<reference.Length&&char.IsLetter(reference[i])){n=checked(n*26+char.ToUpperInvariant(reference[i])-'A'+1);i++;}return n-1;}
 /// <summary>
 /// A quote opens a quoted cell only when the cell is still empty, a doubled quote inside it adds
 /// one quote, and a quote in the middle of an unquoted cell throws. A comma ends the cell, and CR,
 /// LF or CRLF ends the row, so a blank line yields a row with a single empty cell.
 /// </summary>
 private static IReadOnlyList<string[]> ReadCsv(string path){var text=File.ReadAllText(path,Encoding.UTF8);var rows=new List<string[]>();var cells=new List<string>();var cell=new StringBuilder();bool quoted=false;for(int i=0;i<text.Length;i++){var c=text[i];if(c=='"'){if(quoted&&i+1<text.Length&&text[i+1]=='"'){cell.Append('"');i++;}else if(quoted)quoted=false;else if(cell.Length==0)quoted=true;else throw new InvalidOperationException("Malformed CSV quotes.");if(cell.Length>MaxText)throw new InvalidOperationException("CSV cell text exceeds safe limit.");continue;} if(!quoted&&(c==','||c=='\n'||c=='\r')){if(cell.Length>MaxText)throw new InvalidOperationException("CSV cell text exceeds safe limit.");cells.Add(cell.ToString());cell.Clear();if(c=='\r'&&i+1<text.Length&&text[i+1]=='\n')i++;if(c!=','){if(cells.Count>MaxColumns)throw new InvalidOperationException("CSV has too many columns.");if(rows.Count>=MaxRows)throw new InvalidOperationException("CSV has too many rows.");rows.Add(Expand(cells));cells.Clear();}continue;} cell.Append(c);if(cell.Length>MaxText)throw new InvalidOperationException("CSV cell text exceeds safe limit.");}
 if(quoted)throw new InvalidOperationException("CSV ends inside a quoted cell.");
 // Flushes a last row that has no trailing newline. A file that ends with a newline leaves both
 // buffers empty, so no extra row is added.
 if(cell.Length>0||cells.Count>0){cells.Add(cell.ToString());rows.Add(Expand(cells));}
 return rows;
 }
 /// <summary>
 /// Copies the parsed cells into a MaxColumns-wide array, leaving missing cells null.
 /// </summary>
 private static string[] Expand(List<string> items){var result=new string[MaxColumns];for(int i=0;i<items.Count&&i<MaxColumns;i++)result[i]=items[i];return result;}
 }
