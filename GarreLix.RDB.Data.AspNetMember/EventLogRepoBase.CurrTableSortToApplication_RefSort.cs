/*
 * Builds sort nodes for EventLogs rows and chains them to produce both LINQ orderings and SQL
 * ORDER BY text. Column nodes (UsernameSort, AppIDSort) build a key lambda and apply OrderBy or
 * ThenBy depending on whether the sequence is already ordered. Application_RefSort produces no key
 * of its own: it extends a member accessor through Application_Ref and passes it to its Next node.
 * CurrTableSort drops that accessor so the next column is read from the row itself. Nodes share
 * state through Provider.p and Provider.Accessor, which are set on Next before its Append runs,
 * and through SqlQueryExpr.CurrentPath, PathAppended and SetRefTree.CurrentRef in ToSql;
 * loadOptions fills _thenBys with the nodes allowed to follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
namespace GarreLix.RDB.Data.AspNetMember
{
  public abstract partial class EventLogRepoBase :
    IJointSet
  {

    /// <summary>
    /// Applies no key itself; it forwards to Next after clearing Next's accessor, so a column node
    /// placed after it reads its member straight from the lambda parameter rather than from a
    /// referenced entity.
    /// </summary>
    public class CurrTableSort
      : CurrTableSortBase
    {

      public CurrTableSort()
        : base()
      {
        IsEntityAccess = true;
      }

      public override string Name
      {
        get
        {
          return "CurrentTable";
        }
      }
      public override string Property
      {
        get
        {
          return "CurrentTable";
        }
      }

      /// <summary>
      /// Backing store for Next; while it is null, Append leaves the sequence untouched and reports
      /// success with a null next.
      /// </summary>
      private SortNode _next = null;
      public override SortNode Next
      {
        get
        {
          return _next;
        }

        set
        {
          _next = value;
        }
      }
      public override string SetTypeID
      {
        get
        {
          return "EventLogSetDS";
        }
      }
      /// <summary>
      /// Returns a fresh node with no Next, so any chain has to be attached again.
      /// </summary>
      public override SortNode CreateNode()
      {
        EventLogRepoBase.CurrTableSort newNode = new EventLogRepoBase.CurrTableSort();
        return newNode;
      }

      /// <summary>
      /// The null check on next is needed because Append sets next to null when Next is null; only
      /// on success does the chain continue into the then-by node reached at its end.
      /// </summary>
      public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
      {
        SortNode next;
        Append<T>(ref Enum, out next, out Suc);
        if ((next != null && next.CurrThenBy != null) && Suc) next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
      }

      public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
      {
        this.Append<T>(ref Enum, null, out next, out Suc);
      }
      /// <summary>
      /// Hands on this node's Provider.p so Next reuses the same lambda parameter, and clears
      /// Accessor so Next builds d.Member instead of a path through a reference.
      /// </summary>
      public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
      {
        Suc = true;
        next = null;
        if (Next != null) {
          Next.Provider.p = Provider.p;
          Next.Provider.Accessor = null;
          Next.Append(ref Enum, Asc, out next, out Suc);
        }
      }
      /// <summary>
      /// Ignores the incoming accessor cac: this is where a path that went through a reference
      /// returns to the current table, so only the parameter p is kept.
      /// </summary>
      public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
      {
        Suc = true;
        next = null;
        if (Next != null) {
          Next.Provider.p = p;
          Next.Provider.Accessor = null;

          Next.Append<T>(ref Enum, Asc, out next, out Suc);
        }
      }

      /// <summary>
      /// Emits no ORDER BY text; resetting the join cursor and path makes the next column node
      /// write the table-qualified form instead of a reference alias.
      /// </summary>
      public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
      {
        joins.CurrentRef = null;
        sqlexpr.CurrentPath = "";
        sqlexpr.PathAppended = false;
      }

      protected override void loadOptions()
      {
      }
    }

    public partial class UsernameSort
      : SortNode
    {
      public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
      {
        this.Append<T>(ref Enum, null, out next, out Suc);
      }

      /// <summary>
      /// Direction comes from Asc when given, otherwise from the node's Ascending; for example Asc
      /// null with Ascending false gives OrderByDescending or ThenByDescending.
      /// </summary>
      public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
      {
        Suc = true;
        next = this;
        bool asc = Asc.HasValue ? Asc.Value : Ascending;
        ParameterExpression p;
        // Reusing Provider.p matters because an accessor built by a reference node is bound to
        // that parameter; a new parameter would leave the lambda unbound.
        if (Provider.p == null)
          p = Expression.Parameter(typeof(T), "d");
        else
          p = Provider.p;
        Expression member;
        // Accessor is set when a reference node came first, so the key becomes for example
        // d.Application_Ref.Username instead of d.Username.
        if (Provider.Accessor == null)
          member = Expression.PropertyOrField(p, "Username");
        else
          member = Expression.PropertyOrField(Provider.Accessor, "Username");
        // The as-cast gives null unless the member's type is string, and Compile on that null
        // would throw a NullReferenceException.
        Expression<Func<T, string>> keyExpr = Expression.Lambda(member, p) as Expression<Func<T, string>>;
        // The compiled delegate serves the in-memory branches; the queryable branches take the
        // expression so the provider can translate it.
        Func<T, string> keyFunc = keyExpr.Compile();
        // IOrderedQueryable must be checked before IQueryable, and IOrderedEnumerable before the
        // plain fallback, because ThenBy keeps earlier keys while OrderBy would discard them.
        if (Enum is IOrderedQueryable<T>)
          Enum = asc ? ((IOrderedQueryable<T>)Enum).ThenBy(keyExpr) : ((IOrderedQueryable<T>)Enum).ThenByDescending(keyExpr);
        else if (Enum is IQueryable<T>)
          Enum = asc ? ((IQueryable<T>)Enum).OrderBy(keyExpr) : ((IQueryable<T>)Enum).OrderByDescending(keyExpr);
        else if (Enum is IOrderedEnumerable<T>)
          Enum = asc ? ((IOrderedEnumerable<T>)Enum).ThenBy(keyFunc) : ((IOrderedEnumerable<T>)Enum).ThenByDescending(keyFunc);
        else
          Enum = asc ? Enum.OrderBy(keyFunc) : Enum.OrderByDescending(keyFunc);
      }

      /// <summary>
      /// Called by a reference node with its parameter and accessor; p is stored on Provider, and
      /// the key is cac.Username, for example d.Application_Ref.Username.
      /// </summary>
      public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
      {
        Suc = true;
        next = this;
        bool asc = Asc.HasValue ? Asc.Value : Ascending;
        Provider.p = p;
        Expression<Func<T, string>> keyExpr = Expression.Lambda(Expression.PropertyOrField(cac, "Username"), p) as Expression<Func<T, string>>;
        Func<T, string> keyFunc = keyExpr.Compile();
        if (Enum is IOrderedQueryable<T>)
          Enum = asc ? ((IOrderedQueryable<T>)Enum).ThenBy(keyExpr) : ((IOrderedQueryable<T>)Enum).ThenByDescending(keyExpr);
        else if (Enum is IQueryable<T>)
          Enum = asc ? ((IQueryable<T>)Enum).OrderBy(keyExpr) : ((IQueryable<T>)Enum).OrderByDescending(keyExpr);
        else if (Enum is IOrderedEnumerable<T>)
          Enum = asc ? ((IOrderedEnumerable<T>)Enum).ThenBy(keyFunc) : ((IOrderedEnumerable<T>)Enum).ThenByDescending(keyFunc);
        else
          Enum = asc ? Enum.OrderBy(keyFunc) : Enum.OrderByDescending(keyFunc);
      }

      /// <summary>
      /// The then-by options are every other EventLogs column plus the Application reference;
      /// UsernameSort itself is left out, so a chain cannot sort on the same column twice in a row.
      /// </summary>
      protected override void loadOptions()
      {
        SortNode node, sub_node;

        #region set options
        List<SortNode> selfNodes = new List<SortNode>() {
        new IDSort(false, false, false, false),
        new EventLevelSort(false, false, false, false),
        new LoggerNameSort(false, false, false, false),
        new Message_Sort(false, false, false, false),
        new TimeStamp_Sort(false, false, false, false),
        new AppAgentSort(true, false, false, false),
        new AppDomainSort(true, false, false, false),
        new CallTrackIDSort(true, false, false, false),
        new PageUrlSort(true, false, false, false),
        new ReferringUrlSort(true, false, false, false),
        new ThreadName_Sort(true, false, false, false),
        new ThreadPrincipalSort(true, false, false, false),
        new AppIDSort(true, false, false, false)
      };

        selfNodes.AddRange(new SortNode[] {
          new Application_RefSort(true, false, false) });

        // In a nested chain every option is marked non-top, and the first CurrTableSortBase found
        // in the previous node's ThenBys is added so the chain can step back to the current table;
        // the break keeps it to one.
        if (!IsTopChain)
        {
          foreach (SortNode cd_node in selfNodes)
          {
            node = cd_node;
            node.IsTopChain = false;
          }
          if (PrevBy != null)
          {
            foreach (SortNode sub_cd_node in PrevBy.ThenBys)
            {
              sub_node = sub_cd_node;
              if (sub_node is CurrTableSortBase)
              {
                selfNodes.Add(sub_node);
                break;
              }
            }
          }
        }

        // The options are stored as an array in _thenBys.
        _thenBys = selfNodes.ToArray();
        #endregion
      }

      /// <summary>
      /// Converts current sorting node to SQL, i.e. appends to the end of the order by expression.
      /// </summary>
      /// <param name="rspecs">The repo specs.</param>
      /// <param name="sqlexpr">The current sorting expression text.</param>
      /// <param name="joins">Joins requirements for this sorting node.</param>
      public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
      {
        // The separator is added only when keys are already present, so the first key is written
        // without a leading comma.
        string comma = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

        // Without a preceding reference the column is qualified by the mapped schema and quoted
        // table name, then direction; with one, CurrentPath (the alias path plus ".") from
        // Application_RefSort.ToSql is placed in front. Direction comes only from Ascending here.
        if (!sqlexpr.PathAppended)
          sqlexpr.OrderExpr
            .Append(comma).Append(rspecs.mapSchema("dbo"))
            .Append(rspecs._elq).Append("EventLogs").Append(rspecs._erq)
            .Append(".").Append(rspecs._elq).Append("Username").Append(rspecs._erq)
            .Append(" ").Append(Ascending ? "ASC" : "DESC");
        else
          sqlexpr.OrderExpr
            .Append(comma).Append(sqlexpr.CurrentPath)
            .Append(rspecs._elq).Append("Username").Append(rspecs._erq)
            .Append(" ").Append(Ascending ? "ASC" : "DESC");
      }
    }

    /// <summary>
    /// A column node that sorts on AppID the same way UsernameSort sorts on Username; it is always
    /// a leaf, since Next is fixed to null.
    /// </summary>
    public class AppIDSort
      : SortNode
    {
      /// <summary>
      /// Mirrors UsernameSort's option list, but leaves out AppIDSort itself and offers
      /// UsernameSort instead.
      /// </summary>
      protected override void loadOptions()
      {
        SortNode node, sub_node;

        #region set options
        List<SortNode> selfNodes = new List<SortNode>() {
        new IDSort(false, false, false, false),
        new EventLevelSort(false, false, false, false),
        new LoggerNameSort(false, false, false, false),
        new Message_Sort(false, false, false, false),
        new TimeStamp_Sort(false, false, false, false),
        new AppAgentSort(true, false, false, false),
        new AppDomainSort(true, false, false, false),
        new CallTrackIDSort(true, false, false, false),
        new PageUrlSort(true, false, false, false),
        new ReferringUrlSort(true, false, false, false),
        new ThreadName_Sort(true, false, false, false),
        new ThreadPrincipalSort(true, false, false, false),
        new UsernameSort(true, false, false, false)
      };

        selfNodes.AddRange(new SortNode[] {
          new Application_RefSort(true, false, false) });

        if (!IsTopChain)
        {
          foreach (SortNode cd_node in selfNodes)
          {
            node = cd_node;
            node.IsTopChain = false;
          }
          if (PrevBy != null)
          {
            foreach (SortNode sub_cd_node in PrevBy.ThenBys)
            {
              sub_node = sub_cd_node;
              if (sub_node is CurrTableSortBase)
              {
                selfNodes.Add(sub_node);
                break;
              }
            }
          }
        }

        _thenBys = selfNodes.ToArray();
        #endregion
      }
      public AppIDSort()
        : base()
      {
      }

      /// <summary>
      /// Sets the nullability and naming flags; this overload leaves IsBool at its default.
      /// </summary>
      public AppIDSort(bool nullable, bool wrapped, bool isnamed)
        : base()
      {
        IsNullable = nullable;
        IsNullWrapped = wrapped;
        IsItemNamed = isnamed;
      }

      public AppIDSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
        : base()
      {
        IsNullable = nullable;
        IsNullWrapped = wrapped;
        IsBool = isbool;
        IsItemNamed = isnamed;
      }

      public override SortNode CreateNode()
      {
        EventLogRepoBase.AppIDSort newNode = new EventLogRepoBase.AppIDSort();
        return newNode;
      }

      public override string Name
      {
        get
        {
          return "AppID";
        }
      }

      public override string Property
      {
        get
        {
          return "AppID";
        }
      }

      /// <summary>
      /// Always null; assignments are discarded, so this node always ends a chain.
      /// </summary>
      public override SortNode Next
      {
        get
        {
          return null;
        }
        set
        {
        }
      }

      /// <summary>
      /// No null check on next is needed because Append always returns this node as next.
      /// </summary>
      public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
      {
        SortNode next;
        Append<T>(ref Enum, out next, out Suc);
        if (next.CurrThenBy != null && Suc) next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
      }

      public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
      {
        this.Append<T>(ref Enum, null, out next, out Suc);
      }

      /// <summary>
      /// Same key building as UsernameSort.Append: it reuses Provider.p and Accessor and chooses
      /// ThenBy or OrderBy from the runtime type of Enum.
      /// </summary>
      public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
      {
        Suc = true;
        next = this;
        bool asc = Asc.HasValue ? Asc.Value : Ascending;
        ParameterExpression p;
        if (Provider.p == null)
          p = Expression.Parameter(typeof(T), "d");
        else
          p = Provider.p;
        Expression member;
        if (Provider.Accessor == null)
          member = Expression.PropertyOrField(p, "AppID");
        else
          member = Expression.PropertyOrField(Provider.Accessor, "AppID");
        Expression<Func<T, string>> keyExpr = Expression.Lambda(member, p) as Expression<Func<T, string>>;
        Func<T, string> keyFunc = keyExpr.Compile();
        if (Enum is IOrderedQueryable<T>)
          Enum = asc ? ((IOrderedQueryable<T>)Enum).ThenBy(keyExpr) : ((IOrderedQueryable<T>)Enum).ThenByDescending(keyExpr);
        else if (Enum is IQueryable<T>)
          Enum = asc ? ((IQueryable<T>)Enum).OrderBy(keyExpr) : ((IQueryable<T>)Enum).OrderByDescending(keyExpr);
        else if (Enum is IOrderedEnumerable<T>)
          Enum = asc ? ((IOrderedEnumerable<T>)Enum).ThenBy(keyFunc) : ((IOrderedEnumerable<T>)Enum).ThenByDescending(keyFunc);
        else
          Enum = asc ? Enum.OrderBy(keyFunc) : Enum.OrderByDescending(keyFunc);
      }

      /// <summary>
      /// Keys on cac.AppID using the caller's parameter, which is also recorded on Provider for
      /// later nodes.
      /// </summary>
      public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
      {
        Suc = true;
        next = this;
        bool asc = Asc.HasValue ? Asc.Value : Ascending;
        Provider.p = p;
        Expression<Func<T, string>> keyExpr = Expression.Lambda(Expression.PropertyOrField(cac, "AppID"), p) as Expression<Func<T, string>>;
        Func<T, string> keyFunc = keyExpr.Compile();
        if (Enum is IOrderedQueryable<T>)
          Enum = asc ? ((IOrderedQueryable<T>)Enum).ThenBy(keyExpr) : ((IOrderedQueryable<T>)Enum).ThenByDescending(keyExpr);
        else if (Enum is IQueryable<T>)
          Enum = asc ? ((IQueryable<T>)Enum).OrderBy(keyExpr) : ((IQueryable<T>)Enum).OrderByDescending(keyExpr);
        else if (Enum is IOrderedEnumerable<T>)
          Enum = asc ? ((IOrderedEnumerable<T>)Enum).ThenBy(keyFunc) : ((IOrderedEnumerable<T>)Enum).ThenByDescending(keyFunc);
        else
          Enum = asc ? Enum.OrderBy(keyFunc) : Enum.OrderByDescending(keyFunc);
      }

      /// <summary>
      /// Converts current sorting node to SQL, i.e. appends to the end of the order by expression.
      /// </summary>
      /// <param name="rspecs">The repo specs.</param>
      /// <param name="sqlexpr">The current sorting expression text.</param>
      /// <param name="joins">Joins requirements for this sorting node.</param>
      public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
      {
        string comma = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

        if (!sqlexpr.PathAppended)
          sqlexpr.OrderExpr
            .Append(comma).Append(rspecs.mapSchema("dbo"))
            .Append(rspecs._elq).Append("EventLogs").Append(rspecs._erq)
            .Append(".").Append(rspecs._elq).Append(Property).Append(rspecs._erq)
            .Append(" ").Append(Ascending ? "ASC" : "DESC");
        else
          sqlexpr.OrderExpr
            .Append(comma).Append(sqlexpr.CurrentPath)
            .Append(rspecs._elq).Append(Property).Append(rspecs._erq)
            .Append(" ").Append(Ascending ? "ASC" : "DESC");
      }
    }

    /// <summary>
    /// Moves from an EventLogs row into its Application_Ref entity: LINQ appends the member to the
    /// accessor path, and SQL registers a join to Applications.
    /// </summary>
    public class Application_RefSort
      : SortNode
    {
      private SortNode _next = null;

      /// <summary>
      /// A reference held by the node; CreateCopy carries it over to the copy.
      /// </summary>
      protected Application_RepoBase set = null;

      /// <summary>
      /// Reference nodes are marked as entity access and are never the top of a chain.
      /// </summary>
      public Application_RefSort()
        : base()
      {
        IsEntityAccess = true;
        IsTopChain = false;
      }

      public Application_RefSort(bool nullable, bool wrapped, bool isnamed)
        : base()
      {
        IsNullable = nullable;
        IsNullWrapped = wrapped;
        IsEntityAccess = true;
        IsItemNamed = isnamed;
        IsTopChain = false;
      }

      public override SortNode CreateNode()
      {
        EventLogRepoBase.Application_RefSort newNode = new EventLogRepoBase.Application_RefSort();
        return newNode;
      }

      /// <summary>
      /// Copies the base state first, then the set reference, so the clone points to the same
      /// object.
      /// </summary>
      public override SortNode CreateCopy()
      {
        SortNode node = base.CreateCopy();
        (node as Application_RefSort).set = set;
        return node;
      }

      public override string Name
      {
        get
        {
          return "Application_Ref";
        }
      }

      public override string Property
      {
        get
        {
          return "Application_Ref";
        }
      }
      public override SortNode Next
      {
        get
        {
          return _next;
        }
        set
        {
          _next = value;
        }
      }

      public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
      {
        SortNode next;
        Append<T>(ref Enum, out next, out Suc);
        // next is null-checked because Append leaves it null when there is no Next.
        if ((next != null && next.CurrThenBy != null) && Suc) next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
      }
      public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
      {
        this.Append(ref Enum, null, out next, out Suc);
      }
      /// <summary>
      /// Builds the accessor p.Application_Ref, or Accessor.Application_Ref when already nested,
      /// pushes p and that accessor onto Next, and lets Next apply the key; with no Next, Enum is
      /// unchanged and next stays null.
      /// </summary>
      public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
      {
        Suc = true;
        next = null;
        if (Next != null)
        {
          Expression cac;
          ParameterExpression p;
          if (Provider.p == null)
            p = Expression.Parameter(typeof(T), "d");
          else
            p = Provider.p;
          if (Provider.Accessor == null)
          {
            cac = Expression.PropertyOrField(p, Property);
          }
          else
          {
            cac = Expression.PropertyOrField(Provider.Accessor, Property);
          }
          Next.Provider.p = p;
          Next.Provider.Accessor = cac;

          Next.Append(p, cac, ref Enum, Asc, out next, out Suc);
        }
      }

      /// <summary>
      /// Records the incoming parameter and accessor on this node, then extends the accessor by one
      /// member, so d.X becomes d.X.Application_Ref before Next uses it.
      /// </summary>
      public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
      {
        Suc = true;
        next = null;
        if (Next != null)
        {
          Provider.p = p;
          Provider.Accessor = cac;

          cac = Expression.PropertyOrField(cac, Property);
          Next.Provider.p = p;
          Next.Provider.Accessor = cac;

          Next.Append(p, cac, ref Enum, Asc, out next, out Suc);
        }
      }

      /// <summary>
      /// Converts current sorting node to SQL, i.e. appends to the end of the order by expression.
      /// </summary>
      /// <param name="rspecs">The repo specs.</param>
      /// <param name="sqlexpr">The current sorting expression text.</param>
      /// <param name="joins">Joins requirements for this sorting node.</param>
      /// <param name="cntx">The call context.</param>
      public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
      {
        // Finds the join entry for Application_Ref at the current level: among the roots when no
        // reference is open, otherwise among the current reference's children. SingleOrDefault
        // throws if two match, but an entry is added only when none exists, so repeated calls
        // share one entry.
        SetRefInfo curr;
        if (joins.CurrentRef == null)
        {
          curr =
            joins.RefRoots.Where((d) => { return d.MemberRef == Property; }).SingleOrDefault();
          if (curr == null)
          {
            // Describes the join EventLogs.AppID = Applications.ID, with both sets in the mapped
            // schema.
            curr = new SetRefInfo()
            {
              JointSetPath_ = rspecs.mapSchema("dbo"),
              JointSetName_ = "Applications",
              JointKeys_ = new string[] { "ID" },
              CurrSetPath_ = rspecs.mapSchema("dbo"),
              CurrSetName_ = "EventLogs",
              CurrKeys_ = new string[] { "AppID" },
              MemberRef = Property
            };
            joins.RefRoots.Add(curr);
          }
        }
        else
        {
          curr =
            joins.CurrentRef.ChildRefs.Where((d) => { return d.MemberRef == Property; }).SingleOrDefault();
          if (curr == null)
          {
            curr = new SetRefInfo()
            {
              JointSetPath_ = rspecs.mapSchema("dbo"),
              JointSetName_ = "Applications",
              JointKeys_ = new string[] { "ID" },
              CurrSetPath_ = rspecs.mapSchema("dbo"),
              CurrSetName_ = "EventLogs",
              CurrKeys_ = new string[] { "AppID" },
              MemberRef = Property
            };

            joins.CurrentRef.ChildRefs.Add(curr);
            // Linking the parent lets the path be built from the whole chain of references.
            curr.ParentRef = joins.CurrentRef;
          }
        }
        // Moving the cursor makes a later reference node nest under this one, and setting
        // CurrentPath with PathAppended true makes the next column node write alias-qualified
        // names.
        joins.CurrentRef = curr;
        sqlexpr.CurrentPath = curr.GetRefPath("_") + ".";
        sqlexpr.PathAppended = true;
      }

      /// <summary>
      /// After the reference, the allowed then-bys are the Application set's own sort options, each
      /// marked non-top because they continue an existing chain.
      /// </summary>
      protected override void loadOptions()
      {
        List<SortToken> lst = Application_RepoBase.GetSortOptions(true);
        List<SortNode> nodes = new List<SortNode>();
        foreach(SortToken st in lst)
        {
          nodes.Add(st.Node);
          st.Node.IsTopChain = false;
        }
        _thenBys = nodes.ToArray();
      }

    }
  }
}
