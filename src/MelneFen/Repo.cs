using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using CT;
using CommonExtensions;

namespace MelneFen
{
	/// <summary>
	/// The current target's tables (KeysByForm: the key text of each form, part and ordinal), each kept as
	/// an XML document among the target's static resources, "&lt;table&gt;.xml": a root holding one element
	/// a row, the row's columns as its attributes. A table is read once per target; one that can't be
	/// read has no rows and is asked for again next time.
	/// </summary>
	public static class Repo
	{
		public static Tables Data { get; } = new Tables();

		public class Tables
		{
			readonly Dictionary<string, XElement> read = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);

			/// <summary>Of each row whose key columns hold the values (compared as text), the column's value.</summary>
			public List<object[]> Select(string table, string column, string[] keys, object[] values)
			{
				var rows = Table(Repository.InProcess.Get<string>("Target"), table).Elements()
					.Where(r => keys.Select((k, i) => (string)r.Attribute(k) == Convert.ToString(values[i])).All(same => same));
				return rows.Select(r => new object[] { (string)r.Attribute(column) }).ToList();
			}

			XElement Table(string target, string table)
			{
				string key = target + "/" + table;
				XElement got;
				lock (read) if (read.TryGetValue(key, out got)) return got;
				string url = Values.StaticResource(target, table + ".xml");
				try
				{
					using (var wc = new WebClient())
						got = XElement.Parse(wc.DownloadString(url.TestAlternate() ?? url).RemoveUTF8());
				}
				catch (WebException) { return new XElement(table); }
				lock (read) read[key] = got;
				return got;
			}
		}
	}
}
