using System;
using System.IO;

// The support classes the Coco/R-style Scanner reads through: tokens, the byte buffer (with a
// UTF-8 decoding variant that the scanner switches to after a byte order mark) and the error
// thrown when the input cannot be read at all.
namespace DoScript {

	public class Token {
		public int kind;    // token kind
		public int pos;     // token position in bytes in the source text (starting at 0)
		public int col;     // token column (starting at 1)
		public int line;    // token line (starting at 1)
		public string val;  // token value
		public Token next;  // the next token, once it has been peeked
	}

	public class FatalError : Exception {
		public FatalError(string m) : base(m) {}
	}

	/// <summary>
	/// The whole stream is read into memory at once, so Pos can be set back anywhere (the scanner
	/// does that when a '/' turns out not to open a comment). Each byte reads as one character.
	/// </summary>
	public class Buffer {
		public const int EOF = char.MaxValue + 1;

		byte[] buf;
		int bufPos;

		public Buffer (Stream s, bool isUserStream) {
			var ms = new MemoryStream();
			s.CopyTo(ms);
			buf = ms.ToArray();
			if (!isUserStream) s.Close();
		}

		protected Buffer(Buffer b) {
			buf = b.buf;
			bufPos = b.bufPos;
		}

		public virtual int Read () {
			if (bufPos < buf.Length) return buf[bufPos++];
			bufPos = buf.Length;
			return EOF;
		}

		public int Peek () {
			int curPos = Pos;
			int ch = Read();
			Pos = curPos;
			return ch;
		}

		public int Pos {
			get { return bufPos; }
			set {
				if (value < 0 || value > buf.Length) throw new FatalError("buffer out of bounds access, position: " + value);
				bufPos = value;
			}
		}
	}

	/// <summary>
	/// Reads UTF-8: each call gives one decoded character (stray continuation bytes are skipped).
	/// </summary>
	public class UTF8Buffer : Buffer {
		public UTF8Buffer(Buffer b) : base(b) {}

		public override int Read() {
			int ch;
			do {
				ch = base.Read();
			} while ((ch >= 0x80) && ((ch & 0xC0) != 0xC0) && (ch != EOF));
			if (ch < 0x80 || ch == EOF) return ch;
			int more = (ch & 0xF0) == 0xF0 ? 3 : (ch & 0xE0) == 0xE0 ? 2 : 1;
			ch &= more == 3 ? 0x07 : more == 2 ? 0x0F : 0x1F;
			for (int i = 0; i < more; i++) {
				int c = base.Read();
				if (c == EOF) return EOF;
				ch = (ch << 6) | (c & 0x3F);
			}
			return ch;
		}
	}
}
