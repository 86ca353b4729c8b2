/*
 * Defines a query filter over the Users set. It lists the columns that can be filtered on, each
 * tied to a typed predicate, and three navigation entries that open nested filters for the related
 * UserAppMember, UserProfile and UsersInRole sets. Callers read Options to see which entries are
 * offered, then call IsParentAccess and GetFilter when a lead such as "UserProfile." is chosen;
 * GetFilter creates and caches one nested filter per member, with this filter as its outer
 * expression. To build a query, ChainTrans wraps the nested filter in an Any call over the member
 * collection, and SqlChainTrans registers a join in the shared SetRefTree and has the nested
 * filter write SQL under that join's path. Both fall back to the base class when no nested filter
 * has been created.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Reflection;

namespace GarreLix.RDB.Data.AspNetMember
{    
  /// <summary>
  /// UserFilter
  /// </summary>
  [System.Reflection.Obfuscation(ApplyToMembers=true, Feature="renaming", Exclude=false)]
  public class UserFilter : FilterExpr
  { 
    /// <summary>
    /// Full option list, built once by the constructor and never changed afterwards. The Options
    /// getter returns it except when an operator context selects _alterOptions instead.
    /// </summary>
    private List<PredicateMap> _options;

    // Member names
    private UserAppMemberFilter __UserAppMember = null;
    /// <summary>
    /// Each of these three backing fields stays null until GetFilter receives the matching lead.
    /// ChainTrans and SqlChainTrans test them for null in a fixed order to decide which member to
    /// translate.
    /// </summary>
    private UserProfileFilter __UserProfile = null;
    private UsersInRoleFilter __UsersInRole = null;    
    
    /// <summary>
    /// Ctor
    /// </summary>
    public UserFilter() : this(false) { } 
    
    /// <summary>
    /// Entity type of the filter
    /// </summary>    
    protected System.Type EntityType = null;
    

    /// <summary>
    /// Ctor
    /// </summary>
    public UserFilter(bool MemberOpts)
    {
      // Entries are appended in a fixed order: the column predicates, then the three member-access
      // leads, then the "(" and "!" entries, which are added only for a top-level filter. Options
      // returns this list in that same order.
      _options = new List<PredicateMap>();
      
      // Records User as the entity type. Every predicate below also names typeof(User) as its host
      // type.
      EntityType = typeof(User);
      
      
      // A single variable is reused for each map. Each map is added to the list right after it is
      // built, so reassigning it later does not affect entries already added.
      PredicateMap p;
      
      // Each column follows the same pattern: a typed predicate naming schema "dbo", set "Users",
      // the property and the expression operand, whether the value may be null, and the array
      // flag. The predicate is then wrapped in a PredicateMap under the same name and operand.
      StringPredicate strPredID = new StringPredicate(
        /* schemaName */ "dbo",
        /* setName */ "Users",
        /* host type */ typeof(User),
        /* value type */ typeof(string),
        /* property */ "ID",
        /* expr operand */ "ID", 
        /* nullable */ false,
        /* array */ false);
      // For string predicates, xType_ and dbType_ carry a value-type label and a database column
      // type. Here the column is a UniqueIdentifier, even though the value type is string.
      strPredID.xType_ = "GUID";
      strPredID.dbType_ = "UniqueIdentifier NOT NULL";
      // Sets the back-reference from the predicate to the filter that owns it. Every column
      // predicate in this constructor gets this assignment before it is wrapped.
      strPredID.Parent_ = this;
        // The arguments are schema, set, option name and expression operand. For plain columns the
        // name and operand are identical.
        p = new PredicateMap("dbo", "Users", "ID", "ID", strPredID);      	
      _options.Add(p);
      
      StringPredicate strPredUsername = new StringPredicate(
        /* schemaName */ "dbo",
        /* setName */ "Users",
        /* host type */ typeof(User),
        /* value type */ typeof(string),
        /* property */ "Username",
        /* expr operand */ "Username", 
        /* nullable */ false,
        /* array */ false);
      strPredUsername.xType_ = "String";
      strPredUsername.dbType_ = "NVarChar";
      strPredUsername.Parent_ = this;
        p = new PredicateMap("dbo", "Users", "Username", "Username", strPredUsername);      	
      _options.Add(p);
      
      StringPredicate strPredPassword = new StringPredicate(
        /* schemaName */ "dbo",
        /* setName */ "Users",
        /* host type */ typeof(User),
        /* value type */ typeof(string),
        /* property */ "Password",
        /* expr operand */ "Password", 
        /* nullable */ false,
        /* array */ false);
      strPredPassword.xType_ = "String";
      strPredPassword.dbType_ = "NVarChar";
      strPredPassword.Parent_ = this;
        p = new PredicateMap("dbo", "Users", "Password", "Password", strPredPassword);      	
      _options.Add(p);
      
      // The password format column is offered as a discrete choice among three fixed strings. A
      // separate StringPredicate is set as ValueFilter to handle the value side as text.
      DiscreteValuePredicate<string> discPredPasswordFormat = new DiscreteValuePredicate<string>(
        /* schemaName */ "dbo",
        /* setName */ "Users",
        /* host type */ typeof(User),
        /* value type */ typeof(string),
        /* property */ "PasswordFormat",
        /* expr operand */ "PasswordFormat",
        /* is nullable */ false,
        /* is array */ false, 
        new string[] { "Clear", "Encrypted", "Hashed" }, true);      
      
      // The ValueFilter gets its own xType_ and dbType_. Here the database type is VarChar, unlike
      // the NVarChar used for the free-text columns.
      discPredPasswordFormat.ValueFilter = new StringPredicate(
        /* schemaName */ "dbo",
        /* setName */ "Users",
        /* host type */ typeof(User),
        /* value type */ typeof(string),
        /* property */ "PasswordFormat",
        /* expr operand */ "PasswordFormat", 
        /* nullable */ false,
        /* array */ false);
      (discPredPasswordFormat.ValueFilter as StringPredicate).xType_ = "String";
      (discPredPasswordFormat.ValueFilter as StringPredicate).dbType_ = "VarChar";
      // Parent_ is set on the discrete predicate itself, which is the object the PredicateMap
      // wraps.
      discPredPasswordFormat.Parent_ = this;
        p = new PredicateMap("dbo", "Users", "PasswordFormat", "PasswordFormat", discPredPasswordFormat);      	
      _options.Add(p);
      
      // From here on, several string columns pass nullable true. PasswordQuestion, PasswordAnswer,
      // FirstName, LastName and Email are declared nullable; ID, Username, Password and
      // PasswordSalt are not.
      StringPredicate strPredPasswordQuestion = new StringPredicate(
        /* schemaName */ "dbo",
        /* setName */ "Users",
        /* host type */ typeof(User),
        /* value type */ typeof(string),
        /* property */ "PasswordQuestion",
        /* expr operand */ "PasswordQuestion", 
        /* nullable */ true,
        /* array */ false);
      strPredPasswordQuestion.xType_ = "String";
      strPredPasswordQuestion.dbType_ = "NVarChar";
      strPredPasswordQuestion.Parent_ = this;
        p = new PredicateMap("dbo", "Users", "PasswordQuestion", "PasswordQuestion", strPredPasswordQuestion);      	
      _options.Add(p);
      
      StringPredicate strPredPasswordAnswer = new StringPredicate(
        /* schemaName */ "dbo",
        /* setName */ "Users",
        /* host type */ typeof(User),
        /* value type */ typeof(string),
        /* property */ "PasswordAnswer",
        /* expr operand */ "PasswordAnswer", 
        /* nullable */ true,
        /* array */ false);
      strPredPasswordAnswer.xType_ = "String";
      strPredPasswordAnswer.dbType_ = "NVarChar";
      strPredPasswordAnswer.Parent_ = this;
        p = new PredicateMap("dbo", "Users", "PasswordAnswer", "PasswordAnswer", strPredPasswordAnswer);      	
      _options.Add(p);
      
      StringPredicate strPredFirstName = new StringPredicate(
        /* schemaName */ "dbo",
        /* setName */ "Users",
        /* host type */ typeof(User),
        /* value type */ typeof(string),
        /* property */ "FirstName",
        /* expr operand */ "FirstName", 
        /* nullable */ true,
        /* array */ false);
      strPredFirstName.xType_ = "String";
      strPredFirstName.dbType_ = "NVarChar";
      strPredFirstName.Parent_ = this;
        p = new PredicateMap("dbo", "Users", "FirstName", "FirstName", strPredFirstName);      	
      _options.Add(p);
      
      StringPredicate strPredLastName = new StringPredicate(
        /* schemaName */ "dbo",
        /* setName */ "Users",
        /* host type */ typeof(User),
        /* value type */ typeof(string),
        /* property */ "LastName",
        /* expr operand */ "LastName", 
        /* nullable */ true,
        /* array */ false);
      strPredLastName.xType_ = "String";
      strPredLastName.dbType_ = "NVarChar";
      strPredLastName.Parent_ = this;
        p = new PredicateMap("dbo", "Users", "LastName", "LastName", strPredLastName);      	
      _options.Add(p);
      
      // Date predicates take a DateTimeKind, and every date column in this filter passes Utc.
      // CreateOn uses the non-nullable DateTime with the array flag false.
      DateTimePredicate dtPredCreateOn = new DateTimePredicate(
        /* schemaName */ "dbo",
        /* setName */ "Users",
        /* host type */ typeof(User),
        /* value type */ typeof(System.DateTime),
        /* property */ "CreateOn",
        /* expr operand */ "CreateOn", 
        /* nullable */ false,
        /* array */ false, 
        /* date kind */ DateTimeKind.Utc);
      dtPredCreateOn.Parent_ = this;
        p = new PredicateMap("dbo", "Users", "CreateOn", "CreateOn", dtPredCreateOn);      	
      _options.Add(p);
      
      // Boolean columns need no xType_ or dbType_ assignments; only Parent_ is set before
      // wrapping.
      BoolPredicate bPredIsAnonymous = new BoolPredicate(
        /* schemaName */ "dbo",
        /* setName */ "Users",
        /* host type */ typeof(User),
        /* value type */ typeof(bool),
        /* property */ "IsAnonymous",
        /* expr operand */ "IsAnonymous", 
        /* nullable */ false,
        /* array */ false);
      bPredIsAnonymous.Parent_ = this;
        p = new PredicateMap("dbo", "Users", "IsAnonymous", "IsAnonymous", bPredIsAnonymous);      	
      _options.Add(p);
      
      BoolPredicate bPredIsApproved = new BoolPredicate(
        /* schemaName */ "dbo",
        /* setName */ "Users",
        /* host type */ typeof(User),
        /* value type */ typeof(bool),
        /* property */ "IsApproved",
        /* expr operand */ "IsApproved", 
        /* nullable */ false,
        /* array */ false);
      bPredIsApproved.Parent_ = this;
        p = new PredicateMap("dbo", "Users", "IsApproved", "IsApproved", bPredIsApproved);      	
      _options.Add(p);
      
      StringPredicate strPredPasswordSalt = new StringPredicate(
        /* schemaName */ "dbo",
        /* setName */ "Users",
        /* host type */ typeof(User),
        /* value type */ typeof(string),
        /* property */ "PasswordSalt",
        /* expr operand */ "PasswordSalt", 
        /* nullable */ false,
        /* array */ false);
      strPredPasswordSalt.xType_ = "String";
      strPredPasswordSalt.dbType_ = "NVarChar";
      strPredPasswordSalt.Parent_ = this;
        p = new PredicateMap("dbo", "Users", "PasswordSalt", "PasswordSalt", strPredPasswordSalt);      	
      _options.Add(p);
      
      // Status is a second discrete column, with three allowed strings and its own VarChar
      // ValueFilter, built exactly like PasswordFormat above.
      DiscreteValuePredicate<string> discPredStatus = new DiscreteValuePredicate<string>(
        /* schemaName */ "dbo",
        /* setName */ "Users",
        /* host type */ typeof(User),
        /* value type */ typeof(string),
        /* property */ "Status",
        /* expr operand */ "Status",
        /* is nullable */ false,
        /* is array */ false, 
        new string[] { "OK", "LockedOut", "Expired" }, true);      
      
      discPredStatus.ValueFilter = new StringPredicate(
        /* schemaName */ "dbo",
        /* setName */ "Users",
        /* host type */ typeof(User),
        /* value type */ typeof(string),
        /* property */ "Status",
        /* expr operand */ "Status", 
        /* nullable */ false,
        /* array */ false);
      (discPredStatus.ValueFilter as StringPredicate).xType_ = "String";
      (discPredStatus.ValueFilter as StringPredicate).dbType_ = "VarChar";
      discPredStatus.Parent_ = this;
        p = new PredicateMap("dbo", "Users", "Status", "Status", discPredStatus);      	
      _options.Add(p);
      
      StringPredicate strPredEmail = new StringPredicate(
        /* schemaName */ "dbo",
        /* setName */ "Users",
        /* host type */ typeof(User),
        /* value type */ typeof(string),
        /* property */ "Email",
        /* expr operand */ "Email", 
        /* nullable */ true,
        /* array */ false);
      strPredEmail.xType_ = "String";
      strPredEmail.dbType_ = "NVarChar";
      strPredEmail.Parent_ = this;
        p = new PredicateMap("dbo", "Users", "Email", "Email", strPredEmail);      	
      _options.Add(p);
      
      // Numeric predicates take a parser from string to int?. For example, "5" yields 5, while
      // "abc" or an empty string fails int.TryParse and yields null instead of throwing.
      NumericPredicate numPredTimeZone = new NumericPredicate(
        /* schemaName */ "dbo",
        /* setName */ "Users",
        /* host type */ typeof(User),
        /* value type */ typeof(int?),
        /* property */ "TimeZone",
        /* expr operand */ "TimeZone", 
        /* nullable */ true,
        /* array */ true, 
        /* string parser */ (v) => { int i; if (int.TryParse(v, out i)) return i; else return (int?)null; });
      numPredTimeZone.Parent_ = this;
        p = new PredicateMap("dbo", "Users", "TimeZone", "TimeZone", numPredTimeZone);      	
      _options.Add(p);
      
      // Same parser as TimeZone. Each numeric column gets its own lambda instance with the same
      // body.
      NumericPredicate numPredFailedPasswordAnswerAttemptCount = new NumericPredicate(
        /* schemaName */ "dbo",
        /* setName */ "Users",
        /* host type */ typeof(User),
        /* value type */ typeof(int?),
        /* property */ "FailedPasswordAnswerAttemptCount",
        /* expr operand */ "FailedPasswordAnswerAttemptCount", 
        /* nullable */ true,
        /* array */ true, 
        /* string parser */ (v) => { int i; if (int.TryParse(v, out i)) return i; else return (int?)null; });
      numPredFailedPasswordAnswerAttemptCount.Parent_ = this;
        p = new PredicateMap("dbo", "Users", "FailedPasswordAnswerAttemptCount", "FailedPasswordAnswerAttemptCount", numPredFailedPasswordAnswerAttemptCount);      	
      _options.Add(p);
      
      // The nullable date columns use DateTime? with nullable and array both true, unlike
      // CreateOn.
      DateTimePredicate dtPredFailedPasswordAnswerAttemptWindowStart = new DateTimePredicate(
        /* schemaName */ "dbo",
        /* setName */ "Users",
        /* host type */ typeof(User),
        /* value type */ typeof(System.DateTime?),
        /* property */ "FailedPasswordAnswerAttemptWindowStart",
        /* expr operand */ "FailedPasswordAnswerAttemptWindowStart", 
        /* nullable */ true,
        /* array */ true, 
        /* date kind */ DateTimeKind.Utc);
      dtPredFailedPasswordAnswerAttemptWindowStart.Parent_ = this;
        p = new PredicateMap("dbo", "Users", "FailedPasswordAnswerAttemptWindowStart", "FailedPasswordAnswerAttemptWindowStart", dtPredFailedPasswordAnswerAttemptWindowStart);      	
      _options.Add(p);
      
      NumericPredicate numPredFailedPasswordAttemptCount = new NumericPredicate(
        /* schemaName */ "dbo",
        /* setName */ "Users",
        /* host type */ typeof(User),
        /* value type */ typeof(int?),
        /* property */ "FailedPasswordAttemptCount",
        /* expr operand */ "FailedPasswordAttemptCount", 
        /* nullable */ true,
        /* array */ true, 
        /* string parser */ (v) => { int i; if (int.TryParse(v, out i)) return i; else return (int?)null; });
      numPredFailedPasswordAttemptCount.Parent_ = this;
        p = new PredicateMap("dbo", "Users", "FailedPasswordAttemptCount", "FailedPasswordAttemptCount", numPredFailedPasswordAttemptCount);      	
      _options.Add(p);
      
      DateTimePredicate dtPredFailedPasswordAttemptWindowStart = new DateTimePredicate(
        /* schemaName */ "dbo",
        /* setName */ "Users",
        /* host type */ typeof(User),
        /* value type */ typeof(System.DateTime?),
        /* property */ "FailedPasswordAttemptWindowStart",
        /* expr operand */ "FailedPasswordAttemptWindowStart", 
        /* nullable */ true,
        /* array */ true, 
        /* date kind */ DateTimeKind.Utc);
      dtPredFailedPasswordAttemptWindowStart.Parent_ = this;
        p = new PredicateMap("dbo", "Users", "FailedPasswordAttemptWindowStart", "FailedPasswordAttemptWindowStart", dtPredFailedPasswordAttemptWindowStart);      	
      _options.Add(p);
      
      DateTimePredicate dtPredLastLoginDate = new DateTimePredicate(
        /* schemaName */ "dbo",
        /* setName */ "Users",
        /* host type */ typeof(User),
        /* value type */ typeof(System.DateTime?),
        /* property */ "LastLoginDate",
        /* expr operand */ "LastLoginDate", 
        /* nullable */ true,
        /* array */ true, 
        /* date kind */ DateTimeKind.Utc);
      dtPredLastLoginDate.Parent_ = this;
        p = new PredicateMap("dbo", "Users", "LastLoginDate", "LastLoginDate", dtPredLastLoginDate);      	
      _options.Add(p);
      
      DateTimePredicate dtPredLastPasswordChangedDate = new DateTimePredicate(
        /* schemaName */ "dbo",
        /* setName */ "Users",
        /* host type */ typeof(User),
        /* value type */ typeof(System.DateTime?),
        /* property */ "LastPasswordChangedDate",
        /* expr operand */ "LastPasswordChangedDate", 
        /* nullable */ true,
        /* array */ true, 
        /* date kind */ DateTimeKind.Utc);
      dtPredLastPasswordChangedDate.Parent_ = this;
        p = new PredicateMap("dbo", "Users", "LastPasswordChangedDate", "LastPasswordChangedDate", dtPredLastPasswordChangedDate);      	
      _options.Add(p);
      
      // Member-access entries carry no predicate (null). Their operand ends in "." and matches
      // exactly the leads that IsParentAccess accepts and GetFilter handles, while their option
      // name uses a "Dot" suffix instead of the dot.
      p = new PredicateMap("dbo", "Users", "UserAppMemberDot", "UserAppMember.", null);
      _options.Add(p);      
      
      p = new PredicateMap("dbo", "Users", "UserProfileDot", "UserProfile.", null);
      _options.Add(p);      
      
      p = new PredicateMap("dbo", "Users", "UsersInRoleDot", "UsersInRole.", null);
      _options.Add(p);      
    
      // The sub-expression and negation entries are offered only when this filter is not itself a
      // member filter. A nested filter created by GetFilter passes true and so never lists them.
      if (!MemberOpts) p = new PredicateMap("dbo", "Users", "", "(", null) { Description = "Sub-expression" }; 
      if (!MemberOpts)  _options.Add(p);
      
      if (!MemberOpts) p = new PredicateMap("dbo", "Users", "", "!", null) { Description = "Not" }; 
      if (!MemberOpts)  _options.Add(p);
      
      // The alternate list is used when an operator context applies. For a top-level filter it
      // holds only the "(" entry; for a member filter it stays empty.
      _alterOptions = new List<PredicateMap>();
    
      if (!MemberOpts) p = new PredicateMap("dbo", "Users", "", "(", null) { Description = "Sub-expression" }; 
      if (!MemberOpts)  _alterOptions.Add(p);
      

      // Stores the constructor flag, so later code can tell a member-access filter from a
      // top-level one.
      MemberAccess = MemberOpts;
    }
    
    /// <summary>
    /// Member filter - AspNetMemberRepo.UserAppMember
    /// </summary>
    protected UserAppMemberFilter _UserAppMember
    {
      // Plain pass-through to the backing field. A non-null value is what makes ChainTrans and
      // SqlChainTrans take the UserAppMember branch.
      get
      {
        return __UserAppMember;
      }
      set
      {
        __UserAppMember = value;
      }
    }    
    
    /// <summary>
    /// Member filter - AspNetMemberRepo.UserProfile
    /// </summary>
    protected UserProfileFilter _UserProfile
    {
      // Pass-through to __UserProfile; this member is checked second in both translation methods.
      get
      {
        return __UserProfile;
      }
      set
      {
        __UserProfile = value;
      }
    }    
    
    /// <summary>
    /// Member filter - AspNetMemberRepo.UsersInRole
    /// </summary>
    protected UsersInRoleFilter _UsersInRole
    {
      // Pass-through to __UsersInRole; this member is checked last in both translation methods.
      get
      {
        return __UsersInRole;
      }
      set
      {
        __UsersInRole = value;
      }
    }

    /// <summary>
    /// Create new set expr instance
    /// </summary>
    public override IExpressionNode CreateNew()
    {
      // Creates a fresh top-level filter (MemberOpts false) and copies only EOF. Nested member
      // filters and any other state of this instance are not carried over.
      return new UserFilter() { EOF = EOF };
    }    
    
    /// <summary>
    /// Create new set expr instance
    /// </summary>
    public override FilterExpr CreateNew(bool host)
    {
      // Same as the overload above, but also sets IsHost from the argument.
      return new UserFilter() { IsHost = host, EOF = EOF };
    }    

    /// <summary>
    /// Options
    /// </summary>
    public override List<PredicateMap> Options
    {
      get
      {
        // && binds tighter than ||, so this reads childUop != null || (Uop != null && !IsGroup).
        // For example, with Uop set, IsGroup true and childUop null, the full _options list is
        // returned.
        if (childUop != null || Uop != null && !IsGroup)
          return _alterOptions; 
        else
          return _options;          
      }
    }    
    
    /// <summary>
    /// IsParentAccess
    /// </summary>
    public override bool IsParentAccess(string Lead)
    {
			// Accepts exactly the three operands used by the member-access entries in _options.
			// Any other lead, including a name without its trailing dot, returns false.
			return  
        Lead == "UserAppMember." ||
        Lead == "UserProfile." ||
        Lead == "UsersInRole.";
    }    

    /// <summary>
    /// GetFilter
    /// </summary>
    public override IExpressionNode GetFilter(string Lead)
    {
      // Each matching lead lazily creates its nested filter, links it back through OutterExpr, and
      // caches it in the backing field. A second call with the same lead returns the same
      // instance, together with any state it has built up.
      switch (Lead)
      {
        case "UserAppMember.":        
        if (_UserAppMember == null)
        {
          // true marks the nested filter as member access. As a result, its own option list omits
          // "(" and "!", and its alternate list is empty.
          _UserAppMember =  new UserAppMemberFilter(true);
          _UserAppMember.OutterExpr = this;
        }
        return _UserAppMember;
          
        case "UserProfile.":        
        if (_UserProfile == null)
        {
          _UserProfile =  new UserProfileFilter(true);
          _UserProfile.OutterExpr = this;
        }
        return _UserProfile;
          
        case "UsersInRole.":        
        if (_UsersInRole == null)
        {
          _UsersInRole =  new UsersInRoleFilter(true);
          _UsersInRole.OutterExpr = this;
        }
        return _UsersInRole;          
      }
      // Unknown leads, including null, fall through the switch and return null.
      return null;
    }    

    #region Lingual Transformation

    /// <summary>
    /// Transform query
    /// </summary>
    public override Expression ChainTrans(Expression d, Expression p, bool translatestr, out string strexpr)
    {
      // The nested filters are checked in the order UserAppMember, UserProfile, UsersInRole, and
      // only the first non-null one is translated. With none set, the call goes to
      // base.ChainTrans. Each branch builds source.Any(x => nestedFilter(x)), where source is the
      // member collection.
      MemberExpression parentExpr;
      bool isQueryable;
      string pStr;
      
      Expression expr;
      ParameterExpression argExpr;
      LambdaExpression lambdaExpr;
      Expression leftExpr;
    
      // UserAppMember

      if (this._UserAppMember != null)
      {
        // When p is given, the Any source becomes p's UserAppMemberEnum member rather than d's.
        if (p != null)
        p = Expression.PropertyOrField(p, "UserAppMemberEnum");
        // d's member is always resolved, because its type decides below whether Enumerable or
        // Queryable Any is used, even when p supplies the source.
        parentExpr = Expression.PropertyOrField(d, "UserAppMemberEnum");
        // Matches only an interface whose Name is exactly "IQueryable", which is the non-generic
        // one that IQueryable<T> extends. For example, a List<UserAppMember> property has no such
        // interface, so the Enumerable path is taken.
        isQueryable = 
          parentExpr.Type.GetInterfaces()
          .Where(t => t.Name == "IQueryable")
          .Any();
        
        // A fresh parameter for one element of the collection, which becomes the argument of the
        // inner lambda.
        argExpr = Expression.Parameter(typeof(UserAppMember), "x");
        // The nested filter builds its predicate body over x. It gets null for its own p, and its
        // text form comes back in pStr.
        expr = 
          this._UserAppMember.Output(argExpr, null, translatestr, out pStr);
          
        // The lambda's Type is Func<UserAppMember, bool>. That fits Enumerable.Any directly, and
        // Expression.Call quotes it automatically where Queryable.Any expects an Expression<>.
        lambdaExpr = 
          Expression.Lambda<Func<UserAppMember, bool>>(expr, new ParameterExpression[] { argExpr });;
        
        // Chooses the already-rewritten p when it was supplied, and otherwise d.UserAppMemberEnum.
        leftExpr = p == null ? (Expression)parentExpr : p;
        
        MethodInfo anyMethod;
        
        if (!isQueryable)
        {
          // Enumerable has a one-argument Any and a two-argument Any taking Func<,>; only the
          // latter passes this test. Single throws if zero or several methods match.
          anyMethod = 
            typeof(Enumerable).GetMethods().Single
            ( m => 
              m.Name == "Any" 
              && m.GetParameters().Length == 2
              && m.IsGenericMethod
              && m.GetParameters()[0].ParameterType.IsGenericType
              && m.GetParameters()[1].ParameterType.IsGenericType
              && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition()
                == typeof(IEnumerable<>)
              && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition()
                == typeof(Func<,>)
            ); 
          
          // Closes the generic method over the element type, so its parameters become
          // IEnumerable<UserAppMember> and Func<UserAppMember, bool>.
          anyMethod = anyMethod.MakeGenericMethod
            ( typeof(UserAppMember) );
        }
        else 
        {
          // Selects Queryable.Any(IQueryable<T>, Expression<...>), the overload that keeps the
          // predicate as an expression tree for a query provider.
          anyMethod = 
            typeof(Queryable).GetMethods().Single
            ( m => 
              m.Name == "Any" 
              && m.GetParameters().Length == 2
              && m.IsGenericMethod
              && m.GetParameters()[0].ParameterType.IsGenericType
              && m.GetParameters()[1].ParameterType.IsGenericType
              && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition()
                == typeof(IQueryable<>)
              && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition()
                == typeof(Expression<>)
            ); 
          
          // Queryable.Any takes one type argument.
          anyMethod = anyMethod.MakeGenericMethod
            ( typeof(UserAppMember) );
        }
        
        // Static call, so the instance argument is null. The source and lambda are passed in the
        // order the Any signature requires.
        MethodCallExpression rtExpr = Expression.Call
        ( null,
          anyMethod,
          new Expression[] { leftExpr, lambdaExpr }
        );
        
        // The text form wraps the nested filter's text with the member's translated name, using
        // the MemberAccessFmt resource. When translatestr is false, strexpr is an empty string.
        strexpr = translatestr ? String.Format(GarreLix.RDB.Data.AspNetMember.Resources.StringResources.MemberAccessFmt, LexicContext.TranslateResource("UserAppMember"), pStr) : "";
        return rtExpr;        
      }
      else

      // UserProfile

      if (this._UserProfile != null)
      {
        // Same construction as the UserAppMember branch, using the UserProfileEnum member and the
        // UserProfile element type. This branch runs only when _UserAppMember is null.
        if (p != null)
        p = Expression.PropertyOrField(p, "UserProfileEnum");
        parentExpr = Expression.PropertyOrField(d, "UserProfileEnum");
        isQueryable = 
          parentExpr.Type.GetInterfaces()
          .Where(t => t.Name == "IQueryable")
          .Any();
        
        argExpr = Expression.Parameter(typeof(UserProfile), "x");
        expr = 
          this._UserProfile.Output(argExpr, null, translatestr, out pStr);
          
        lambdaExpr = 
          Expression.Lambda<Func<UserProfile, bool>>(expr, new ParameterExpression[] { argExpr });;
        
        leftExpr = p == null ? (Expression)parentExpr : p;
        
        MethodInfo anyMethod;
        
        if (!isQueryable)
        {
          anyMethod = 
            typeof(Enumerable).GetMethods().Single
            ( m => 
              m.Name == "Any" 
              && m.GetParameters().Length == 2
              && m.IsGenericMethod
              && m.GetParameters()[0].ParameterType.IsGenericType
              && m.GetParameters()[1].ParameterType.IsGenericType
              && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition()
                == typeof(IEnumerable<>)
              && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition()
                == typeof(Func<,>)
            ); 
          
          anyMethod = anyMethod.MakeGenericMethod
            ( typeof(UserProfile) );
        }
        else 
        {
          anyMethod = 
            typeof(Queryable).GetMethods().Single
            ( m => 
              m.Name == "Any" 
              && m.GetParameters().Length == 2
              && m.IsGenericMethod
              && m.GetParameters()[0].ParameterType.IsGenericType
              && m.GetParameters()[1].ParameterType.IsGenericType
              && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition()
                == typeof(IQueryable<>)
              && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition()
                == typeof(Expression<>)
            ); 
          
          anyMethod = anyMethod.MakeGenericMethod
            ( typeof(UserProfile) );
        }
        
        MethodCallExpression rtExpr = Expression.Call
        ( null,
          anyMethod,
          new Expression[] { leftExpr, lambdaExpr }
        );
        
        // Text form for the UserProfile branch, built from the translated member name and the
        // nested filter's pStr.
        strexpr = translatestr ? String.Format(GarreLix.RDB.Data.AspNetMember.Resources.StringResources.MemberAccessFmt, LexicContext.TranslateResource("UserProfile"), pStr) : "";
        return rtExpr;        
      }
      else

      // UsersInRole

      if (this._UsersInRole != null)
      {
        // Same construction again, using the UsersInRoleEnum member and the UsersInRole element
        // type. It is reached only when both earlier members are null.
        if (p != null)
        p = Expression.PropertyOrField(p, "UsersInRoleEnum");
        parentExpr = Expression.PropertyOrField(d, "UsersInRoleEnum");
        isQueryable = 
          parentExpr.Type.GetInterfaces()
          .Where(t => t.Name == "IQueryable")
          .Any();
        
        argExpr = Expression.Parameter(typeof(UsersInRole), "x");
        expr = 
          this._UsersInRole.Output(argExpr, null, translatestr, out pStr);
          
        lambdaExpr = 
          Expression.Lambda<Func<UsersInRole, bool>>(expr, new ParameterExpression[] { argExpr });;
        
        leftExpr = p == null ? (Expression)parentExpr : p;
        
        MethodInfo anyMethod;
        
        if (!isQueryable)
        {
          anyMethod = 
            typeof(Enumerable).GetMethods().Single
            ( m => 
              m.Name == "Any" 
              && m.GetParameters().Length == 2
              && m.IsGenericMethod
              && m.GetParameters()[0].ParameterType.IsGenericType
              && m.GetParameters()[1].ParameterType.IsGenericType
              && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition()
                == typeof(IEnumerable<>)
              && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition()
                == typeof(Func<,>)
            ); 
          
          anyMethod = anyMethod.MakeGenericMethod
            ( typeof(UsersInRole) );
        }
        else 
        {
          anyMethod = 
            typeof(Queryable).GetMethods().Single
            ( m => 
              m.Name == "Any" 
              && m.GetParameters().Length == 2
              && m.IsGenericMethod
              && m.GetParameters()[0].ParameterType.IsGenericType
              && m.GetParameters()[1].ParameterType.IsGenericType
              && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition()
                == typeof(IQueryable<>)
              && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition()
                == typeof(Expression<>)
            ); 
          
          anyMethod = anyMethod.MakeGenericMethod
            ( typeof(UsersInRole) );
        }
        
        MethodCallExpression rtExpr = Expression.Call
        ( null,
          anyMethod,
          new Expression[] { leftExpr, lambdaExpr }
        );
        
        strexpr = translatestr ? String.Format(GarreLix.RDB.Data.AspNetMember.Resources.StringResources.MemberAccessFmt, LexicContext.TranslateResource("UsersInRole"), pStr) : "";
        // Returned only when this last branch ran; with no member filter set, the trailing else
        // delegates to the base class.
        return rtExpr;        
      }
      else
      return base.ChainTrans(d, p, translatestr, out strexpr);
    }

    #endregion    
    
    #region Sql Transformation

    /// <summary>
    /// Traditional DB operations support
    /// </summary>
    public override void SqlChainTrans(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, 
      object entity, bool translatestr, out string expr)
    {      
      // Selects the member in the same order as ChainTrans. For the chosen member it finds or adds
      // a join node in the SetRefTree, makes that node current, and lets the nested filter write
      // SQL under the node's path. It then restores the previous current node. With no member
      // filter set, the work goes to base.SqlChainTrans.
      UserRepoBase setrepo;      
      User host;
      SetRefInfo currrefinfo, parentssetref;
    
      // UserAppMember

      if (this._UserAppMember != null)
      {
        // Any member join marks the tree as needing unique results.
        joins.UniqueRequired = true;
        // The repository comes from the current DB context cast to AspNetMemberRepoBase, and is
        // attached to the join node as its SetRef below.
        setrepo = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateUserRepo();
        host = (entity as User);
        
        // When the entity passed in is a User, its UserAppMembers collection is cleared. A null
        // entity, or one of another type, skips this step.
        if (host != null)
        {
          host.UserAppMembers = null;
        }
        
        // With no current node, the join is looked up among the tree roots; otherwise it is looked
        // up among the current node's children. The same member can therefore appear once per
        // level.
        if (joins.CurrentRef == null)
        {
          // Join nodes are keyed by MemberRef. SingleOrDefault returns null when no node exists
          // yet, and throws if the level already holds two nodes with this key.
          currrefinfo = joins.RefRoots.Where
            ( d => d.MemberRef == "_UserAppMember_")
            .SingleOrDefault();
          
          if (currrefinfo == null)
          {
            // Describes the link from Users (key ID) to UserAppMembers (key UserID), with both
            // schema paths mapped through rspecs.
            currrefinfo = new SetRefInfo()
            {
              JointSetPath_ = rspecs.mapSchema("dbo"),
              JointSetName_ = "UserAppMembers",
              JointKeys_ = new string[] { "UserID" },
              CurrSetPath_ = rspecs.mapSchema("dbo"),
              CurrSetName_ = "Users",
              CurrKeys_ = new string[] { "ID" },
              MemberRef = "_UserAppMember_"
            };

            // A root node has no parent, so ParentRef is left unset here, unlike in the child case
            // below.
            joins.RefRoots.Add(currrefinfo);
          }
        }
        else
        {
          currrefinfo = joins.CurrentRef.ChildRefs.Where
            ( d => d.MemberRef == "_UserAppMember_")
            .SingleOrDefault();
          
          if (currrefinfo == null)
          {
            currrefinfo = new SetRefInfo()
            {
              JointSetPath_ = rspecs.mapSchema("dbo"),
              JointSetName_ = "UserAppMembers",
              JointKeys_ = new string[] { "UserID" },
              CurrSetPath_ = rspecs.mapSchema("dbo"),
              CurrSetName_ = "Users",
              CurrKeys_ = new string[] { "ID" },
              MemberRef = "_UserAppMember_"
            };

            // A new child is attached in both directions: it is added to the parent's ChildRefs,
            // and its ParentRef points back to the parent.
            joins.CurrentRef.ChildRefs.Add(currrefinfo);
            currrefinfo.ParentRef = joins.CurrentRef;
          }
        }
        
        // Saves the outer node so it can be restored once the nested filter has written its SQL.
        parentssetref = joins.CurrentRef;
        joins.CurrentRef = currrefinfo;
        currrefinfo.SetRef = setrepo;
        // The nested filter's column references are prefixed with this node's path, joined by "_"
        // and ending in a dot. PathAppended records that this prefix has been applied.
        sqlexpr.CurrentPath = currrefinfo.GetRefPath("_") + ".";
        sqlexpr.PathAppended = true;
        
        // Passes null as the entity, so the nested filter works against the join rather than
        // against the host object.
        this._UserAppMember.ToSql
          (cntx, rspecs, sqlexpr, joins, null, translatestr, out expr);

        // Wraps the nested SQL text with the translated member name. When translatestr is false,
        // expr is set to an empty string.
        expr = translatestr ? String.Format(GarreLix.RDB.Data.AspNetMember.Resources.StringResources.MemberAccessFmt, LexicContext.TranslateResource("UserAppMember"), expr) : "";        
        
        // Restores the outer node, so later predicates at this level resolve against it. There is
        // no try/finally, so an exception from ToSql leaves the member node current.
        joins.CurrentRef = parentssetref;
      }
      else

      // UserProfile

      if (this._UserProfile != null)
      {
        // UserProfile branch, reached only when _UserAppMember is null. It follows the same steps,
        // with key "_UserProfile_", the UserProfiles set and the UserProfiles collection.
        joins.UniqueRequired = true;
        setrepo = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateUserRepo();
        host = (entity as User);
        
        if (host != null)
        {
          host.UserProfiles = null;
        }
        
        if (joins.CurrentRef == null)
        {
          currrefinfo = joins.RefRoots.Where
            ( d => d.MemberRef == "_UserProfile_")
            .SingleOrDefault();
          
          if (currrefinfo == null)
          {
            currrefinfo = new SetRefInfo()
            {
              JointSetPath_ = rspecs.mapSchema("dbo"),
              JointSetName_ = "UserProfiles",
              JointKeys_ = new string[] { "UserID" },
              CurrSetPath_ = rspecs.mapSchema("dbo"),
              CurrSetName_ = "Users",
              CurrKeys_ = new string[] { "ID" },
              MemberRef = "_UserProfile_"
            };

            joins.RefRoots.Add(currrefinfo);
          }
        }
        else
        {
          currrefinfo = joins.CurrentRef.ChildRefs.Where
            ( d => d.MemberRef == "_UserProfile_")
            .SingleOrDefault();
          
          if (currrefinfo == null)
          {
            currrefinfo = new SetRefInfo()
            {
              JointSetPath_ = rspecs.mapSchema("dbo"),
              JointSetName_ = "UserProfiles",
              JointKeys_ = new string[] { "UserID" },
              CurrSetPath_ = rspecs.mapSchema("dbo"),
              CurrSetName_ = "Users",
              CurrKeys_ = new string[] { "ID" },
              MemberRef = "_UserProfile_"
            };

            joins.CurrentRef.ChildRefs.Add(currrefinfo);
            currrefinfo.ParentRef = joins.CurrentRef;
          }
        }
        
        parentssetref = joins.CurrentRef;
        joins.CurrentRef = currrefinfo;
        currrefinfo.SetRef = setrepo;
        sqlexpr.CurrentPath = currrefinfo.GetRefPath("_") + ".";
        sqlexpr.PathAppended = true;
        
        this._UserProfile.ToSql
          (cntx, rspecs, sqlexpr, joins, null, translatestr, out expr);

        // Text wrapping for the UserProfile branch, using the same resource format.
        expr = translatestr ? String.Format(GarreLix.RDB.Data.AspNetMember.Resources.StringResources.MemberAccessFmt, LexicContext.TranslateResource("UserProfile"), expr) : "";        
        
        joins.CurrentRef = parentssetref;
      }
      else

      // UsersInRole

      if (this._UsersInRole != null)
      {
        // UsersInRole branch, reached only when both earlier members are null. It follows the same
        // steps, with key "_UsersInRole_" and the UsersInRoles set.
        joins.UniqueRequired = true;
        setrepo = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateUserRepo();
        host = (entity as User);
        
        if (host != null)
        {
          host.UsersInRoles = null;
        }
        
        if (joins.CurrentRef == null)
        {
          currrefinfo = joins.RefRoots.Where
            ( d => d.MemberRef == "_UsersInRole_")
            .SingleOrDefault();
          
          if (currrefinfo == null)
          {
            currrefinfo = new SetRefInfo()
            {
              JointSetPath_ = rspecs.mapSchema("dbo"),
              JointSetName_ = "UsersInRoles",
              JointKeys_ = new string[] { "UserID" },
              CurrSetPath_ = rspecs.mapSchema("dbo"),
              CurrSetName_ = "Users",
              CurrKeys_ = new string[] { "ID" },
              MemberRef = "_UsersInRole_"
            };

            joins.RefRoots.Add(currrefinfo);
          }
        }
        else
        {
          currrefinfo = joins.CurrentRef.ChildRefs.Where
            ( d => d.MemberRef == "_UsersInRole_")
            .SingleOrDefault();
          
          if (currrefinfo == null)
          {
            currrefinfo = new SetRefInfo()
            {
              JointSetPath_ = rspecs.mapSchema("dbo"),
              JointSetName_ = "UsersInRoles",
              JointKeys_ = new string[] { "UserID" },
              CurrSetPath_ = rspecs.mapSchema("dbo"),
              CurrSetName_ = "Users",
              CurrKeys_ = new string[] { "ID" },
              MemberRef = "_UsersInRole_"
            };

            joins.CurrentRef.ChildRefs.Add(currrefinfo);
            currrefinfo.ParentRef = joins.CurrentRef;
          }
        }
        
        parentssetref = joins.CurrentRef;
        joins.CurrentRef = currrefinfo;
        currrefinfo.SetRef = setrepo;
        sqlexpr.CurrentPath = currrefinfo.GetRefPath("_") + ".";
        sqlexpr.PathAppended = true;
        
        this._UsersInRole.ToSql
          (cntx, rspecs, sqlexpr, joins, null, translatestr, out expr);

        expr = translatestr ? String.Format(GarreLix.RDB.Data.AspNetMember.Resources.StringResources.MemberAccessFmt, LexicContext.TranslateResource("UsersInRole"), expr) : "";        
        
        // Restores the outer node; with no member filter set at all, the trailing else hands the
        // whole call to the base class.
        joins.CurrentRef = parentssetref;
      }
      else
            
      base.SqlChainTrans(cntx, rspecs, sqlexpr, joins, entity, translatestr, out expr);
    }        
    #endregion    
  }
}
