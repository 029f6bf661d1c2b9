/*
 * Defines numbered error codes and bit flags for creating an attachment, plus a delegate that
 * takes a data provider, the bytes, description, extension, modification time, distribution XML,
 * flags, completion callback, explanation, form number and type.
 */
using System;
using CT;
using System.Xml.Linq;
using System.Drawing.Imaging;
using System.Windows;
using CTData;
using BriveRex;
using DictManager;

namespace MelneFen
{
  public enum AttachmentError
  {
    None=0,
    NullContext=1,
    NoContainer=2,
    UnpersistedContainer=3,
    EmptyData=4,
    EmptyDescription=5,
    EmptyExtension=6,
    ServiceFailed=7,
    UnknownLocalEventType=8,
    ExplanationTooLong=9,
    TypeTooLong=10
  };
  public delegate object CreateAttachmentDelegate(CTDataProviderBase cx, byte[] byto, string fndesc, string fnext, DateTime modtime, XElement distrib, CreateAttachmentFlags f, Action<object> completioncallback, string explanation, int formnum, string type);
  public enum CreateAttachmentFlags
  {
    None=0,
    TestOnly=1,
    Asynchronous=2,
    MakeEventObject=4,
    // names the script object (DoScript.Attachment) uses for the same flags
    PrepareOnly=TestOnly,
    DoNotStore=TestOnly,
    /// <summary>
    /// Combines Asynchronous and MakeEventObject into value 6; PrepareOnly and DoNotStore above are
    /// both value 1, the same as TestOnly.
    /// </summary>
    AsyncMakeEventObject=Asynchronous|MakeEventObject
  }

}
