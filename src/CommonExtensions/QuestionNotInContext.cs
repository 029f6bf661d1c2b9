/*
 * Reports a symbol asked for in an object of the wrong transaction type.
 */
using System;
using CT;

namespace CommonExtensions
{
	public class QuestionNotInContext : Exception
	{
		public ISymbol sym;
		public ITran tran;
		public string ObjectLabel;
		public QuestionNotInContext(ISymbol i, ITran otype, string olabel)
		{
			sym = i;
			tran = otype;
			ObjectLabel = olabel;
		}
		public override string Message
		{
			get
			{
				// Builds "Symbol <extension><identifier> not in object of type
				// <identifier>.<extension>(<label>)".
				return "Symbol " + sym.Extension + sym.Identifier + " not in object of type " + tran.Identifier + "."
							   + tran.Extension + "(" + ObjectLabel + ")";
			}
		}
	}
}
