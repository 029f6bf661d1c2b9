using System;
using System.Collections.Generic;
using System.Linq;
using Policy;

namespace BriveRex
{
	/// <summary>
	/// A form in context as the folder stores it (forms:1/1/startupform, forms:1/1/AddedForms):
	/// the form number, optionally followed by @ and the path of the object it is about.
	/// A list is written space separated.
	/// </summary>
	public class QuickFIC
	{
		public int form;
		public string cx;

		public object resolve(CTDataProviderBase b)
		{
			if (b == null || string.IsNullOrEmpty(cx)) return b;
			return b.ConvertToList(b.GetValueOf(cx))?.FirstOrDefault();
		}
		public override string ToString()
		{
			return string.IsNullOrEmpty(cx) ? form.ToString() : form + "@" + cx;
		}
		/// <summary>
		/// Never null: what does not read as a form comes back with form 0.
		/// </summary>
		public static QuickFIC FromObject(object o)
		{
			if (o is QuickFIC q) return q;
			QuickFIC ret = new QuickFIC();
			string s = Cast.ToString(o)?.Trim();
			if (string.IsNullOrEmpty(s)) return ret;
			int at = s.IndexOf('@');
			if (at >= 0) {
				ret.cx = s.Substring(at + 1);
				s = s.Substring(0, at);
			}
			if (!int.TryParse(s, out ret.form)) ret.form = 0;
			return ret;
		}
		public static List<QuickFIC> GetList(object o)
		{
			if (o is IEnumerable<QuickFIC> l) return l.Where(q => q != null && q.form > 0).ToList();
			string s = Cast.ToString(o);
			if (string.IsNullOrEmpty(s)) return new List<QuickFIC>();
			return s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(FromObject).Where(q => q.form > 0).ToList();
		}
	}
}
