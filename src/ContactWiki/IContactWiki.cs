/*
 * Declares web methods for contact records: fetch one or several by id, update or add them with a
 * caller name and signature, and query them by an XML spec.
 */
using System;
using System.Xml.Linq;
using MeldeTro;

namespace ContactWiki {
    interface IContactWiki {
        [WebMethod(Documentation = "Fetch a specific contact by its unique id")]
        XElement Fetch (Guid id);

        [WebMethod(Documentation = "Fetch several contacts by each one's unique id")]
        XElement FetchMany ([GetsBig]string idlist);

        [WebMethod(Documentation = "Update existing contact info or add new items")]
        string Update (string bywho,string signature,[GetsBig]XElement newdata);

        [WebMethod(Documentation = "Query for contact info")]
        XElement Query ([GetsBig] XElement spec);
    }
}
