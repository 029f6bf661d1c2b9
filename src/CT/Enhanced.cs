using System;

namespace CT
{
    /// <summary>
    /// This could have been an opportunity to make a package for generics -- it still aspires to
    /// the oeprators number convertible hashable sortable, but it only
    /// ends up as an enhanced way to see if two objects are the same.
    /// In VIS neither way is better as a rule, hence all the tons of ways
    /// to get around this with comparators rather than predicates or
    /// elegant identities.
    /// </summary>
    public static class Enhanced
    {
        public interface ISameValue
        {
            bool SameValue(object asob);
        }

		/// <summary>
		/// object.Equals runs first. ISameValue is asked only when a implements it, so the test is
		/// not symmetric when only b does.
		/// </summary>
		public static bool Equals<T>(T a, T b)
		{
			//the value type will tell us
			if (object.Equals(a, b)) return true;
			var acc = a as ISameValue;
			if (acc == null)
				return false;
			return acc.SameValue(b); ;
		}

    }
}
