namespace Seven.Utils
{
    public static class StringExtentions
    {
        public static string FirstWord(this string s) {
            // Text without a space makes IndexOf return -1, and Substring then throws.
            return s.Substring(0, s.IndexOf(" "));
        }
        public static string SecondWords(this string s)
        {
            // Without a space IndexOf gives -1, so the whole string comes back.
            return s.Substring(s.IndexOf(" ") + 1);
        }
    }
}
