using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;

namespace SHDocVw
{
    /// <summary>
    /// Represents an Internet Explorer window displaying an HTML document.
    /// </summary>
    [ComImport]
    [Guid("0002DF05-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    [DefaultMember("Name")]
    public interface IWebBrowserApp : IWebBrowser
    {
        /// <summary>
        /// Loads a page from the specified URL into the Web Browser control.
        /// </summary>
        /// <param name="URL">The URL to display in the browser.</param>
        /// <param name="Flags">Specifies whether to add the page to the history list and use the cache during navigation.</param>
        /// <param name="TargetFrameName">The name of an existing frame in which to display the page, otherwise empty.</param>
        /// <param name="PostData">Form post-data to be sent to the server if the URL is part of an HTTP POST transaction. A string containing variable value pairs, for example, "var1=val1&amp;var2=val2...&amp;varN=valN", where var is the variable name and val is the variable value. The variable names must be URLEncoded.</param>
        /// <param name="Headers">Name/value pairs of HTTP headers to be sent to the server if doing an HTTP post, otherwise empty. Use "\r\n" to separate multiple headers.</param>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x68)]
        void Navigate([MarshalAs(UnmanagedType.BStr), In] string URL, [Optional, MarshalAs(UnmanagedType.Struct), In] ref object Flags, [In, MarshalAs(UnmanagedType.Struct), Optional] ref object TargetFrameName, [MarshalAs(UnmanagedType.Struct), In, Optional] ref object PostData, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object Headers);

        /// <summary>
        /// Gets the name of the application containing the object.
        /// </summary>
        /// <value>The application name.</value>
        [DispId(0)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get; }

        /// <summary>
        /// Gets or sets a value indicating whether the object is visible or hidden.
        /// </summary>
        /// <value><c>true</c> if visible; otherwise, <c>false</c>.</value>
        [DispId(0x192)]
        bool Visible { [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0x192)]
            get; [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0x192)]
            [param: In]
            set; }
    }

    /// <summary>
    /// Raised when the document has been completely loaded and initialized.
    /// </summary>
    /// <param name="pDisp">WebBrowser instance which sends the event.</param>
    /// <param name="URL">Indicates the address (URL) of the object or file being downloaded.</param>
    [TypeIdentifier("eab22ac0-30c1-11cf-a7eb-0000c05bae0b", "SHDocVw.DWebBrowserEvents2_DocumentCompleteEventHandler")]
    public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler([MarshalAs(UnmanagedType.IDispatch), In] object pDisp, [In, MarshalAs(UnmanagedType.Struct)] ref object URL);

    /// <summary>
    /// Raised when the instance of the WebBrowser control is being destroyed.
    /// </summary>
    [TypeIdentifier("eab22ac0-30c1-11cf-a7eb-0000c05bae0b", "SHDocVw.DWebBrowserEvents2_OnQuitEventHandler")]
    public delegate void DWebBrowserEvents2_OnQuitEventHandler();
}

namespace mshtml
{
    /// <summary>
    /// TypeIdentifier marks these as embedded interop types matched to the real COM interfaces by
    /// Guid, so only the members declared here can be called.
    /// </summary>
    [ComImport, TypeIdentifier, Guid("3050F485-98B5-11CF-BB82-00AA00BDCE0B")]
    public interface IHTMLDocument3
    {
        /// <summary>
        /// The DispId must match the COM dispatch table; changing it calls a different member.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x43e)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IHTMLElementCollection getElementsByName([MarshalAs(UnmanagedType.BStr), In] string v);
    }
    /// <summary>
    /// Enumerable so the returned collection can be walked with foreach.
    /// </summary>
    [ComImport, TypeIdentifier, Guid("3050F21F-98B5-11CF-BB82-00AA00BDCE0B")]
    [DefaultMember("item")]
    public interface IHTMLElementCollection : IEnumerable
    {
        /// <summary>
        /// Both arguments are optional variants; passing a name returns the matching element or a
        /// collection of them.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        [DispId(0)]
        object item([Optional, MarshalAs(UnmanagedType.Struct), In] object name, [Optional, MarshalAs(UnmanagedType.Struct), In] object index);
    }
    /// <summary>
    /// The attribute name is looked up through dispatch, so no dedicated property declaration is
    /// needed.
    /// </summary>
    [Guid("3050F1FF-98B5-11CF-BB82-00AA00BDCE0B"), TypeIdentifier, ComImport]
    public interface IHTMLElement
    {
        /// <summary>
        /// lFlags defaults to 0, the ordinary lookup.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        [DispId(-2147417610)]
        object getAttribute([MarshalAs(UnmanagedType.BStr), In] string strAttributeName, [In] int lFlags = 0);
    }

    /// <summary>
    /// Declared as enumerable with a default item accessor so form controls can be walked or
    /// fetched by name or index.
    /// </summary>
    [Guid("3050F1F7-98B5-11CF-BB82-00AA00BDCE0B"), TypeIdentifier, ComImport]
    [DefaultMember("item")]
    public interface IHTMLFormElement : IEnumerable
    {
        /// <summary>
        /// Same dispatch slot and optional arguments as the element collection item accessor.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object item([Optional, MarshalAs(UnmanagedType.Struct), In] object name, [Optional, MarshalAs(UnmanagedType.Struct), In] object index);
    }
}
