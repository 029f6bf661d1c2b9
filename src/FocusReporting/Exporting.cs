/*
 * Gives the reporting code the exporter and Excel automation types by reflection, looked up by
 * name in this assembly, instead of by direct reference. GetExporter returns a DynamicExporter,
 * which finds FocusReporting.ExporterClass, keeps its constructor and method handles, and creates
 * a fresh instance for every call. GetExcelApp builds a FocusReporting.XLApp the same way and
 * wraps it in IExcelAppWrapper. Its Open and NewBook return IExcelBookWrapper, and the book's
 * sheet calls return IExcelSheetWrapper, so each level of the object chain goes through
 * MethodMapper. Members or types that cannot be found come back as null, false or error text.
 */
using System;
using System.Reflection;
using System.Xml.Linq;
using System.Collections.Specialized;

namespace FocusReporting
{
    /// <summary>
    /// Late-bound call to an exact method overload on a single object. Any exception from the
    /// target comes out wrapped in TargetInvocationException.
    /// </summary>
    public class MethodMapper
    {
        /// <summary>
        /// Passes the arguments straight to the stored method on the stored object; a property
        /// getter is called with no arguments.
        /// </summary>
        public object Call(params object[] p)
        {
            return m.Invoke(onob, p);
        }

        /// <summary>
        /// Returns null when the object is null or has no matching public method, so each wrapper
        /// can test its mapper field for null instead of catching.
        /// </summary>
        public static MethodMapper map(object obj, string Name, Type[] typargs)
        {
            if (obj == null) return null;
            // GetMethod with a type array matches parameter types exactly and finds only public
            // methods.
            MethodInfo m = obj.GetType().GetMethod(Name, typargs);
            if (m == null) return null;
            return new MethodMapper() { m = m, onob = obj };
        }

        /// <summary>
        /// Maps the getter of a named public property; gives null when the object or property is
        /// missing or the getter is not public.
        /// </summary>
        public static MethodMapper mapget(object obj, string Name)
        {
            if (obj == null) return null;
            PropertyInfo p = obj.GetType().GetProperty(Name);
            if (p == null) return null;
            MethodInfo m=p.GetGetMethod();
            if (m == null) return null;
            return new MethodMapper() { onob = obj, m = m };
        }
        /// <summary>
        /// Both fields are set only by map and mapget, so a MethodMapper obtained from them always
        /// has a method and a target.
        /// </summary>
        private MethodInfo m = null;
        private object onob;
    }

    /// <summary>
    /// Each member whose target method was not found returns null, false or an ERROR string instead
    /// of throwing.
    /// </summary>
    public class IExcelSheetWrapper : IExcelSheet
    {
        private MethodMapper mcopy = null;
        private MethodMapper mgetc = null;
        private MethodMapper msetc = null;
        private MethodMapper mimport = null;
        private MethodMapper mimportfile = null;

        public IExcelSheetWrapper(object obj)
        {
            // Each lookup happens once per wrapper; a null object leaves every mapper null, and
            // each member then returns its fallback value.
            mcopy=MethodMapper.map(obj, "Copy", new Type[]{typeof(string), typeof(bool)});
            mgetc = MethodMapper.map(obj, "GetCell", new Type[] { typeof(string) });
            msetc = MethodMapper.map(obj, "SetCell", new Type[] { typeof(string), typeof(string) });
            mimport = MethodMapper.map(obj, "Import", new Type[] { typeof(XElement) });
            mimportfile = MethodMapper.map(obj, "ImportXmlFile", new Type[] { typeof(string) });
        }

        /// <summary>
        /// Copy's result is itself a sheet object and is wrapped so that calls on it also go
        /// through reflection. Exceptions from the target are not caught here and reach the caller.
        /// </summary>
        public IExcelSheet Copy(string name, bool over)
        {
            if (mcopy == null) return null;
            object o=mcopy.Call(name, over);
            if (o == null) return null;
            return new IExcelSheetWrapper(o);
        }

        public string GetCell(string name)
        {
            if (mgetc == null) return null;
            // A result that is not a string, such as a number, comes back as null.
            return mgetc.Call(name) as string;
        }

        public bool SetCell(string name, string value)
        {
            if (msetc == null) return false;
            object o = msetc.Call(name, value);
            // A result that is not a bool counts as failure.
            if (o == null || !(o is bool)) return false;
            return (bool)o;
        }

        public string Import(XElement x)
        {
            // Unlike GetCell, a missing mapping gives a message starting with ERROR:, while a
            // non-string result from the target still gives null.
            if (mimport == null) return "ERROR: Unable to map Import method";
            return mimport.Call(x) as string;
        }

        public string ImportXmlFile(string s)
        {
            if (mimportfile == null) return "ERROR: Unable to map ImportXmlFile method";
            return mimportfile.Call(s) as string;
        }
    }

    public class IExcelBookWrapper : IExcelBook
    {
        private MethodMapper mfind=null;
        private MethodMapper mcreate=null;
        private MethodMapper msave=null;
        private MethodMapper mcre=null;

        public IExcelBookWrapper(object obj)
        {
            mfind = MethodMapper.map(obj, "FindSheet", new Type[] { typeof(string) });
            mcreate = MethodMapper.map(obj, "CreateSheet", new Type[] { typeof(string) });
            msave = MethodMapper.map(obj, "SaveAs", new Type[] { typeof(string) });
            // Created is a property, so it is mapped through its getter rather than by method
            // name.
            mcre = MethodMapper.mapget(obj, "Created");
        }

        public IExcelSheet FindSheet(string s)
        {
            if (mfind == null) return null;
            object o=mfind.Call(s);
            if (o == null) return null;
            return new IExcelSheetWrapper(o);
        }

        public IExcelSheet CreateSheet(string s)
        {
            if (mcreate == null) return null;
            object o=mcreate.Call(s);
            if (o == null) return null;
            return new IExcelSheetWrapper(o);
        }

        public bool SaveAs(string s)
        {
            if (msave == null) return false;
            object o=msave.Call(s);
            if (o==null || !(o is bool)) return false;
            return (bool)o;
        }

        public bool Created
        {
            get
            {
                if (mcre == null) return false;
                // Uses an empty argument array because a property getter takes no arguments.
                object o = mcre.Call(new object[]{});
                if (o == null || !(o is bool)) return false;
                return (bool)o;
            }
        }
    }

    public class IExcelAppWrapper : IExcelApp
    {
        private MethodMapper mopen = null;
        private MethodMapper mnew = null;
        private MethodMapper mquit = null;
        private MethodMapper mrel = null;

        public IExcelAppWrapper(object ob)
        {
            mopen = MethodMapper.map(ob, "Open", new Type[] { typeof(string) });
            // An empty type array matches only the parameterless overload.
            mnew = MethodMapper.map(ob, "NewBook", new Type[] { });
            mquit = MethodMapper.map(ob, "Quit", new Type[] { });
            mrel = MethodMapper.map(ob, "ReleaseToUser", new Type[] { });
        }

        public IExcelBook Open(string path)
        {
            if (mopen == null) return null;
            object o=mopen.Call(path);
            if (o == null) return null;
            return new IExcelBookWrapper(o);
        }

        public IExcelBook NewBook()
        {
            if (mnew == null) return null;
            // With params, a call without arguments passes an empty array, which fits the
            // parameterless NewBook.
            object o=mnew.Call();
            if (o == null) return null;
            return new IExcelBookWrapper(o);
        }

        public void Quit()
        {
            if (mquit == null) return;
            mquit.Call();
        }

        public void ReleaseToUser()
        {
            if (mrel == null) return;
            mrel.Call();
        }
    }

    public static class Exporting
    {
        /// <summary>
        /// Each call builds a new DynamicExporter, which repeats the type lookup in its
        /// constructor.
        /// </summary>
        public static IExporter GetExporter()
        {
            return new DynamicExporter();
        }

        public static IExcelApp GetExcelApp()
        {
            // FocusReporting is built into this assembly.
            Assembly a = typeof(Exporting).Assembly;
            if (a == null) return null;
            // The type is found by full name within this assembly; GetType returns null, not an
            // exception, when it is absent.
            Type t = a.GetType("FocusReporting.XLApp");
            if (t == null) return null;
            // Needs a public parameterless constructor; Invoke(null) then runs it with no
            // arguments.
            ConstructorInfo ci = t.GetConstructor(Type.EmptyTypes);
            if (ci == null) return null;
            object l=ci.Invoke(null);
            if (l == null) return null;
            return new IExcelAppWrapper(l);
        }
    }

    /// <summary>
    /// Finds the exporter type (FocusReporting, built into this assembly) once. Each call creates a fresh instance and
    /// turns exceptions into error text instead of throwing.
    /// </summary>
    class DynamicExporter : IExporter
    {
        /// <summary>
        /// Prefix for the failures of ExportToExcel and Version only; GetParameters and CopySheet
        /// use their own texts.
        /// </summary>
        private const string complain = "ERROR: Microsoft EXCEL (v.12 or higher) has not been installed or is not properly configured for COM access\r\n";
        private MethodInfo exporttoexcel = null;
        private MethodInfo getparameters = null;
        private MethodInfo copysheet = null;
        private ConstructorInfo constructor = null;
        /// <summary>
        /// Set only when Prepare throws; if the type or a member is simply not found, it stays
        /// empty and callers report just the complain text.
        /// </summary>
        private string Error = string.Empty;

        public DynamicExporter() 
        {
            Prepare();
        }

        public string ExportToExcel(string filepath, string worksheetname, string xmldata)
        {
            // Error holds the load failure, if there was one, and is otherwise empty.
            if (exporttoexcel == null) return complain + Error;
            // A new exporter object is created for every call, so no state carries over between
            // exports.
            try
            {
                object o = constructor.Invoke(null);
                if (o == null) return complain + "Unable to create instance of ExporterClass";
                return exporttoexcel.Invoke(o, new object[] { filepath, worksheetname, xmldata }) as string;
            }
            catch (Exception e)
            {
                // Exceptions thrown inside the target arrive here as TargetInvocationException, so
                // e.Message is that wrapper's text and the target's own message sits in
                // InnerException.
                return complain + e.Message;
            }
        }

        public NameValueCollection GetParameters(string filepath)
        {
            // Failures come back as a collection holding one Error entry rather than as null, so a
            // failure is told apart from real parameters by that key.
            if (getparameters == null)
            {
                NameValueCollection r = new NameValueCollection();
                r["Error"] = "Unable to resolve the GetParameters entry point";
                return r;
            }
            try
            {
                // constructor is not null here, because Prepare assigns getparameters only after
                // constructor.
                object o = constructor.Invoke(null);
                if (o == null)
                {
                    NameValueCollection r = new NameValueCollection();
                    r["Error"] = "ERROR: Unable to create instance of ExporterClass";
                    return r;
                }
                // A null result from the target passes through as null, not as an Error
                // collection.
                return getparameters.Invoke(o, new object[] { filepath }) as NameValueCollection;
            }
            catch (Exception e)
            {
                NameValueCollection r = new NameValueCollection();
                r["Error"] = "Exception: " + e.Message;
                return r;
            }
        }

        public string CopySheet(string filepath, string sourcesheet, string targetsheet, NameValueCollection update)
        {
            // Prepare sets copysheet only after constructor, so constructor is not null past this
            // check.
            if (copysheet == null) return "Error: Unable to resolve the CopySheet entry point";
            try
            {
                object o = constructor.Invoke(null);
                if (o == null) return "ERROR: Unable to create instance of ExporterClass";
                return copysheet.Invoke(o, new object[] { filepath, sourcesheet, targetsheet, update }) as string;
            }
            catch (Exception e)
            {
                return "Exception: " + e.Message;
            }
        }

        public string Version
        {
            get
            {
                // Version needs only the constructor; a missing Version property, a non-public
                // getter or a non-string value yields null through the ?. and the as.
                if (constructor == null) return complain + Error;
                try
                {
                    return MethodMapper.mapget(constructor.Invoke(null), "Version")?.Call() as string;
                }
                catch (Exception e)
                {
                    return complain + e.Message;
                }
            }
        }

        public void Prepare()
        {
            // ExportToExcel is required and is stored together with the constructor. GetParameters
            // and CopySheet are optional and are checked separately.
            if (exporttoexcel != null) return;
            try
            {
                Assembly a = typeof(Exporting).Assembly;	// FocusReporting is built into this assembly
                if (a == null) return;
                Type t = a.GetType("FocusReporting.ExporterClass");
                if (t == null) return;
                MethodInfo mi = t.GetMethod("ExportToExcel", new Type[] { typeof(string), typeof(string), typeof(string) });
                if (mi == null) return;
                // Return types are checked so the `as` casts in the callers do not quietly yield
                // null.
                if (mi.ReturnType != typeof(string)) return;
                ConstructorInfo ci = t.GetConstructor(Type.EmptyTypes);
                if (ci == null) return;
                // These two are assigned together after every check passes, so a non-null
                // exporttoexcel always comes with a usable constructor.
                exporttoexcel = mi;
                constructor = ci;
                mi = t.GetMethod("GetParameters", new Type[] { typeof(string) });
                if (mi != null && mi.ReturnType == typeof(NameValueCollection)) getparameters = mi;
                mi = t.GetMethod("CopySheet", new Type[] { typeof(string), typeof(string), typeof(string), typeof(NameValueCollection) });
                if (mi != null && mi.ReturnType == typeof(string)) copysheet = mi;
            }
            catch (Exception e)
            {
                // Only exceptions are recorded; a lookup that returns null leaves Error unchanged.
                Error = e.Message;
            }

        }

    }


}
