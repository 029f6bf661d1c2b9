/*
 * Declares attributes with no behaviour of their own: a marker for extension classes, one for
 * assemblies with script initialisation, a repeatable one for built-in methods with an optional
 * UseName, and one for managed creation with an optional name.
 */
using System;

namespace DoScript
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ExtensionAttribute : Attribute
    {

    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class DoScriptInitAttribute : Attribute
    {

    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple=true)]
    public class BuiltInAttribute : Attribute
    {
        public string UseName { get; set; }
        
    }

    [AttributeUsage(AttributeTargets.Class|AttributeTargets.Method)]
    public class CreateManagedAttribute : Attribute
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used.
        /// </summary>
        public string ByName { get; private set; }

        public CreateManagedAttribute(string byname)
        {
            ByName = byname;
        }

        public CreateManagedAttribute()
        {

        }
    }
}
