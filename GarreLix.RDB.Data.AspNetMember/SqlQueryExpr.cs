/*
 * Holds the mutable state of a query under construction: separate text buffers for filter and
 * ordering, a current path, and two flags that callers read and set.
 */
using System.Text;

namespace GarreLix.RDB.Data.AspNetMember
{
    public class SqlQueryExpr
    {
        private StringBuilder _filterExpr;
        private StringBuilder _sortExpr;
        private string _currentPath;
        private bool _valueIsNull;
        private bool _pathAppended;
        /// <summary>
        /// Starts with empty buffers and an empty path; ValueIsNull is left at its default of
        /// false.
        /// </summary>
        public SqlQueryExpr()
        {
            FilterExpr = new StringBuilder();
            OrderExpr = new StringBuilder();
            CurrentPath = "";
            PathAppended = false;
        }

        /// <summary>
        /// The setter can swap in another builder, so code appending here should not hold on to the
        /// constructor's instance.
        /// </summary>
        public StringBuilder FilterExpr
        {
            get { return _filterExpr; }
            set { _filterExpr = value; }
        }
        public StringBuilder OrderExpr
        {
            get { return _sortExpr; }
            set { _sortExpr = value; }
        }
        public string CurrentPath
        {
            get { return _currentPath; }
            set { _currentPath = value; }
        }
        public bool ValueIsNull
        {
            get { return _valueIsNull; }
            set { _valueIsNull = value; }
        }
        public bool PathAppended
        {
            get { return _pathAppended; }
            set { _pathAppended = value; }
        }

    }
}
