namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// Implements IRepoSpecs with constant results: each string member here returns an empty string
    /// except booleanValue, and no member reads its arguments.
    /// </summary>
    public class RepoSpecs : IRepoSpecs
    {
        public string _lq
        {
            get
            {
                return "";
            }
        }

        public string _elq
        {
            get
            {
                return "";
            }
        }

        public string _rq
        {
            get
            {
                return "";
            }
        }

        public string _erq
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Both branches return the same string, so neither xtype nor dbtype affects the result.
        /// </summary>
        public string _lvq(string xtype, string dbtype)
        {
            if (xtype == "GUID")
                return "";
            else
                return "";
        }

        /// <summary>
        /// As in _lvq, the GUID check leads to the same string as the other branch.
        /// </summary>
        public string _rvq(string xtype, string dbtype)
        {
            if (xtype == "GUID")
                return "";
            else
                return "";
        }

        public string mapSchema(string s)
        {
            return "";
        }

        /// <summary>
        /// The body is empty, so the ref argument comes back exactly as passed.
        /// </summary>
        public void escapestring(ref string val)
        {
        }

        public string fulltextMatcher(string col, string pattern, bool matchPhrase)
        {
            return
                "";
        }

        /// <summary>
        /// Yields lowercase words, so true gives "true" and false gives "false".
        /// </summary>
        public string booleanValue(bool bval)
        {
            return bval ? "true" : "false";
        }
    }
}
