/*
 * Holds a new status string, the only data this class carries.
 */
using CT;
using Newtonsoft.Json;
using MelneFenView;
using CommonExtensions;
using System.Windows;
using FormClass;
using BriveRex;
namespace AttachmentManager
{
	public class siginfochanges
	{
		public string newstatus { get; set; }
	}
}
