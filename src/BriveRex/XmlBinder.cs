using System;
using System.Linq;
using System.Xml.Linq;

using CT;

namespace BriveRex
{
    /// <summary>
    /// Provides bindings for things such as the schema and reads and writes to the xml.
    /// You subclass this to set up a binding
    /// </summary>
    public class _XmlBinder<T> : XmlBinderBase
    {
        public Func<IMarkDirty, IXmlFieldHolder, T> statm;

        /// <summary>
        /// Sets up an xml binding to a particular attribute type T.
        /// You should write a subclass (XmlBinder) just provide a subclass declaration).
        /// </summary>
        public _XmlBinder(XName nm)
            : base(nm)
        {
        }

        /// <summary>
        /// Convert the attribute value to display text.  You can override this in the subclass
        /// </summary>
        public virtual string attribFormat(T val)
        {
            // A null value formats as null, which Set treats as "no value" when deciding what to
            // store.
            if (val == null)
                return null;
            return val.ToString();
        }
        public virtual T parser(string val)
        {
            if (val == null) { return default(T); }
            // Convert.ChangeType throws when the text cannot be converted to T, so subclasses
            // whose text may be malformed override this with a TryParse form.
            return (T)Convert.ChangeType(val, typeof(T));
        }



        /// <summary>
        /// Sentinel text written in place of an empty value when inheritance is unset, and read
        /// back as missing. For reference types default(T) is null, giving "?"; for bool it gives
        /// "False".
        /// </summary>
        public override string overrideempty
        {
            get
            {
                T val = default(T);
                if (val == null)
                    return "?";
                return val.ToString();
            }
        }


        /// <summary>
        /// Reads the attribute for this binding. An explicit attribute wins. A missing one falls
        /// back to the parent holder through statm unless inherit is false. Otherwise the parser
        /// turns null into the type's empty value.
        /// </summary>
        public T Get(IMarkDirty m, IXmlFieldHolder cx)
        {
            if (cx == null)
                return parser(null);
            XElement x = cx.Wraps(m);
            if (x == null)
                return parser(null);

            string resultraw = null;
            XAttribute xa = x.Attribute(AttributeName);
            if (xa != null)
            {
                resultraw = xa.Value;

                // The sentinel only has meaning when inherit is unset, because only then does Set
                // write it.
                if (!inherit.HasValue)
                {
                    // Stored sentinel text reads as null, so parser yields the same empty value as
                    // a missing attribute.
                    if (string.Equals(resultraw, overrideempty))
                        resultraw = null; // missing value.
                }
            }
            else if (inherit.GetValueOrDefault(true))
            {
                // not found.  Perhaps inherit
                if (statm == null)
                {
                    // Without statm there is no way to reach the parent, so the read continues and
                    // returns the parsed empty value.
                    ErrorManagement.WriteToLog( "Failed to define a static method to access parent inherited property on attribute '" + AttributeName + "'\r\n");
                }
                else
                {
                    IXmlFieldHolder cxp = cx.ParentHolder(m);
                    if (cxp != null)
                    {
                        // The parent's value is returned as is and is not run through this
                        // binder's parser.
                        return statm(m, cxp);
                    }
                }
            }

            return parser(resultraw);

        }


        /// <summary>
        /// this will either set preexisting node in the xml, or fail (it does not create new xml elements).  So the node should exist prior to this
        /// being written (and we should have a mechanism in the set command to create new parts of the tree).
        /// </summary>
        /// <param name="cx"></param>
        /// <param name="value"></param>
        public bool Set( IXmlFieldHolder cx, T value)
        {
            // Formatting happens first because the early returns report whether a non-empty value
            // would have been written.
            string newattrvalue = attribFormat(value);

            if (cx == null)
                return !string.IsNullOrEmpty(newattrvalue);

            XElement xe = cx.Wraps(null);
            if (xe == null)
                return !string.IsNullOrEmpty(newattrvalue);

            // The lock covers the read, compare and write of the attribute on this element, so
            // concurrent Sets on the same element do not interleave.
            lock (xe)
            {

                // don't allow modifications of archived items.
                // Issues are not allowed to write "attributes"
                if (xe.Attributes("archived").Any(a => a.Value == "True") 
                    || (inherit.GetValueOrDefault() && xe.Ancestors("issue").Any())
                    )
                    return true;



                // With inherit unset, a value equal to the parent's is stored as no attribute, so
                // the child keeps following the parent. Any other empty value is stored as the
                // sentinel.
                if (!inherit.HasValue)
                {
                    // if we have not indicated that this is to be inherited, we should not have a value matching the possible inherited value - it should match the
                    // parent instead.  But we might find that only after the current value in the data is cleared.
                    bool attribute_has_been_cleared = false;
                    if (xe.Ancestors("issue").Any())
                    {
                        IXmlFieldHolder cxp = cx.ParentHolder(null);
                        if (cxp != null)
                        {
                            // This is slightly backwards from the read.  We try the set, and if its the same as the read, then we clear it.
                            // One consequence is that a write can fail if the underlying value comes from somewhere else due to inheritance.

                            if (statm == null)
                            {
                                ErrorManagement.WriteToLog("Failed to define a static method to access parent inherited property on attribute '" + AttributeName + "'\r\n");
                            }
                            else
                            {
                                // The parent is read with a null IMarkDirty, the same as the
                                // Wraps(null) call above.
                                T inheritedvalue = statm(null,cxp);
                                if (object.Equals(inheritedvalue, value))
                                {
                                    // A null attribute value makes SetAttributeValue remove the
                                    // attribute.
                                    newattrvalue = null;
                                    attribute_has_been_cleared = true;
                                }
                            }
                        }
                    }

                    // A cleared value must stay null. Turning it into the sentinel would pin the
                    // child to an explicit empty value.
                    if (!attribute_has_been_cleared && string.IsNullOrEmpty(newattrvalue))
                    {
                        // empty strings are not a good way to indicate "no element" in the xml mess.
                        newattrvalue = overrideempty;
                    }
                }






                // Returns false when nothing would change, so callers skip marking the field
                // dirty.
                XAttribute xname = xe.Attribute(AttributeName);

                // the 'cleared' attribute.
                if (xname == null && newattrvalue == null)
                    return false; // no difference

                if (xname != null)
                {
                    if (String.Equals(xname.Value, newattrvalue))
                        return false; // no difference
                }


                xe.SetAttributeValue(AttributeName, newattrvalue);

                return true;
            }
        }

    }

    /// <summary>
    /// A binding to xml data stored as plain attributes.  You can subclass this to provide down-casting clases that
    /// do explicit bindings in the bindings
    /// </summary>
    public class XmlBinder : _XmlBinder<string>
    {
        /// <summary>
        /// Creates a binding to a string attribute.
        /// </summary>
        /// <param name="x">the name of the attribute that this is a binding to.</param>
        public XmlBinder(XName x)
            : base(x)
        {
        }
    }

    
}
