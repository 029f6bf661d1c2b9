/*
 * Turns a COM type library into a managed interop assembly, saves it to disk, and finds a class
 * type in it. Import tries module.dll and then module.exe. GetAssembly reuses a saved "generated."
 * file when one exists and otherwise loads the library without registering it, converts it and
 * saves the result. Every failure along this path becomes a null result.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Reflection.Emit;

namespace TypeLibToAssembly
{
    public class Generator
    {
        public enum RegKind
        {
            RegKind_Default = 0,
            RegKind_Register = 1,
            RegKind_None = 2
        }

        public class NativeMethods
        {
            /// <summary>
            /// With PreserveSig false, a failing HRESULT is raised as an exception, which
            /// GetTypeLib catches and turns into null.
            /// </summary>
            [DllImport("oleaut32.dll", CharSet = CharSet.Unicode, PreserveSig=false)]
            internal static extern void LoadTypeLibEx(String strTypeLibName, RegKind regKind,
                [MarshalAs(UnmanagedType.Interface)]out Object typeLib);
        }

        /// <summary>
        /// Ignores every import event and resolves no referenced libraries.
        /// </summary>
        public class ConversionEventHandler : ITypeLibImporterNotifySink
        {
            public void ReportEvent(ImporterEventKind eventKind, int eventCode, String eventMsg)
            {
            }

            public Assembly ResolveRef(Object typeLib)
            {
                return null;
            }
        }

        public static Object GetTypeLib(string s)
        {
            try
            {
                Object typeLib;
                NativeMethods.LoadTypeLibEx(s, RegKind.RegKind_None, out typeLib);
                return typeLib;
            }
            catch
            {
            }
            return null;
        }
        public static Assembly GetAssembly(string s)
        {
            try
            {
                // The prefix is put in front of the whole argument, so a later call with the same
                // name loads the saved file instead of converting again.
                string newname = "generated." + s;
                var ga = File.Exists(newname) ? Assembly.LoadFrom(newname) : null;
                if (ga != null) return ga;
                object typeLib = GetTypeLib(s);
                if (typeLib == null) return null;
                TypeLibConverter converter = new TypeLibConverter();
                ConversionEventHandler eventHandler = new ConversionEventHandler();
                AssemblyBuilder asmBuilder = converter.ConvertTypeLibToAssembly
                    (typeLib, newname, 8, eventHandler, null, null, false);
                if (asmBuilder != null)
                {
                    asmBuilder.Save(newname);
                    return Assembly.LoadFrom(newname);
                }
                // Here asmBuilder is null, so this returns null.
                return asmBuilder;
            }
            catch
            {
                return null;
            }
        }
        public static Type Import(string module, string classname)
        {
            Assembly a = GetAssembly(module + ".dll");
            if (a == null) a = GetAssembly(module + ".exe");
            if (a == null) return null;
            try
            {
                Type[] types = a.GetExportedTypes();
                if (types == null) return null;
                // Matches a type named classname plus "Class", ignoring case, and returns the
                // first match.
                classname += "Class";
                foreach (Type t in types)
                {
                    if (string.Compare(t.Name, classname, true) == 0)
                    {
                        return t;
                    }
                }
            }
            catch { }
            return null;
        }
    }
}
