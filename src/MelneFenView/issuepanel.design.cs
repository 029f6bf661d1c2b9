/*
 * Supplies design-time sample data for the issue panel: a DataView of three made-up issues, one of
 * them given a data context by attaching a MismoWrapper around a placeholder element as an
 * annotation.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Ink;
using CT;
using System.Xml.Linq;
using BriveRex;
using System.Collections.Generic;

namespace MelneFenView {
	public class DesignData {
		public List <Issue> DataView { get; private set; }
		public DesignData ()
		{
			DataView = new List<Issue> ();
			DataView.Add (new Issue (null) { BaseComment = "And this is a fake issue", About = "output:1016/1/_10" });
			DataView.Add (AddContext (new Issue (null) { BaseComment = "This issue is unsatisifed", About = "output:1017/1/_11", Forced = true }));
			DataView.Add (new Issue (null) { BaseComment = "Yet another", About = "output:15/1/_1", NeedsAttach = true });
		}

		CTDataProviderBase dummy = new Mismo.MismoWrapper (null, new XElement ("goober"));
		/// <summary>
		/// The dummy provider is added as an annotation on the issue's wrapped value, and the same
		/// issue is returned.
		/// </summary>
		Issue AddContext (Issue e)
		{
			e.Wrapped.AddAnnotation (dummy);
			return e;
		}

    }
}
