// Stand-in for Microsoft.Office.Interop.Excel (the Excel automation interop; Excel is a host program
// and no registry here serves the assembly). Only the members src/FocusReporting/XLInterop.cs
// calls. An Application holds its workbooks in memory; a sheet is a map from a cell key (an "A1"
// address or a defined name, as given) to its text. SaveAs writes a workbook as plain XML
// (<workbook><sheet name><c r>text</c></sheet></workbook>), not as an .xlsx, and Workbooks.Open reads
// that form back. XmlImportXml lays a record list out as a table: the names of the records' attributes
// and child elements in row 1, one record a row below.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Excel
{
	public enum XlArrangeStyle { xlArrangeStyleCascade = 7, xlArrangeStyleTiled = 1 }
	public enum XlSaveAsAccessMode { xlNoChange = 1, xlShared = 2, xlExclusive = 3 }
	public enum XlXmlImportResult { xlXmlImportSuccess = 0, xlXmlImportElementsTruncated = 1, xlXmlImportValidationFailed = 2 }

	public class XmlMap { }

	public class Windows
	{
		public void Arrange(XlArrangeStyle style, object activeWorkbook, object syncHorizontal, object syncVertical) { }
	}

	public class Application
	{
		public bool DisplayAlerts { get; set; } = true;
		public bool UserControl { get; set; }
		public bool Visible { get; set; }
		public int SheetsInNewWorkbook { get; set; } = 1;
		public Windows Windows { get; } = new Windows();
		public Workbooks Workbooks { get; }

		public Application() { Workbooks = new Workbooks(this); }

		public void Quit() { Workbooks.books.Clear(); }
	}

	public class Workbooks : IEnumerable
	{
		internal readonly List<Workbook> books = new List<Workbook>();
		private readonly Application app;
		internal Workbooks(Application app) { this.app = app; }

		public Workbook Add(object template)
		{
			var b = new Workbook();
			for (int i = 1; i <= app.SheetsInNewWorkbook; i++) b.Worksheets.Add(null, b.sheets.LastOrDefault(), null, null);
			books.Add(b);
			return b;
		}

		public Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password,
			object WriteResPassword, object IgnoreReadOnlyRecommended, object Origin, object Delimiter, object Editable,
			object Notify, object Converter, object AddToMru, object Local, object CorruptLoad)
		{
			var b = new Workbook();
			foreach (var xs in XElement.Load(Filename).Elements("sheet"))
			{
				var sh = (_Worksheet)b.Worksheets.Add(null, b.sheets.LastOrDefault(), null, null);
				sh.Name = (string)xs.Attribute("name");
				foreach (var c in xs.Elements("c")) sh.cells[(string)c.Attribute("r")] = c.Value;
			}
			books.Add(b);
			return b;
		}

		public IEnumerator GetEnumerator() { return books.GetEnumerator(); }
	}

	public class Sheets : IEnumerable
	{
		private readonly Workbook book;
		internal Sheets(Workbook book) { this.book = book; }

		/// <summary>By name, or by 1-based position; an unknown name or position throws, as Excel's does.</summary>
		public object this[object index]
		{
			get
			{
				var sh = index is string s ? book.sheets.FirstOrDefault(x => string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase))
					: book.sheets.ElementAtOrDefault(Convert.ToInt32(index) - 1);
				if (sh == null) throw new ArgumentException("Invalid index.");
				return sh;
			}
		}

		/// <summary>A new sheet goes before Before, after After, or first when both are missing.</summary>
		public object Add(object Before, object After, object Count, object Type)
		{
			var sh = new _Worksheet(book);
			int at = After is _Worksheet a ? book.sheets.IndexOf(a) + 1 : Before is _Worksheet b ? book.sheets.IndexOf(b) : 0;
			book.sheets.Insert(at, sh);
			int n = book.sheets.Count;
			while (book.sheets.Any(x => x != sh && x.Name == "Sheet" + n)) n++;
			sh.Name = "Sheet" + n;
			return sh;
		}

		public IEnumerator GetEnumerator() { return book.sheets.ToList().GetEnumerator(); }
	}

	public class Workbook
	{
		internal readonly List<_Worksheet> sheets = new List<_Worksheet>();
		public Workbook() { Worksheets = new Sheets(this); }
		public Sheets Sheets { get { return Worksheets; } }
		public Sheets Worksheets { get; }

		public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword, object ReadOnlyRecommended,
			object CreateBackup, XlSaveAsAccessMode AccessMode, object ConflictResolution, object AddToMru, object TextCodepage,
			object TextVisualLayout, object Local)
		{
			new XElement("workbook", sheets.Select(sh => new XElement("sheet", new XAttribute("name", sh.Name),
				sh.cells.Select(c => new XElement("c", new XAttribute("r", c.Key), c.Value))))).Save((string)Filename);
		}

		public XlXmlImportResult XmlImportXml(string Data, out XmlMap ImportMap, object Overwrite, object Destination)
		{
			ImportMap = new XmlMap();
			var dest = (Range)Destination;
			var rows = XElement.Parse(Data).Elements().ToList();
			var cols = rows.SelectMany(r => r.Attributes().Where(a => !a.IsNamespaceDeclaration).Select(a => a.Name.LocalName).Concat(r.Elements().Select(e => e.Name.LocalName))).Distinct().ToList();
			for (int c = 0; c < cols.Count; c++)
			{
				dest.sheet.cells[Range.Address(c, 1)] = cols[c];
				for (int r = 0; r < rows.Count; r++)
				{
					var v = (string)rows[r].Attribute(cols[c]) ?? (string)rows[r].Element(cols[c]);
					if (v != null) dest.sheet.cells[Range.Address(c, r + 2)] = v;
				}
			}
			return XlXmlImportResult.xlXmlImportSuccess;
		}

		public XlXmlImportResult XmlImport(string Url, out XmlMap ImportMap, object Overwrite, object Destination)
		{
			return XmlImportXml(XElement.Load(Url).ToString(), out ImportMap, Overwrite, Destination);
		}

		public void RefreshAll() { }
	}

	public class _Worksheet
	{
		internal readonly Dictionary<string, string> cells = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private readonly Workbook book;
		internal _Worksheet(Workbook book) { this.book = book; }

		public string Name { get; set; }
		public int Index { get { return book.sheets.IndexOf(this) + 1; } }
		public Range Rows { get { return new Range(this, null); } }

		public RangeIndexer Range { get { return new RangeIndexer(this); } }

		/// <summary>Copies the sheet, with its cells, before Before or after After.</summary>
		public void Copy(object Before, object After)
		{
			var sh = (_Worksheet)book.Worksheets.Add(Before, After, null, null);
			foreach (var c in cells) sh.cells[c.Key] = c.Value;
			sh.Name = Name + " (2)";
		}
	}

	public class RangeIndexer
	{
		private readonly _Worksheet sheet;
		internal RangeIndexer(_Worksheet sheet) { this.sheet = sheet; }
		public Range this[object Cell1, object Cell2 = null] { get { return new Range(sheet, (string)Cell1); } }
	}

	/// <summary>One cell (by its key), or, with no key, the rows of the whole sheet.</summary>
	public class Range
	{
		internal readonly _Worksheet sheet;
		private readonly string key;
		internal Range(_Worksheet sheet, string key) { this.sheet = sheet; this.key = key; }

		internal static string Address(int col, int row)
		{
			string s = string.Empty;
			for (int c = col + 1; c > 0; c = (c - 1) / 26) s = (char)('A' + (c - 1) % 26) + s;
			return s + row;
		}

		public object Text
		{
			get { string v; return sheet.cells.TryGetValue(key, out v) ? v : string.Empty; }
		}

		public object Value2
		{
			get { string v; return sheet.cells.TryGetValue(key, out v) ? v : null; }
			set { if (value == null) sheet.cells.Remove(key); else sheet.cells[key] = Convert.ToString(value); }
		}

		public object Delete(object Shift)
		{
			if (key == null) sheet.cells.Clear(); else sheet.cells.Remove(key);
			return true;
		}

		public object Copy(object Destination)
		{
			var to = (Range)Destination;
			foreach (var c in sheet.cells.Where(c => key == null || c.Key == key).ToList())
				to.sheet.cells[to.key ?? c.Key] = c.Value;
			return true;
		}
	}
}
