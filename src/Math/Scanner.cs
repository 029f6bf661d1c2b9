using System;
using System.IO;
using System.Text;

namespace Math {
	/// <summary>
	/// Splits formula text into words, quoted strings, [question] references and (list) forms.
	/// Words end at white space or where a string, reference or list form begins.
	/// </summary>
	public class Scanner {
		public const int eof = 0;
		public const int word = 1;
		public const int str = 2;
		public const int bracket = 3;	// val is the text between [ and ]
		public const int paren = 4;	// val is the text between ( and )
		public const int bad = 5;		// an unterminated string, reference or list form

		string text;
		int at = 0;
		int line = 1;
		int col = 1;

		public Scanner(Stream s) {
			using (var r = new StreamReader(s, Encoding.ASCII)) text = r.ReadToEnd();
		}

		void Advance() {
			if (text[at] == '\n') { line++; col = 1; }
			else col++;
			at++;
		}

		public Token Scan() {
			while (at < text.Length && char.IsWhiteSpace(text[at])) Advance();
			var t = new Token { pos = at, line = line, col = col, kind = eof };
			if (at >= text.Length) return t;
			char c = text[at];
			if (c == '\'' || c == '"') {
				// a doubled quote stands for one quote inside the string
				var sb = new StringBuilder();
				Advance();
				t.kind = bad;
				while (at < text.Length) {
					if (text[at] == c) {
						Advance();
						if (at < text.Length && text[at] == c) { sb.Append(c); Advance(); continue; }
						t.kind = str;
						break;
					}
					sb.Append(text[at]);
					Advance();
				}
				t.val = sb.ToString();
				return t;
			}
			if (c == '[' || c == '(') {
				char close = c == '[' ? ']' : ')';
				int end = text.IndexOf(close, at);
				if (end < 0) end = text.Length;
				t.kind = end < text.Length ? (c == '[' ? bracket : paren) : bad;
				t.val = text.Substring(at + 1, System.Math.Max(0, end - at - 1));
				while (at < text.Length && at <= end) Advance();
				return t;
			}
			int start = at;
			while (at < text.Length && !char.IsWhiteSpace(text[at]) && "[(\"'".IndexOf(text[at]) < 0) Advance();
			t.kind = word;
			t.val = text.Substring(start, at - start);
			return t;
		}
	}
}
