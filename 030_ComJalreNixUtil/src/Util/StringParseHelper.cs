/*
 * Parses text by consuming Input from the front: each skip replaces Input with its remaining
 * substring, so no separate position is kept. Peek and the ReadNext family first strip leading
 * ToSkip characters, which is whitespace when ToSkip is null (String.TrimStart behavior), while
 * Read, Read(int) and ReadUntil take characters as they stand. Running out of data or finding an
 * unexpected character throws a plain Exception through ThrowError.
 */
using System;

namespace Com.JalreNix.Util.Util {
    public class StringParseHelper : ITextParseHelper {
        public StringParseHelper(string input, char[] toSkip = null) {
            Input = input;
            ToSkip = toSkip;
        }

        public string Input { get; protected set; }
        public char[] ToSkip { get; protected set; }

        protected void ThrowError(string error) {
            throw new Exception(error);
        }

        public virtual bool IsEmpty() {
            return string.IsNullOrEmpty(Input);
        }

        public virtual int Left() {
            if (!IsEmpty()) {
                return Input.Length;
            }
            return 0;
        }

        public virtual bool HasLeft(int num) {
            return Input.Length >= num;
        }

        public virtual int IndexOf(char c, int startIndex = 0) {
            return Input.IndexOf(c, startIndex);
        }

        /// <summary>
        /// A depth of 0 searches the whole input; a positive depth searches only that many leading
        /// characters, so '=' in "ab=cd" is found with depth 3 but not with depth 2.
        /// </summary>
        public virtual int IndexOfAny(char[] anyOf, int depth = 0) {
            if (depth == 0) {
                return Input.IndexOfAny(anyOf);
            }
            return Input.IndexOfAny(anyOf, 0, depth);
        }

        public virtual char Peek() {
            // Peek changes Input: skipped characters are consumed, so a later Read starts after
            // them.
            Input = Input.TrimStart(ToSkip);
            if (!IsEmpty()) {
                return Input[0];
            }
            return '\0';
        }

        public virtual char Read() {
            // On empty input Skip throws, so '\0' is never actually returned here.
            char curr = (IsEmpty() ? '\0' : Input[0]);
            Skip();
            return curr;
        }

        public virtual bool Read(char expected) {
            if (Read() != expected) {
                ThrowError(string.Format("'{0}' expected", expected));
            }
            return true;
        }

        public virtual string Read(int num) {
            string result = null;
            if (num > 0) {
                // When fewer than num characters remain, the following Skip throws "Unexpected end
                // of data".
                result = HasLeft(num) ? Input.Substring(0, num) : null;
            } else {
                // A zero or negative num takes everything that is left.
                result = Input;
                num = result.Length;
            }
            Skip(num);
            return result;
        }

        /// <summary>
        /// Stops before the delimiter and leaves it in Input. Example: "key=val" returns "key" and
        /// leaves "=val"; a delimiter at the front returns "" and consumes nothing, and a missing
        /// one takes the rest.
        /// </summary>
        public virtual string ReadUntil(char expected) {
            int found = IndexOf(expected);
            if (found == 0) {
                return string.Empty;
            }
            if (found < 0) {
                return Read(0);
            }
            return Read(found);
        }

        public virtual string ReadUntil(char[] anyOf) {
            int found = IndexOfAny(anyOf);
            if (found == 0) {
                return string.Empty;
            }
            if (found < 0) {
                return Read(0);
            }
            return Read(found);
        }

        public virtual bool Skip(int num = 1) {
            if (!HasLeft(num)) {
                ThrowError("Unexpected end of data");
            }
            Input = Input.Substring(num);
            return true;
        }

        public virtual char ReadNext() {
            char curr = Peek();
            Skip();
            return curr;
        }

        public virtual bool ReadNext(char expected) {
            if (ReadNext() != expected) {
                ThrowError(string.Format("'{0}' expected", expected));
            }
            return true;
        }

        /// <summary>
        /// Leading skip characters are consumed even when the next character does not match.
        /// </summary>
        public virtual bool TryReadNext(char expected) {
            char curr = Peek();
            if (curr == expected) {
                Skip();
            }
            return (curr == expected);
        }
    }
}
