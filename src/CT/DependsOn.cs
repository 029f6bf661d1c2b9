using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;

namespace CT
{
    /// <summary>
    /// Method attribute that enables behind-the-scenes binding of dependent properties
    /// iow a dependent property is not bound to a local _p field; it is bound to 
    /// whatever properties it depends on; having done so all the bindings are daisy-chained
    /// such that a change in any fires an event on all properties which depend on it while being none the wiser
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public class DependsOn : Attribute
    {
        /// <summary>
        /// Names of the members this property or method depends on. They are stored as given and
        /// not checked against the type.
        /// </summary>
        public string[] mydeps;

        public DependsOn(params string[] deps)
        {
            this.mydeps = deps;
        }


        public class Dict : Dictionary<string, List<object>>
        {
            public Dict() : base() { }
            public Dict(Dict d) : base(d) { }
        }


        /// <summary>
        /// Builds a map from each dependency name to what must be notified when it changes.
        /// Dependent property names are stored as strings and method dependents as invokers. A null
        /// type gives an empty map.
        /// </summary>
        public static Dict Affects(Type t)
        {
            Dict a = new Dict();

            if (t != null)
            {
                var props = t.GetProperties();
                if (props != null)
                {
                    foreach (var prop in props)
                    {
                        // Inherited attributes count, and several DependsOn attributes on one
                        // property are merged into one list.
                        var due = prop.GetCustomAttributes(typeof(DependsOn), true).OfType<DependsOn>().SelectMany(don => don.mydeps).ToList();
                        if (!due.Any()) continue;
                        string p = prop.Name;
                        foreach (var d in due)
                        {
                            // Each dependent appears at most once per dependency, whatever the
                            // declaration order.
                            if (!a.ContainsKey(d)) a[d] = new List<object> { p };

                            else if (!a[d].Contains(p)) a[d].Add(p); 
                            
                        }
                    }
                }
                
                // The cycle check runs before methods are added, so only property-to-property
                // chains can form a cycle. Method entries are never strings and end a chain.
                HashSet<string> seen = new HashSet<string>();
                foreach (var seed in a.Keys)
                {
                    HashSet<string> hs = new HashSet<string>();
                    verifytree(a, seen, seed);
                    
                }


                var meths = t.GetMethods();
                if (meths != null)
                {
                    foreach (var meth in meths)
                    {
                        var due = meth.GetCustomAttributes(typeof(DependsOn), true).OfType<DependsOn>().SelectMany(don => don.mydeps).ToList();
                        if (!due.Any()) continue;

                        var parms = meth.GetParameters();
                        // Listeners are invoked with no arguments, so a method that takes
                        // parameters is rejected for the whole type.
                        if (parms != null && parms.Any()) throw new Exception("Method dependencies can only be declared on parameterless functions");
                        Func<object,object[],object> f = meth.Invoke;

                        foreach (var d in due)
                        {
                            if (!a.ContainsKey(d)) a[d] = new List<object> { f };
                            else if (!a[d].Contains(f)) a[d].Add(f); 
                        }
                    }
                }
            }


            return a;
        }

        /// <summary>
        /// Depth-first walk from seed along string dependents. Each branch gets its own copy of the
        /// visited set, so a property reached twice by separate paths is allowed, and only a path
        /// that returns to itself throws. For example, A-&gt;B and B-&gt;A throws when A is reached
        /// again.
        /// </summary>
        internal static void verifytree(Dict d, HashSet<string> seen, string seed)
        {
            if (!d.ContainsKey(seed)) return;
            if (seen.Contains(seed)) throw new CommonExtensions.CircularityException("Property dependencies are circular via "+seed);
            HashSet<string> s = new HashSet<string>(seen);
            s.Add(seed);
            foreach (var f in d[seed].OfType<string>()) verifytree(d, s, f);
        }


        /// <summary>
        /// I know i could do this without creating a new list by doing the 'depth'-on-the-fly
        /// but i dont want to waste any more time on this
        /// </summary>
        public static Dict Flatten(Dict d)
        {
            // The dictionary is copied, but the lists inside it are the same instances. Appending
            // to them below also changes the lists held by the input.
            Dict d2 = new Dict(d);
            var keys = d2.Keys.ToList();
            foreach (var k in keys)
            {
                var objs = d2[k];
                // Count is re-read on every pass, so dependents appended during the loop are
                // expanded too. This gives the full transitive set for the key. For example,
                // a->[b] and b->[c] gives a->[b,c].
                for (int i = 0; i < objs.Count; i++)
                {
                    string s = (objs[i] as string);
                    if (s == null) continue;
                    if (!d2.ContainsKey(s)) continue;
                    var objs2 = d2[s];
                    foreach (var q in objs2)
                    {
                        // Prevents duplicates and also stops the loop growing forever on repeated
                        // entries.
                        if (objs.Contains(q)) continue;
                        objs.Add(q);
                    }
                    

                }
                
            }

            return d2;
        }
    }
}
