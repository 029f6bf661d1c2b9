/*
 * Declares the web service contract for fetching form definitions as XML by target and number,
 * optionally at a deployment level, and for testing which listed form numbers are main forms.
 */
using MeldeTro;
using System.Xml.Linq;

namespace FormClass {
	public interface IFormWS {
		[WebMethod(Documentation = "Get one form definition by number and target")]
		XElement GetForm (string target, int number);

		[WebMethod(Documentation = "Get one form definition version by number, target, and deployment level")]
		XElement GetFormRevision(string target, int number, int deploy);

		[WebMethod(Documentation = "Determine which of a set of form numbers is a main form in its target")]
		string TestMainForm(string target, [GetsBig] string formlist);
	}

} // end of namespace FormClass
