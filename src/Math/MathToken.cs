/*
 * Defines token subclasses that carry extra data for parsed constructs, each constructor handing a
 * fixed kind code to the base Token. A SwitchToken keeps its branches in cases, and each case (a
 * StrCaseToken) keeps its body tokens in whentrue. IfThenElseToken always starts with a TrueToken
 * at index 0, and a second entry, read as an ElseToken, is optional.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography;


namespace Math
{
	public class StrCaseToken:Token {
		public List<Token> whentrue = new List<Token>();
		public Token emptycasenext = null;

		public StrCaseToken(Token n):base(n,119) {
		}

		public StrCaseToken(Token n,int newtype):base(n,newtype) {
		}

		/// <summary>
		/// True when the last body token's next, or emptycasenext if the body is null or empty, is
		/// the same token as this case's next; two nulls also compare equal.
		/// </summary>
		public bool Lastcase {
			get {
				if(whentrue!=null && whentrue.Count>0) return whentrue[whentrue.Count-1].next == next;
				else return emptycasenext == next;
			}
		}
	}

	public class TrueToken:StrCaseToken {
		public TrueToken(Token n):base(n,132)
		{
		}
	}

	public class ElseToken:StrCaseToken {

		public ElseToken(Token n):base(n,120)
		{
		}
	}


	public class NumConstToken:Token {
		public decimal constvalue = 0;
		public NumConstToken(Token n,decimal m):base(n,124)
		{
			constvalue = m;
		}
	}


	public class StrConstToken:Token {
		public StrConstToken(Token n,string s):base(n,125)
		{
			val = s;
		}

		public StrConstToken(string s)
		{
			kind = 125;
			val = s;
			col = 1;
			line = 1;
			pos = 0;
		}
	}

	public class RunScriptToken:Token {
		public RunScriptToken()
		{
			kind = 134;
			col = 1;
			line = 1;
			pos = 0;
		}
	}

	public class NumCaseToken:StrCaseToken {
		public decimal casevalue = 0;
		public NumCaseToken(Token n):base(n,122)
		{
		}
	}



	public class SwitchToken:Token {
		public List<Token> cases = new List<Token>();

		public SwitchToken(Token n,int newtype):base(n,newtype) 
		{
		}
	}


	public class IfThenElseToken:SwitchToken {
		public IfThenElseToken(Token n):base(n,123) 
		{
			// Seeding index 0 here is what lets T read cases[0] without a count check.
			cases.Add(new TrueToken(n));
		}

		public List<Token> T {
			get { return (cases[0] as TrueToken).whentrue; }
		}
		public List<Token> F {
			// Returns null until a second case has been added; that entry must be an ElseToken.
			get { if(cases.Count < 2) return null; else return (cases[1] as ElseToken).whentrue; }
		}
	}

	public class FilterToken:Token {
		public string symbol = null;
		public bool ignorecase = false;
		public FilterToken(Token n):base(n,129) 
		{
		}
	}

	public class SortToken:Token {
		public bool descending = false;
		public SortToken(Token n):base(n,130) 
		{
		}
	}


	public class LoadVarToken:Token {
		public bool back = false;
		public bool usestag = false;
		public string statistic = null;
		public LoadVarToken(Token n):base(n,131) 
		{
		}
	}

}
