/*
 * Tracks a parser's position in an input string, with zero-based line and column counters for
 * error reports. The c property and IsChar index input[offset] directly, so End or NotEnd has to
 * be checked before either is used. Next is the only member that advances. Because this is a
 * struct, assigning it or passing it by value makes a copy, and advancing that copy leaves the
 * original where it was.
 */
namespace SOLBENIX.JSON
{
    // Internal state of the parse state machine, for cleanliness
    struct JSONParseState
    {
        public string input;
        public int offset;
        public int lineNum;
        public int charNum;

        public JSONParseState(string input)
        {
            this.input = input;
            offset = 0;
            lineNum = 0;
            charNum = 0;
        }

        public char c {
            get
            {
                return input[offset];
            }
        }

        public bool IsChar(char ch)
        {
            return input[offset] == ch;
        }

        public bool IsAfterChar(char ch)
        {
            return offset > 0 && input[offset - 1] == ch;
        }

        public bool IsString(string str)
        {
            return string.Compare(input, offset, str, 0, str.Length) == 0;
        }

        public bool End()
        {
            return offset >= input.Length;
        }

        public bool NotEnd()
        {
            return offset < input.Length;
        }

        public void Next()
        {
            // End-of-line is CRLF or LF, this is a pain to determine
            if (IsChar('\r') || (IsChar('\n') && !IsAfterChar('\r'))) {
                lineNum++;
                charNum = 0;
            } else if (!IsChar('\n')) {
                charNum++;
            }
            offset++;
        }

        public string Error(string message)
        {
            return JSON.ParseError(message, input, lineNum, charNum, offset);
        }
    }
}
