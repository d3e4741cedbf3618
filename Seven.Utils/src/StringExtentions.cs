namespace Seven.Utils
{
    public static class StringExtentions
    {
        public static string FirstWord(this string s) {
            // Text without a space is one word: the whole text comes back.
            return s.Split(' ')[0];
        }
        public static string SecondWords(this string s)
        {
            // Without a space IndexOf gives -1, so the whole string comes back.
            return s.Substring(s.IndexOf(" ") + 1);
        }
    }
}
