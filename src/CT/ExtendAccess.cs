/*
 * Gives data providers Linq-free helpers: LastItem reduces a sequence to at most its final
 * element, and GetOpValue converts a provider's step for a handle into an operand, or returns the
 * symbol's default for a null provider.
 */
using System.Collections.Generic;

namespace CT
{
	using BriveRex;

	public static class ExtendAccess
	{
		#region duplicated from Linq to avoid that dependency

		public static IEnumerable<CTDataProviderBase> Nuth()
		{
			yield break;
		}

		public static IEnumerable<CTDataProviderBase> Wun( CTDataProviderBase b)
		{
			yield return b;
		}

		public static IEnumerable<CTDataProviderBase> LastItem( this IEnumerable<CTDataProviderBase> b)
		{
			if ( b==null)
				return Nuth();
			
			IList<CTDataProviderBase> list = b as IList<CTDataProviderBase>;
			
			if ( list != null)
			{	int count = list.Count;
				
				if ( count<=0)
					return Nuth();
				
				return Wun( list[count-1]);
			}

			// hit tells an empty sequence from one ending in null; {x, null} yields Wun(null).
			bool hit = false;

			CTDataProviderBase last=null;

			foreach ( CTDataProviderBase cb in b)
			{	hit = true;
				last = cb;
			}

			if (!hit)
				return Nuth();

			return Wun( last);
		}

		#endregion

		public static Op GetOpValue( this CTDataProviderBase b,Handle cb, SymbolInfo fo)
		{ if (b==null)
				return fo.DfltDat;
				
			object o = b.GetStep( cb,fo);

			Op op = Resolver.ToOperand( o,fo.typeofcompare,b);
			
			// A null operand is returned unmarked.
			if (op!=null && cb!=null && cb.Indeterminate)
				op.indeterminate=true;

			return op;
		}
	}
}
