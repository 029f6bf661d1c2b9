/*
 * Declares the handler type that receives a sender object and its XmlChangeArgs.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.XPath;
using CommonExtensions;
using CT.Properties;
using Deadlock;

namespace CT
{
	public delegate void XmlChangeEventHandler(object obj, XmlChangeArgs e);
}
