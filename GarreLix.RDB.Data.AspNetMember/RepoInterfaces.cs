namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// A set repository that takes part in an SQL join tree.
    /// </summary>
    public interface IJointSet
    {
        string NextJoin(string membname, string psetid);
    }

    /// <summary>
    /// SQL dialect settings: identifier and value quoting, schema mapping, escaping, full-text
    /// matching and boolean literals.
    /// </summary>
    public interface IRepoSpecs
    {
        string _lq { get; }
        string _elq { get; }
        string _rq { get; }
        string _erq { get; }
        string _lvq(string xtype, string dbtype);
        string _rvq(string xtype, string dbtype);
        string mapSchema(string s);
        void escapestring(ref string val);
        string fulltextMatcher(string col, string pattern, bool matchPhrase);
        string booleanValue(bool bval);
    }
}
