using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using CT;
using CTData;

namespace BriveRex
{
	/// <summary>
	/// The presets document behind the presets editor (SimplePresets): one row (RowWrap) for each
	/// Scope element, its "when" conditions in columns and its "u" element the outcome. Rows marked
	/// deleted are not shown; rows whose conditions repeat another row's are marked IsDup.
	/// </summary>
	public class SimplePresetDataSource : DHDataSource
	{
		List<ColumnInf> whencolumns;

		public SimplePresetDataSource(XElement xi, CTDataProviderBase bi) : base(xi, bi)
		{
			Rows = new ObservableCollection<RowWrap>();
			if (dh == null) return;
			Prep();
			XmlChanges.EventManager.AddWeakListener(dh, new XmlChangeEventHandler(dh_Rows));
			SyncRows();
		}

		public override string kindOfDataSource { get { return "presets"; } }

		/// <summary>
		/// The rows shown, in document order.
		/// </summary>
		public ObservableCollection<RowWrap> Rows { get; private set; }

		/// <summary>
		/// One column for each condition used in the document, in order of first use; all the
		/// "forms:using/..." conditions share one column. Made once, so the editor may reorder it.
		/// </summary>
		public List<ColumnInf> WhenColumns
		{
			get
			{
				if (whencolumns == null)
					whencolumns = (dh == null ? Enumerable.Empty<string>() : dh.Elements("Scope").Elements("when").Attributes("q").Select(q => q.Value))
						.Distinct(commonheaders.cmp).Select(q => new ColumnInf(q, b)).ToList();
				return whencolumns;
			}
		}

		void dh_Rows(object sender, XmlChangeArgs e)
		{
			TrackedJob.SchedBackground(SyncRows);
		}

		/// <summary>
		/// Brings Rows in line with the document and gives the current rows.
		/// </summary>
		public Task<List<RowWrap>> RowsSync()
		{
			SyncRows();
			return Task.FromResult(Rows.ToList());
		}

		void SyncRows()
		{
			if (dh == null) return;
			var scopes = dh.Elements("Scope").Select(RowWrap.Make).Where(r => !r.IsDeleted).ToList();
			var counts = scopes.GroupBy(r => whenset(r.wraps)).ToDictionary(g => g.Key, g => g.Count());
			int prio = 0;
			foreach (var r in scopes)
			{
				r.pullf_isdup.Set(counts[whenset(r.wraps)] > 1);
				r.Priority = prio++;
			}
			foreach (var gone in Rows.Where(r => !scopes.Contains(r)).ToList()) Rows.Remove(gone);
			for (int k = 0; k < scopes.Count; k++)
			{
				if (k < Rows.Count && Rows[k] == scopes[k]) continue;
				Rows.Remove(scopes[k]);
				Rows.Insert(k, scopes[k]);
			}
		}
	}
}
