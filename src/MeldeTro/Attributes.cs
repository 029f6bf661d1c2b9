/*
 * Declares the attributes that mark a method as a web-callable service member and tune how each of
 * its parameters is carried, documented, signed and kept private. ReflectionData.Examine reads
 * them into Handler and HandlerArg settings.
 */
using System;

namespace MeldeTro
{
    [AttributeUsage(AttributeTargets.Method)]
    public class WebMethodAttribute : Attribute
    {
        public string Documentation = string.Empty;
        /// <summary>
        /// Derived from SecondsAllowed on each read, so with the default of 30 this is a 30-second
        /// span.
        /// </summary>
        public TimeSpan TimeAllowed { get { return TimeSpan.FromSeconds(SecondsAllowed); } }
        public bool KeepPrivate = false;
        public bool Authenticated = false;
        /// <summary>
        /// Copied to Handler.group.
        /// </summary>
        public string Group = null;

        public bool Nonced = false;
        public bool Signed = false;

        public bool SecureTransport = false;

        public int SecondsAllowed = 30;
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class WebArgAttribute : Attribute
    {}

    [AttributeUsage(AttributeTargets.Parameter)]
    public class KeepPrivateAttribute : WebArgAttribute {}

    [AttributeUsage(AttributeTargets.Parameter)]
    public class NoSignAttribute : WebArgAttribute { }

    /// <summary>
    /// Deriving from NoSignAttribute means a parameter marked GetsBig is also left out of the
    /// signature, because Examine finds it when it looks for NoSignAttribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public class GetsBigAttribute : NoSignAttribute { }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class DocumentationAttribute : WebArgAttribute
    {
        public string Text = string.Empty;
        public DocumentationAttribute(string t)
        {
            Text = t;
        }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class KeepPublicAttribute : WebArgAttribute {}

    [AttributeUsage(AttributeTargets.Parameter)]
    public class FavorHeaderAttribute : WebArgAttribute
    {
        /// <summary>The header name browsers and outside callers use for this argument.</summary>
        public string Header = null;
        public FavorHeaderAttribute() { }
        public FavorHeaderAttribute(string header) { Header = header; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class OptionalAttribute : WebArgAttribute { }
}
