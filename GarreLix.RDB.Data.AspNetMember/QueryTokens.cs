using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// One token of a sort or filter expression, or one option offered for the next token.
    /// </summary>
    [Serializable]
    [DataContract]
    public class QToken
    {
        [DataMember]
        public string TkName { get; set; }

        [DataMember]
        public string DisplayAs { get; set; }

        [DataMember]
        public string TkType { get; set; }

        [DataMember]
        public bool IsEntityAccess { get; set; }

        [DataMember]
        public bool IsExternal { get; set; }
    }

    /// <summary>
    /// A query as the client sends it: the sort tokens and the filter tokens.
    /// </summary>
    [Serializable]
    [DataContract]
    public class QueryExpresion
    {
        [DataMember]
        public List<QToken> OrderTks { get; set; }

        [DataMember]
        public List<QToken> FilterTks { get; set; }

        /// <summary>
        /// The token names joined by spaces, order part and filter part split by a dot: for
        /// example "ID desc.Username == \"a\"".
        /// </summary>
        public string CacheKey
        {
            get { return (OrderTks == null ? "" : string.Join(" ", OrderTks.Select(t => t.TkName))) + "." + (FilterTks == null ? "" : string.Join(" ", FilterTks.Select(t => t.TkName))); }
        }
    }

    /// <summary>
    /// The answer of the query advisor: the options for the next token and the state of the
    /// expression so far.
    /// </summary>
    [Serializable]
    [DataContract]
    public class TokenOptions
    {
        [DataMember]
        public string Hint { get; set; }

        [DataMember]
        public bool CanBeClosed { get; set; }

        [DataMember]
        public List<QToken> Options { get; set; }

        [DataMember]
        public string CurrentExpr { get; set; }

        [DataMember]
        public bool QuoteVal { get; set; }
    }
}
