/*
 * Plain data shapes for issue tracking. An issuekey identifies an issue by uuid and serial, and an
 * issuetodo adds its details, most of them nullable so unset values stay null. A foldertodo groups
 * issues under one folder along with indeterminate entries and duplicated keys.
 */
using System;
using System.Collections.Generic;

namespace CT
{
	public class issuekey
	{
		public Guid uuid { get; set; }
		public string serial { get; set; }

		/// <summary>
		/// Copies only the two key fields, so an issuetodo passed in yields a bare key.
		/// </summary>
		public issuekey(issuekey cop)
		{
			uuid = cop.uuid;
			serial = cop.serial;
		}
		public issuekey()
		{
		}
	}

	public class issuetodo : issuekey
	{
		public string type { get; set; }
		/// <summary>
		/// Unlike indeterminate below, this list has no initializer and stays null until assigned.
		/// </summary>
		public List<string> notify { get; set; }
		public DateTime? noticed { get; set; }

		public List<string> indeterminate { get; set; } = new List<string>();

		public string description { get; set; }
		public string comment { get; set; }
		public bool? satisfied { get; set; }
		public DateTime? expected { get; set; }
		public DateTime? due { get; set; }
		public Guid? doc { get; set; }
		public string by { get; set; }
		public bool? upload { get; set; }
		public Guid? uploaded { get; set; }
		public int? form { get; set; }
		public int? page { get; set; }
		public string ordinal { get; set; }
		public string binding { get; set; }
		public string value { get; set; }
	}

	public class foldertodo
	{
		public System.Guid folder { get; set; }
		public string target { get; set; }
		public string company { get; set; }
		/// <summary>
		/// These three lists start empty, so callers can add to them without a null check.
		/// </summary>
		public List<issuetodo> issues { get; set; } = new List<issuetodo>();
		public List<string> indeterminate { get; set; } = new List<string>();
		public List<issuekey> duplicated { get; set; } = new List<issuekey>();

	}
}
