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
		public const int lastop = 133;		// return      return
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
		public const int pipetoken = 38;		// (project)
		public const int coeftoken = 73;		// Root CT100
		public const int datepath = 128;		// ()          empty list
		public const int enumpath = 82;		// (this)
		public const int userpath = 83;		// (user)
		public const int regpath = 85;		// (root)
		public const int valuepath = 84;		// (event)
		public const int envreg = 71;			// #12         environment value
		public const int nameop = 75;			// s0..sZ      store register
		public const int knowconst = 74;		// l0..lZ      recall register
		public const int compareops = 88;		// < <= > >= = !=
		public const int compzeroops = 89;	// =0 <0 <=0 >0 >=0
		// instructions with their own opcode
		public const int sliceop = 35;		// pop
		public const int deleteop = 17;		// +months
		public const int insertop = 18;		// +seconds
		public const int minusop = 51;		// div
		public const int parenleftop = 69;	// exclude
		public const int parenrightop = 15;	// .date
		public const int plusop = 29;			// log
		public const int replaceop = 30;		// len
		public const int scriptop = 31;		// last
		public const int splitop = 36;		// permute
		public const int enumname = 68;		// enumerate
		public const int timeop = 66;			// elements
		public const int thisop = 70;			// events
		public const int rescanop = 37;		// payment
		public const int inbetweenop = 92;	// DFormat
		public const int lengthop = 97;		// DDay
		public const int dayup = 101;			// DHour
		public const int metaenv = 103;		// DMinute
		public const int itemop = 95;			// DMonth
		public const int orop = 105;			// DSeconds
		public const int numconvert = 94;		// DWeek
		public const int andop = 99;			// DYear
		public const int listpick = 54;		// diffdays
		public const int catop = 53;			// diffmonths
		public const int commaop = 52;		// diffseconds
		public const int starterstar = 57;	// depsoff
		public const int varpositional = 58;	// depson
		public const int foreachop = 55;		// debug
		public const int litercom = 126;		// MethodCOM
		public const int literstrarray = 127;	// MethodStr
		// instructions emitted as val[0]
		public const int sumop = 16;			// +
		public const int negop = 13;			// -
		public const int multop = 19;			// *
		public const int divop = 7;			// /
		public const int powop = 28;			// ^
		public const int modop = 14;			// .           string to number
		public const int absop = 40;			// |           or
		public const int countop = 41;		// &           and
		public const int notop = 72;			// !
		public const int truncop = 33;		// negative    (<0)
		public const int floorop = 39;		// positive    (>0)
		public const int maxop = 44;			// Max
		public const int minop = 42;			// min
		public const int avgop = 80;			// intersect
		public const int ceilop = 79;			// union
		public const int upperop = 62;		// Uppercase
		public const int lowerop = 63;		// XmlEscape
		public const int findop = 46;			// function
		public const int todayop = 45;		// bound
		public const int leftop = 47;			// Left
		public const int midop = 48;			// Index
		public const int rightop = 49;		// Right
		public const int lastitemop = 56;		// drop
		public const int yearop = 59;			// Precision
		public const int monthop = 60;		// English
		public const int dateop = 61;			// Format
		public const int trimop = 64;			// quote
		public const int dayop = 65;			// hash
		public const int firstop = 67;		// element
		public const int weekop = 81;			// kill
		public const int roundop = 26;		// round
		public const int nowop = 77;			// Objects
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
		public const int lenis = tokentype.trueswitch;
	}
}
