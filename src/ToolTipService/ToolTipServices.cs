using System;
using System.IO;
using System.Linq;
using System.Text;

using CT;
using CT.Net;

using System.Xml;
using System.Xml.Linq;
using System.Security.Cryptography;

namespace ToolTipService
{
  public static class TextHelper
  {
    public static string UrlEncode(this string s)
    {
      if (String.IsNullOrEmpty(s))
        return s;
      else
      {
        StringBuilder sb = new StringBuilder();
        foreach (char c in s.ToCharArray())
        {
          if (Char.IsLetterOrDigit(c))
            sb.Append(c);
          else if (c == ' ')
            sb.Append('+');
          else
          {
            // Each non-alphanumeric character is written as its UTF-8 bytes, so "é" becomes
            // "%C3%A9". Char.IsLetterOrDigit accepts non-ASCII letters, which pass through without
            // encoding.
            foreach (byte b in Encoding.UTF8.GetBytes(c.ToString()))
            {
              sb.Append('%');
              sb.Append(
                b.ToString("X2"));
            }
          }
        }
        return sb.ToString();
      }
    }
  }

  // Because the ToolTip stuff must hit the web server this is most conveniently done as a REST implementation
  // This is a relatively simple interface
  public class TTService : RESTHelper
  {
    public string Target = "loan";

    public TTService()
    {
      BaseAddress = "http://tooltips.example/ToolTipService.svc/";
      authenticationCode = "YOUR_AUTHENTICATION_CODE";
    }

    public XElement GetToolTips()
    {
      var wm = Prepare(Target);
      return wm.FetchXmlOrThrow();
    }
    public XElement Get(string id)
    {
      var wm = Prepare(Target);
      wm.SetParam("id", id);
      return wm.FetchXmlOrThrow();
    }

    public string XmlToAscii(XElement x)
    {
      using (var ms = new MemoryStream())
      {
        // Characters outside ASCII are written as character references, so the signed text and the
        // body sent are exactly the same bytes.
        var settings = new XmlWriterSettings() { Encoding = Encoding.ASCII, OmitXmlDeclaration = true, CheckCharacters = true };
        using (var w = XmlWriter.Create(ms, settings))
          x.WriteTo(w);
        return Encoding.ASCII.GetString(ms.ToArray());
      }
    }

    // save entire list.
    // Unfortunately this is not a great RESTful interface since the file is an XML structure guaranteed to be a list of Tips.
    public string Update(XElement newdata)
    {
      var wm = Prepare(Target);
      string data = XmlToAscii(newdata);
      SignRequest(wm, data);
      wm.AppendData(data, "text/xml");
      Exception _;
      var res = wm.Fetch(out _);
      // Failures come back as the exception text instead of being thrown, so a caller cannot tell
      // an error from a server reply by type.
      if (_ != null) return _.ToString(); else return res;
    }
    public string UpdateGlobal(XElement newdata)
    {
      var wm = Prepare(Target, "setglobal");
      // The timestamp is put into both the query and the signed text, so a signature only matches
      // this timestamp. "u" format looks like "2000-01-01 00:00:00Z".
      string timestamp = DateTime.UtcNow.ToString("u");
      wm.SetParam("timestamp", timestamp);
      String data = newdata.ToString();
      SignRequest(wm, timestamp + data);
      wm.AppendData(data, "text/xml");
      return wm.FetchOrThrow();
    }
  }
}
