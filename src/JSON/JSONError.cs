namespace SOLBENIX.JSON
{
    public class JSONError : Error
    {
        public JSONError(string message, string code) : base(message, code)
        {
        }

        // Error messages
        public static string EndInObject = "End of string reached while inside an object.";
        public static string EndInString = "End of string reached while inside a string.";
        public static string EndInArray = "End of string reached while inside an array.";
        public static string EndExpectKey = "End of string reached while expecting a string key.";
        public static string EndExpectValue = "End of string reached while expecting a value.";
        public static string EndExpectColon = "End of string reached while expecting a colon.";
        public static string EmptyString = "String contains nothing but whitespace.";
        public static string IllegalCharacterExpectKey = "Illegal character found where a string key was expected.";
        public static string IllegalCharacterExpectValue = "Illegal character found where a value was expected.";
        public static string IllegalCharacterExpectObject = "Illegal character found where an object was expected.";
        public static string IllegalCharacterExpectColon = "Illegal character found where a colon was expected.";
        public static string IllegalCharacterInArray = "Illegal character found where a comma or close bracket was expected.";
        public static string IllegalCharacterInObject = "Illegal character found where a comma or close brace was expected.";
        /// <summary>
        /// Read together, the number texts describe one layout: a leading digit (or minus), at most
        /// one decimal point, then at most one exponent whose only allowed sign is at its start and
        /// which has no decimal point.
        /// </summary>
        public static string NumberBeginsWithNonDigit = "Number must begin with a digit.";
        public static string NumberHasTwoDecimalPoints = "Number has two decimal points.";
        public static string NumberHasDecimalPointInExp = "Number has a decimal point in the exponent.";
        public static string NumberHasTwoExponents = "Number has two exponents.";
        public static string NumberHasIllegalPlus = "Number can only have a plus at the start of the exponent.";
        public static string NumberHasIllegalMinus = "Number can only have a minus at the start of the number or the start of the exponent.";
        public static string NumberIsMalformed = "Number has no digits where one is needed, or is out of range.";
        public static string StringHasIllegalUnicodeEscape = "String has a \\u escape without four hex digits.";
    }
}
