using System;

namespace Math {
	/// <summary>
	/// One token of a formula: the scanner makes them from the text, the parser turns them into the
	/// tree the compiler checks and emits. kind is a tokentype value (RENLEZA.Evaluator.tokbehaviors
	/// simulates by it); pos is the source offset until the compiler reuses it for the byte offset.
	/// </summary>
	public class Token {
		public int kind;
		public int pos;
		public int col;
		public int line;
		public string val;
		public Token next;

		public Token() {
		}

		/// <summary>
		/// Takes the place and text of n (when given) under a new kind.
		/// </summary>
		public Token(Token n, int newkind) {
			if (n != null) {
				pos = n.pos;
				col = n.col;
				line = n.line;
				val = n.val;
			}
			kind = newkind;
		}
	}

	/// <summary>
	/// Token kinds. Each value is the kind RENLEZA.Evaluator.tokbehaviors simulates, and the comment
	/// gives the formula word and the instruction Compiler.EmitStart writes for it (for the group
	/// emitted from val[0], the parser sets val to that opcode character).
	/// </summary>
	public static class tokentype {
		// values and structure
		public const int literint = 124;		// 12.5        ' decimal
		public const int literstr = 125;		// 'text'      ' string
		public const int endmarker = 27;		// (end)       return (final)
		public const int returnop = 133;		// return      return
		public const int condswitch = 118;	// switch with string cases
		public const int casenum = 121;		// switch with numeric cases
		public const int ifswitch = 123;		// if
		public const int casestr = 119;		// case 'x'
		public const int casenumint = 122;	// case 12
		public const int caseelse = 120;		// else
		public const int trueswitch = 132;	// the true branch of if
		public const int scriptpipe = 134;	// "@..." formula: run the script
		// data access
		public const int loadtoken = 131;		// [CT100]  [*CT100+]  [CT100s] ...
		public const int filter = 129;		// (=CT100)  (<CT100^)
		public const int sortpath = 130;		// (Sort CT100)  (Sort CT100-)
		public const int ctranlink = 2;		// (312.CT)    filter list by type
		public const int linkref = 3;			// (b312.CT)   load objects of type
		public const int appprofile = 87;		// (id CT)     id of the context
		public const int projecttoken = 38;		// (project)
		public const int coeftoken = 73;		// Root CT100
		public const int emptylist = 128;		// ()          empty list
		public const int thispath = 82;		// (this)
		public const int userpath = 83;		// (user)
		public const int rootpath = 85;		// (root)
		public const int eventpath = 84;		// (event)
		public const int envreg = 71;			// #12         environment value
		public const int storereg = 75;			// s0..sZ      store register
		public const int recallreg = 74;		// l0..lZ      recall register
		public const int compareops = 88;		// < <= > >= = !=
		public const int compzeroops = 89;	// =0 <0 <=0 >0 >=0
		// instructions with their own opcode
		public const int popop = 35;		// pop
		public const int plusmonthsop = 17;		// +months
		public const int plussecondsop = 18;		// +seconds
		public const int intdivop = 51;		// div
		public const int excludeop = 69;	// exclude
		public const int convertdateop = 15;	// .date
		public const int logop = 29;			// log
		public const int lenop = 30;		// len
		public const int lastop = 31;		// last
		public const int permuteop = 36;		// permute
		public const int enumname = 68;		// enumerate
		public const int elementsop = 66;			// elements
		public const int eventsop = 70;			// events
		public const int paymentop = 37;		// payment
		public const int dformatop = 92;	// DFormat
		public const int ddayop = 97;		// DDay
		public const int dhourop = 101;			// DHour
		public const int dminuteop = 103;		// DMinute
		public const int dmonthop = 95;			// DMonth
		public const int dsecondsop = 105;			// DSeconds
		public const int dweekop = 94;		// DWeek
		public const int dyearop = 99;			// DYear
		public const int diffdaysop = 54;		// diffdays
		public const int diffmonthsop = 53;			// diffmonths
		public const int diffsecondsop = 52;		// diffseconds
		public const int depsoffop = 57;	// depsoff
		public const int depsonop = 58;	// depson
		public const int debugop = 55;		// debug
		public const int methodcomop = 126;		// MethodCOM
		public const int methodstrop = 127;	// MethodStr
		// instructions emitted as val[0]
		public const int sumop = 16;			// +
		public const int negop = 13;			// -
		public const int multop = 19;			// *
		public const int divop = 7;			// /
		public const int powop = 28;			// ^
		public const int tonumberop = 14;			// .           string to number
		public const int orop = 40;			// |           or
		public const int andop = 41;		// &           and
		public const int notop = 72;			// !
		public const int negativeop = 33;		// negative    (<0)
		public const int positiveop = 39;		// positive    (>0)
		public const int maxop = 44;			// Max
		public const int minop = 42;			// min
		public const int intersectop = 80;			// intersect
		public const int unionop = 79;			// union
		public const int upperop = 62;		// Uppercase
		public const int xmlescapeop = 63;		// XmlEscape
		public const int functionop = 46;			// function
		public const int boundop = 45;		// bound
		public const int leftop = 47;			// Left
		public const int indexop = 48;			// Index
		public const int rightop = 49;		// Right
		public const int dropop = 56;		// drop
		public const int precisionop = 59;			// Precision
		public const int englishop = 60;		// English
		public const int formatop = 61;			// Format
		public const int quoteop = 64;			// quote
		public const int hashop = 65;			// hash
		public const int elementop = 67;		// element
		public const int killop = 81;			// kill
		public const int roundop = 26;		// round
		public const int objectsop = 77;			// Objects
	}

	/// <summary>
	/// The switch kinds whose cases, and the case kinds whose bodies, TokenVisitor descends into.
	/// </summary>
	public static class Tokens {
		public const int iftrue = tokentype.ifswitch;
		public const int valcase = tokentype.casenum;
		public const int strcase = tokentype.condswitch;
		public const int elsecase = tokentype.caseelse;
		public const int strcmp = tokentype.casestr;
		public const int valis = tokentype.casenumint;
		public const int truebranch = tokentype.trueswitch;
	}
}
