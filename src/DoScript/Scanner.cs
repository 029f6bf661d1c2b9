/*
 * Turns a character stream into tokens for the parser. The start table maps the first character of
 * a token to a state, and NextToken moves between states with goto until a token kind is fixed.
 * NextCh reads characters from Buffer, tracks position, line and column, and turns a lone carriage
 * return into a newline. Comments are skipped before each token, and each one is replaced by as
 * many newlines as it spanned through oldEols. Setting sgmlmode makes the next token raw text up
 * to a closing tag. Scan consumes tokens while Peek reads ahead through a linked list that Scan
 * later drains.
 */
using System;
using System.IO;
using System.Collections.Generic;

//-----------------------------------------------------------------------------------
// Scanner
//-----------------------------------------------------------------------------------
namespace DoScript {

	public class Scanner {
		/// <summary>
		/// maxT is the highest regular token kind, and Peek skips any kind above it; noSym is the
		/// same value and marks an unrecognised token.
		/// </summary>
		const char EOL = '\n';
		const int eofSym = 0; /* pdt */
		const int maxT = 30;
		const int noSym = 30;

		public Buffer buffer; // scanner buffer
		/// <summary>
		/// While non-null this holds the closing tag text that NextToken searches for; it is
		/// cleared after one sgml token has been produced.
		/// </summary>
		public string sgmlmode=null; // set this to trigger sgml mode
		/// <summary>
		/// Kind given to the token produced in sgml mode.
		/// </summary>
		public int sgmltoken=0; // set this to the valid sgml command once in sgml mode...
		
		Token t;          // current token
		int ch;           // current input character
		/// <summary>
		/// Buffer position captured before ch was read, which lets the comment scanners rewind to
		/// it.
		/// </summary>
		int pos;          // byte position of current character
		int col;          // column number of current character
		int line;         // line number of current character
		int oldEols;      // EOLs that appeared in a comment;
		Dictionary<int, int> start; // maps first token character to start state

		/// <summary>
		/// The last token returned by Scan; its next chain holds the tokens that Peek has already
		/// read ahead.
		/// </summary>
		Token tokens;     // list of tokens already peeked (first token is a dummy)
		Token pt;        // current peek token
		/// <summary>
		/// Grows by doubling in AddCh, so tokens longer than 128 characters are kept whole.
		/// </summary>
		char[] tval = new char[128]; // text of current token
		int tlen;         // length of current token

		/// <summary>
		/// Opens the file read-only while allowing other readers; an IOException is rethrown as
		/// FatalError naming the file.
		/// </summary>
		public Scanner (string fileName) {
			try {
				Stream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
				buffer = new Buffer(stream, false);
				Init();
			} catch (IOException) {
				throw new FatalError("Cannot open file " + fileName);
			}
		}
	
		public Scanner (Stream s) {
			buffer = new Buffer(s, true);
			Init();
		}

		void Init() {
			// pos starts at -1 and is set by the first NextCh call.
			pos = -1; line = 1; col = 0;
			oldEols = 0;
			NextCh();
			// A leading 0xEF must be followed by 0xBB 0xBF, the UTF-8 byte order mark, or a
			// FatalError is thrown; after the mark the buffer is wrapped to decode UTF-8 and col
			// is reset so the mark takes no column.
			if (ch == 0xEF) { // check optional byte order mark for UTF-8
				NextCh(); int ch1 = ch;
				NextCh(); int ch2 = ch;
				if (ch1 != 0xBB || ch2 != 0xBF) {
					throw new FatalError(String.Format("illegal byte order mark: EF {0,2:X} {1,2:X}", ch1, ch2));
				}
				buffer = new UTF8Buffer(buffer); col = 0;
				NextCh();
			}
			// Letters and '_' start names (state 1), digits start numbers (12), '-' starts signed
			// numbers (14) and '.' starts fractions (10). '"' and its listed code points open
			// state 4, and '\'' and its listed code points open state 16. ~ ^ ! & @ | each open a
			// self-delimited literal, ':' opens a label and '<' opens a tag. The remaining entries
			// are single-character tokens; any character absent from the table falls to state 0.
			start = new Dictionary<int, int>(128);
			for (int i = 65; i <= 90; ++i) start[i] = 1;
			for (int i = 95; i <= 95; ++i) start[i] = 1;
			for (int i = 97; i <= 122; ++i) start[i] = 1;
			for (int i = 34; i <= 34; ++i) start[i] = 4;
			for (int i = 147; i <= 148; ++i) start[i] = 4;
			for (int i = 8220; i <= 8221; ++i) start[i] = 4;
			for (int i = 8223; i <= 8223; ++i) start[i] = 4;
			for (int i = 48; i <= 57; ++i) start[i] = 12;
			for (int i = 39; i <= 39; ++i) start[i] = 16;
			for (int i = 145; i <= 146; ++i) start[i] = 16;
			for (int i = 8216; i <= 8217; ++i) start[i] = 16;
			for (int i = 8219; i <= 8219; ++i) start[i] = 16;
			for (int i = 126; i <= 126; ++i) start[i] = 19;
			for (int i = 94; i <= 94; ++i) start[i] = 22;
			for (int i = 33; i <= 33; ++i) start[i] = 25;
			for (int i = 38; i <= 38; ++i) start[i] = 28;
			for (int i = 64; i <= 64; ++i) start[i] = 31;
			for (int i = 124; i <= 124; ++i) start[i] = 34;
			start[58] = 7; 
			start[46] = 10; 
			start[45] = 14; 
			start[60] = 41; 
			start[123] = 42; 
			start[125] = 43; 
			start[43] = 44; 
			start[61] = 45; 
			start[40] = 46; 
			start[41] = 47; 
			start[62] = 48; 
			// End of input maps to state -1, which yields eofSym.
			start[Buffer.EOF] = -1;
			// The dummy head lets Scan and Peek treat the lookahead chain uniformly from the
			// start.
			pt = tokens = new Token();  // first token is a dummy
		}
		
		void NextCh() {
			// While replaying the newlines of a skipped comment, returns EOL without reading the
			// buffer or changing line.
			if (oldEols > 0) { ch = EOL; oldEols--; } 
			else {
				pos = buffer.Pos;
				// buffer reads unicode chars, if UTF8 has been detected
				ch = buffer.Read(); col++;
				// replace isolated '\r' by '\n' in order to make
				// eol handling uniform across Windows, Unix and Mac
				if (ch == '\r' && buffer.Peek() != '\n') ch = EOL;
				// col is reset to 0 so that the first character of the next line becomes column 1
				// after the increment.
				if (ch == EOL) { line++; col = 0; }
			}
		}

		void AddCh() {
			// Doubles the buffer when it is full, for example from 128 to 256 when the 129th
			// character arrives.
			if (tlen >= tval.Length) {
				char[] newBuf = new char[2 * tval.Length];
				Array.Copy(tval, 0, newBuf, 0, tval.Length);
				tval = newBuf;
			}
			tval[tlen++] = (char)ch;
			NextCh();
		}



		bool Comment0() {
			int level = 1, pos0 = pos, line0 = line, col0 = col;
			NextCh();
			if (ch == '*') {
				NextCh();
				for(;;) {
					if (ch == '*') {
						NextCh();
						if (ch == '/') {
							level--;
							if (level == 0) { oldEols = line - line0; NextCh(); return true; }
							NextCh();
						}
					} else if (ch == Buffer.EOF) return false;
					else NextCh();
				}
			} else {
				// NextCh rereads the '/' at pos0, and line and col are restored afterwards because
				// that read changed col.
				buffer.Pos = pos0; NextCh(); line = line0; col = col0;
			}
			return false;
		}

		/// <summary>
		/// Skips a // comment up to and including the newline; that newline is replayed as one EOL
		/// through oldEols.
		/// </summary>
		bool Comment1() {
			int level = 1, pos0 = pos, line0 = line, col0 = col;
			NextCh();
			if (ch == '/') {
				NextCh();
				for(;;) {
					if (ch == 10) {
						level--;
						if (level == 0) { oldEols = line - line0; NextCh(); return true; }
						NextCh();
					} else if (ch == Buffer.EOF) return false;
					else NextCh();
				}
			} else {
				buffer.Pos = pos0; NextCh(); line = line0; col = col0;
			}
			return false;
		}

		/// <summary>
		/// ';' alone starts a comment that runs to the end of the line; there is no backtracking
		/// because no second character is checked.
		/// </summary>
		bool Comment2() {
			int level = 1, pos0 = pos, line0 = line, col0 = col;
			NextCh();
			for(;;) {
				if (ch == 10) {
					level--;
					if (level == 0) { oldEols = line - line0; NextCh(); return true; }
					NextCh();
				} else if (ch == Buffer.EOF) return false;
				else NextCh();
			}
		}

		/// <summary>
		/// Changes a name token whose text is a keyword to that keyword's kind, for example "while"
		/// to 20; any other name stays kind 1.
		/// </summary>
		void CheckLiteral() {
			switch (t.val) {
				case "else": t.kind = 14; break;
				case "break": t.kind = 17; break;
				case "jump": t.kind = 18; break;
				case "if": t.kind = 19; break;
				case "while": t.kind = 20; break;
				case "foreach": t.kind = 23; break;
				case "in": t.kind = 24; break;
				default: break;
			}
		}

		Token NextToken() {
  // In sgml mode raw characters are collected without skipping whitespace until the text in
  // sgmlmode appears, followed by optional whitespace and '>'. end marks where the candidate
  // closing tag began, so with sgmlmode "</p" the input hi</p > gives the value "hi". A '<' after
  // a full match restarts the match, and end of input first gives kind 30.
  if (sgmlmode!=null) // if in SGML mode
  {
   t=new Token();
			t.pos = pos;  t.col = col;  t.line = line; 
   t.kind=sgmltoken;
   tlen=0;
   int sgmlpart=0; // part of the token in valid sgml start tag ( when 0 it means not in tag but scanning for one )
			int sgmltaglen=sgmlmode.Length;
   int end=0;
			for(;;) {
    if (sgmlpart==0) // not in token - looking for it
	   {
    if (ch==sgmlmode[0])
    {
     end=tlen;
     sgmlpart++;
    }
	   }
	   else
    if (sgmlpart<sgmltaglen)
	   {
     if (ch==sgmlmode[sgmlpart])
     {
      sgmlpart++;
     }
     else
    if (ch==sgmlmode[0])
     {
      sgmlpart=1;
      end=tlen;
     }
     else
      sgmlpart=0;
	   }
    else
	   {
    if (ch=='>')
    {
     AddCh();
     break;
    }
    else
    if (ch=='<')
    {
     sgmlpart=1;
     end=tlen;
    }
    else
    if (!(ch==' ' || ch=='\t' || ch=='\r' || ch=='\n'))
    {
     sgmlpart=0;
    }
	   }
	   AddCh();
    if (ch == Buffer.EOF) { t.kind = 30; break; }
   }
   t.val=new string(tval, 0, end);
   sgmlmode=null;
   return t;
  }

  // Spaces, tabs, line feeds, carriage returns and commas (44) are all skipped, so commas act only
  // as separators.
  while (ch == ' ' ||
         ch >= 9 && ch <= 10 || ch == 13 ||
			   ch == 32 || ch == 44
         ) NextCh();
  // Comment0 runs first; if it backtracks, ch is '/' again and Comment1 can try. The recursive
  // call skips any whitespace or comments that follow.
  if (ch == '/' && Comment0() ||ch == '/' && Comment1() ||ch == ';' && Comment2()) return NextToken();
			t = new Token();
			t.pos = pos; t.col = col; t.line = line;
			int state;
			if (!start.TryGetValue(ch, out state)) state = 0;
			// The first character is always consumed before the switch, so states -1 and 0 need no
			// further read.
			tlen = 0; AddCh();
			switch (state) {
				case -1: { t.kind = eofSym; break; } // NextCh already done
				case 0: { t.kind = noSym; break; }   // NextCh already done
				// A name may contain dots, but each dot must be followed by a letter or '_' (state
				// 2); "a.1" gives an unrecognised token with the text "a.".
				case 1:
					for(;;) {
						if (ch >= '0' && ch <= '9' || ch >= 'A' && ch <= 'Z' || ch == '_' || ch >= 'a' && ch <= 'z') {AddCh(); goto case 1;}
						else if (ch == '.') {AddCh(); goto case 2;}
						else {
							t.kind = 1; t.val = new String(tval, 0, tlen); 
							CheckLiteral(); return t;}
					}
				case 2:
					if (ch >= 'A' && ch <= 'Z' || ch == '_' || ch >= 'a' && ch <= 'z') {AddCh(); goto case 3;}
					else {goto case 0;}
				case 3:
					for(;;) {
						if (ch >= '0' && ch <= '9' || ch >= 'A' && ch <= 'Z' || ch == '_' || ch >= 'a' && ch <= 'z') {AddCh(); goto case 3;}
						else if (ch == '.') {AddCh(); goto case 2;}
						else {
							t.kind = 1; t.val = new String(tval, 0, tlen); 
							CheckLiteral(); return t;}
					}
				// Double-quoted string of kind 2; a backslash takes the next character literally
				// (state 5), and the value keeps the quotes and the backslashes.
				case 4:
					for(;;) {
						if (ch == '"' || ch >= 147 && ch <= 148 || ch >= 8220 && ch <= 8221 || ch == 8223 ) { AddCh(); goto case 6;}
						else if (ch <= '!' || ch >= '#' && ch <= '[' || ch >= ']' && ch <= 146 || ch >= 149 && ch <= 8219 || ch == 8222 || ch >= 8224 && ch <= 65535) { AddCh(); goto case 4;}
						else if (ch == '\\') {AddCh(); goto case 5;}
						else {goto case 0;}
					}
				case 5:
					if (ch <= 65535) { AddCh(); goto case 4; }
					else {goto case 0;}
				case 6:
					{t.kind = 2; break;}
				// Colon-delimited label of kind 3 with backslash escapes, the same form that
				// LabelStatement.DoLingo writes.
				case 7:
					for(;;) {
						if (ch <= '9' || ch >= ';' && ch <= '[' || ch >= ']' && ch <= 65535) {AddCh(); goto case 7;}
						else if (ch == ':') {AddCh(); goto case 9;}
						else if (ch == '\\') {AddCh(); goto case 8;}
						else {goto case 0;}
					}
				case 8:
					if (ch <= 65535) { AddCh(); goto case 7; }
					else {goto case 0;}
				case 9:
					{t.kind = 3; break;}
				// A '.' must be followed by a digit, so ".5" gives kind 4 and a lone '.' is
				// unrecognised.
				case 10:
					if (ch >= '0' && ch <= '9') {AddCh(); goto case 11;}
					else {goto case 0;}
				case 11:
					for(;;) {
						if (ch >= '0' && ch <= '9') {AddCh(); goto case 11;}
						else {t.kind = 4; break;}
					}
					break;
				// Unsigned number of kind 5 with an optional fraction; "12." is also accepted,
				// because state 13 allows zero digits.
				case 12:
					for(;;) {
						if (ch >= '0' && ch <= '9') {AddCh(); goto case 12;}
						else if (ch == '.') {AddCh(); goto case 13;}
						else {t.kind = 5; break;}
					}
					break;
				case 13:
					for(;;) {
						if (ch >= '0' && ch <= '9') {AddCh(); goto case 13;}
						else {t.kind = 5; break;}
					}
					break;
				// Kind 6 covers '-' followed by an optional number, such as "-3.2"; a lone "-" is
				// also kind 6.
				case 14:
					for(;;) {
						if (ch >= '0' && ch <= '9') {AddCh(); goto case 14;}
						else if (ch == '.') {AddCh(); goto case 15;}
						else {t.kind = 6; break;}
					}
					break;
				case 15:
					for(;;) {
						if (ch >= '0' && ch <= '9') {AddCh(); goto case 15;}
						else {t.kind = 6; break;}
					}
					break;
				// Single-quoted string of kind 7, scanned the same way as the double-quoted form.
				case 16:
					for(;;) {
						if (ch == '\'' || ch >= 145 && ch <= 146 || ch >= 8216 && ch <= 8217 || ch == 8219 ) { AddCh(); goto case 18;}
						else if (ch <= '&' || ch >= '(' && ch <= '[' || ch >= ']' && ch <= 144 || ch >= 147 && ch <= 8215 || ch == 8218 || ch >= 8220 && ch <= 65535) { AddCh(); goto case 16;}
						else if (ch == '\\') {AddCh(); goto case 17;}
						else {goto case 0;}
					}
				case 17:
					if (ch <= 65535) { AddCh(); goto case 16; }
					else {goto case 0;}
				case 18:
					{t.kind = 7; break;}
				// States 19 to 36 read literals that open and close with the same character and
				// use backslash escapes: ~ kind 8, ^ 9, ! 10, & 11, @ 12 and | 13, the last being
				// the form Constant.DoLingo writes when both quote kinds occur.
				case 19:
					for(;;) {
						if (ch == '~') { AddCh(); goto case 21;}
						else if (ch >= 0 && ch <= '[' || ch >= ']' && ch <= '}' || ch >= 127 && ch <= 65535) { AddCh(); goto case 19;}
						else if (ch == '\\') {AddCh(); goto case 20;}
						else {goto case 0;}
					}
				case 20:
					if (ch <= 65535) { AddCh(); goto case 19; }
					else {goto case 0;}
				case 21:
					{t.kind = 8; break;}
				case 22:
					for(;;) {
						if (ch == '^') { AddCh(); goto case 24;}
						else if (ch >= 0 && ch <= '[' || ch >= ']' && ch <= 65535) { AddCh(); goto case 22;}
						else if (ch == '\\') {AddCh(); goto case 23;}
						else {goto case 0;}
					}
				case 23:
					if (ch <= 65535) { AddCh(); goto case 22; }
					else {goto case 0;}
				case 24:
					{t.kind = 9; break;}
				case 25:
					for(;;) {
						if (ch == '!') { AddCh(); goto case 27;}
						else if (ch >= 0 && ch <= ' ' || ch >= '"' && ch <= '[' || ch >= ']' && ch <= 65535) { AddCh(); goto case 25;}
						else if (ch == '\\') {AddCh(); goto case 26;}
						else {goto case 0;}
					}
				case 26:
					if (ch <= 65535) { AddCh(); goto case 25; }
					else {goto case 0;}
				case 27:
					{t.kind = 10; break;}
				case 28:
					for(;;) {
						if (ch == '&') { AddCh(); goto case 30;}
						else if (ch >= 0 && ch <= '%' || ch >= '\'' && ch <= '[' || ch >= ']' && ch <= 65535) { AddCh(); goto case 28;}
						else if (ch == '\\') {AddCh(); goto case 29;}
						else {goto case 0;}
					}
				case 29:
					if (ch <= 65535) { AddCh(); goto case 28; }
					else {goto case 0;}
				case 30:
					{t.kind = 11; break;}
				case 31:
					for(;;) {
						if (ch == '@') { AddCh(); goto case 33;}
						else if (ch >= 0 && ch <= '?' || ch >= 'A' && ch <= '[' || ch >= ']' && ch <= 65535) { AddCh(); goto case 31;}
						else if (ch == '\\') {AddCh(); goto case 32;}
						else {goto case 0;}
					}
				case 32:
					if (ch <= 65535) { AddCh(); goto case 31; }
					else {goto case 0;}
				case 33:
					{t.kind = 12; break;}
				case 34:
					for(;;) {
						if (ch == '|') { AddCh(); goto case 36;}
						else if (ch >= 0 && ch <= '[' || ch >= ']' && ch <= '{' || ch >= '}' && ch <= 65535) { AddCh(); goto case 34;}
						else if (ch == '\\') {AddCh(); goto case 35;}
						else {goto case 0;}
					}
				case 35:
					if (ch <= 65535) { AddCh(); goto case 34; }
					else {goto case 0;}
				case 36:
					{t.kind = 13; break;}
				// '<' followed by a name gives kind 15, the start of an opening tag without its
				// '>'.
				case 37:
					for(;;) {
						if (ch >= '0' && ch <= '9' || ch >= 'A' && ch <= 'Z' || ch == '_' || ch >= 'a' && ch <= 'z') {AddCh(); goto case 37;}
						else {t.kind = 15; break;}
					}
					break;
				// After "</" a name may contain whitespace before '>', giving kind 16; for example
				// "</b >".
				case 38:
					if (ch >= 'A' && ch <= 'Z' || ch == '_' || ch >= 'a' && ch <= 'z') {AddCh(); goto case 39;}
					else {goto case 0;}
				case 39:
					for(;;) {
						if (ch >= 9 && ch <= 10 || ch == 13 || ch == ' ' || ch >= '0' && ch <= '9' || ch >= 'A' && ch <= 'Z' || ch == '_' || ch >= 'a' && ch <= 'z') {AddCh(); goto case 39;}
						else if (ch == '>') {AddCh(); goto case 40;}
						else {goto case 0;}
					}
				case 40:
					{t.kind = 16; break;}
				// A '<' followed by anything other than a letter, '_' or '/' is unrecognised.
				case 41:
					if (ch >= 'A' && ch <= 'Z' || ch == '_' || ch >= 'a' && ch <= 'z') {AddCh(); goto case 37;}
					else if (ch == '/') {AddCh(); goto case 38;}
					else {goto case 0;}
				// Single characters: '{' 21, '}' 22, '+' 25, '=' 26, '(' 27, ')' 28, '>' 29.
				case 42:
					{t.kind = 21; break;}
				case 43:
					{t.kind = 22; break;}
				case 44:
					{t.kind = 25; break;}
				case 45:
					{t.kind = 26; break;}
				case 46:
					{t.kind = 27; break;}
				case 47:
					{t.kind = 28; break;}
				case 48:
					{t.kind = 29; break;}

			}
			// The value is all of the consumed text, delimiters included.
			t.val = new String(tval, 0, tlen);
			return t;
		}
		
		// get the next token (possibly a token already seen during peeking)
		public Token Scan () {
			// With no peeked tokens a fresh token is read; otherwise the head of the lookahead
			// chain is taken, and pt moves with it so later peeking starts from here.
			if (tokens.next == null) {
				return NextToken();
			} else {
				pt = tokens = tokens.next;
				return tokens;
			}
		}

		// get the next token, ignore pragmas
		public Token Peek () {
			// New tokens are appended to the lookahead chain, which Scan later consumes in order;
			// tokens already peeked are reused by walking the chain, skipping any kind above maxT.
			if (pt.next == null) {
				do {
					pt = pt.next = NextToken();
				} while (pt.kind > maxT); // skip pragmas
			} else {
				do {
					pt = pt.next;
				} while (pt.kind > maxT);
			}
			return pt;
		}

		// make sure that peeking starts at the current scan position
		public void ResetPeek () { pt = tokens; }

	} // end Scanner
}
