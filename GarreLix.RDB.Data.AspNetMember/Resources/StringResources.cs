namespace GarreLix.RDB.Data.AspNetMember.Resources
{
    /// <summary>
    /// Display texts. No resource file exists, so these are the English texts.
    /// </summary>
    public static class StringResources
    {
        /// <summary>
        /// {0} is the owner name, {1} the member text.
        /// </summary>
        public static string MemberAccessFmt { get { return "{0}.{1}"; } }

        public static string Ascending { get { return "Ascending"; } }

        public static string Descending { get { return "Descending"; } }

        /// <summary>
        /// The hint that asks for a string value, so the value is quoted.
        /// </summary>
        public static string StrValHint { get { return "Enter a text value"; } }

        public static string Table { get { return "Table"; } }
    }
}

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// The UI language of the current request. Only English texts exist, so TranslateResource
    /// returns the key itself as the display name.
    /// </summary>
    public static class LexicContext
    {
        public static string CurrentAcceptLang { get; set; }

        public static string TranslateResource(string key, string arg = null)
        {
            return key;
        }
    }
}
