/*
 * Splits comma-separated text into records, reading one character at a time and yielding each
 * record lazily as a string array. The filename and stream overloads wrap a StreamReader and pass
 * it to the TextReader overload. That overload runs a state machine that fills a shared field
 * buffer and record list. A record is emitted at each unquoted newline, and once more at end of
 * input if anything is pending.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace Base {
	public static class CSVParser {
		enum State {
			ReadAny,
			ReadNonQuoted,
			ReadQuoted,
			ReadQuotedQuote,
			AfterCloseQuote,
			ReadEscaped
		}

		public static IEnumerable<string[]> Parse (string filename)
		{
			using (var sr = new StreamReader (filename))
				foreach (var b in Parse (sr))
					yield return b;
		}
		
		public static IEnumerable<string[]> Parse (Stream s)
		{
			using (var sr = new StreamReader (s))
				foreach (var b in Parse (sr))
					yield return b;
		}

		public static IEnumerable<string[]> Parse (TextReader sr)
		{
			int currentData;
			var state = State.ReadAny;

			List<string> line = new List<string>();
			StringBuilder currentField = new StringBuilder();
			int lineNum = 1, charNum = 1;

			while ((currentData = sr.Read()) >= 0) {
				// A CR is dropped only when an LF follows and the parser is outside quoted or
				// escaped text, so CRLF ends a record just like LF while a quoted CRLF stays in
				// the field.
				if (currentData == '\r' && state != State.ReadQuoted && state != State.ReadEscaped && sr.Peek () == '\n')
					continue;
				if (currentData == '\n') {
					lineNum++;
					charNum = 1;
				} else {
					charNum++;
				}
					
				again:
				switch (state) {
				case State.ReadAny:
					switch (currentData) {
					// A comma with no pending text records an empty field, so a,,b gives "a", "",
					// "b".
					case ',': 
						line.Add("");
						break;
					case '"': 
						state = State.ReadQuoted;
						break;
					case '\\':
						state = State.ReadEscaped;
						break;
					case '\n': 
						line.Add (currentField.ToString ());
						currentField.Clear ();
						yield return line.ToArray ();
						line.Clear (); 
						break;
					default: 
						state = State.ReadNonQuoted;
						currentField.Append ((char)currentData);
						break;
					}
					break;
				case State.ReadEscaped:
					// A backslash makes the next comma part of the field; before any other
					// character the backslash itself is kept.
					if (currentData == ',') {
						state = State.ReadNonQuoted;
						currentField.Append ((char)currentData);
					} else {
						state = State.ReadNonQuoted;
						currentField.Append ('\\');
						currentField.Append ((char)currentData);
					}
					break;
				case State.ReadNonQuoted:
					switch (currentData) {
					case ',': 
						line.Add (currentField.ToString ());
						currentField.Clear ();
						state = State.ReadAny;
						break;
					case '\\':
						state = State.ReadEscaped;
						break;
					case '\n': 
						line.Add (currentField.ToString ());
						currentField.Clear ();
						yield return line.ToArray ();
						line.Clear (); 
						state = State.ReadAny;
						break;
					default: 
						currentField.Append ((char)currentData);
						break;
					}
					break;
				case State.ReadQuoted:
					if (currentData == '"') {
						state = State.ReadQuotedQuote;
					} else {
						currentField.Append ((char)currentData);
					}
					break;
				case State.ReadQuotedQuote:
					// A doubled quote inside quotes yields one quote; any other character closes
					// the quote and is handled again in AfterCloseQuote.
					if (currentData == '"') {
						currentField.Append ((char)currentData);
						state = State.ReadQuoted;
					} else {
						state = State.AfterCloseQuote;
						goto again;
					}
					break;
				case State.AfterCloseQuote:
					switch (currentData) {
					case '\n': 
						line.Add (currentField.ToString ());
						currentField.Clear ();
						yield return line.ToArray ();
						line.Clear ();
						state = State.ReadAny;
						break;
					case ',': 
						line.Add (currentField.ToString ());
						currentField.Clear ();
						state = State.ReadAny;
						break;
					// Text after a closing quote makes the field plain again, restoring its quotes
					// and re-doubling inner ones, so "a"b yields the field "a"b.
					default:
						for (int i=0; i<currentField.Length; i++)
							if (currentField[i] == '"')
								currentField.Insert (i++, '"');
						currentField.Insert (0, '"');
						currentField.Append ('"');
						state = State.ReadNonQuoted;
						goto again;
					}
					break;
				}
			}

			// Emits a last record that has no trailing newline; input ending in a newline gets no
			// extra empty record.
			if (line.Count > 0 || currentField.Length > 0) {
				line.Add (currentField.ToString ());
				yield return line.ToArray ();
			}
		}
	}
}
