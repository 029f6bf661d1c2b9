using System;
using System.Numerics;
using System.Xml.Schema;
using CT;
using BriveRex;
using Policy;
using FormClass;

namespace ExtendedDataSpace
{
    public static class QuickFICExtender
    {
        #region Core functionality
        /// <summary>
        /// Get the title of a form, falling back to "Form n" when no name is available.
        /// </summary>
        public static object TitleOf(IHandle h, CTDataProviderBase b, int form, Func<IHandle, IFormSource> fs)
        {
            // Form numbers start at 1, so zero or a negative number yields null rather than a
            // "Form n" fallback title.
            if (form <= 0) return IHandleExtender.saferet(h, null);
            if (fs == null) return IHandleExtender.saferet(h, "Form " + form);
            IFormSource source = fs(h);
            if (source == null) return IHandleExtender.saferet(h, "Form " + form);
            IPullPropertySource found = source.Request(h, form);
            if (found == null) return IHandleExtender.saferet(h, "Form " + form);
            string name = found.Pull(h, "Name") as string;
            if (string.IsNullOrEmpty(name)) return IHandleExtender.saferet(h, "Form " + form);
            // Only a non-empty stored name reaches title evaluation; every missing source, form or
            // name falls back to "Form n", e.g. "Form 3".
            return Form.EvaluateFormTitle(h, name, b);
        }
        /// <summary>
        /// Read a named property of a form reference.
        /// </summary>
        public static object Property(this QuickFIC a, IHandle h, CTDataProviderBase b, string pname, Func<IHandle, IFormSource> ifs)
        {
            if (a == null) return null;
            switch (pname)
            {
                // Number, SafeContext and Name are answered locally; any other property name is
                // pulled from the form source.
                case "Number": return a.form;
                case "SafeContext":
                    if (b == null) return string.Empty;
                    // With no context on the reference, the serial of the given provider is used
                    // as is; otherwise the context is resolved against it first.
                    if (string.IsNullOrEmpty(a.cx)) return b.SafeSerial;
                    CTDataProviderBase c = a.resolve(b) as CTDataProviderBase;
                    if (c == null) return string.Empty;
                    return c.SafeSerial;
                case "Name": return TitleOf(h, b, a.form, ifs);
                default:
                    // Unlike TitleOf, the source delegate is called without a null check, so
                    // callers must always pass one.
                    IFormSource source = ifs(h);
                    if (source == null) return null;
                    var thelink = source.Request(h, a.form);
                    if (thelink == null) return IHandleExtender.saferet(h, null);
                    return thelink.Pull(h, pname);
            }
        }
        #endregion Core functionality
    }
    /// <summary>
    /// Helper for returning values that are not considered scented.
    /// </summary>
    public static class IHandleExtender
    {
        /// <summary>
        /// Clears the scented flag on the handle and returns the given value.
        /// </summary>
        public static object saferet(this IHandle h, object j)
        {
            // The value is returned unchanged; only the handle's flag is reset, and a null handle
            // is tolerated.
            if (h != null) h.Scented = false;
            return j;
        }
    }
}
