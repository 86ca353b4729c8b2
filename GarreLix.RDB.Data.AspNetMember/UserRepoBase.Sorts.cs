/*
 * Builds the ordering for user records from a chain of sort nodes. There is one node for each
 * Users column, plus a CurrTableSort that hands its work to a column node. A column node can apply
 * its ordering to an in-memory sequence or to a LINQ query, using a property-access lambda over T,
 * or it can write an ORDER BY fragment into SQL text. Nodes pass one lambda parameter along
 * through Provider.p, so every key in a chain refers to the same element. UpdateQuery walks from a
 * node to its CurrThenBy, so the first key becomes OrderBy and each later key becomes ThenBy on
 * the ordering before it. loadOptions gives each column node the list of other column nodes that
 * may follow it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.AspNetMember
{
	public abstract partial class UserRepoBase : IJointSet
	{
		#region IFilterSort List/Value/Element

		/// <summary>
		/// Orders by the ID column, read from each element as a string key. Every column node below
		/// has this same shape and differs only in the column literal, the key type and the
		/// nullability flags passed to its constructor.
		/// </summary>
		public class IDSort : SortNode
		{
			/// <summary>
			/// Sets no flags, so IsNullable and IsNullWrapped keep whatever values SortNode gives a
			/// new instance.
			/// </summary>
			public IDSort()
			{ }

			/// <summary>
			/// Returns a new ID node built with the parameterless constructor. Nothing from this
			/// instance, such as Ascending, Provider or a chosen then-by, is copied to it here.
			/// </summary>
			public override SortNode CreateNode()
			{
				return new IDSort();
			}

			/// <summary>
			/// Name and Property both hold the column name. The lambdas and the SQL text below
			/// repeat the same literal, so renaming the column means changing every occurrence in
			/// this class together.
			/// </summary>
			public override string Name { get { return "ID"; } }
			public override string Property { get { return "ID"; } }
			/// <summary>
			/// Column nodes do not link forward through Next: the getter returns null and the
			/// setter discards the value. A chain continues through CurrThenBy instead.
			/// </summary>
			public override SortNode Next { get { return null; } set { } }


			/// <summary>
			/// Applies this key and then recurses into the then-by chosen on this node. Starting
			/// from an unordered sequence, a chain ID then Username then Email becomes
			/// OrderBy(ID).ThenBy(Username).ThenBy(Email).
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				// Append always returns this node in next and true in Suc, so the test below
				// depends only on whether a then-by has been chosen.
				this.Append<T>(ref Enum, out next, out Suc);

				// Suc is overwritten by the recursive call, so the caller sees the outcome of the
				// deepest node reached. The recursion stops at the first node whose CurrThenBy is
				// null.
				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}


			/// <summary>
			/// Passes a null direction, so the node's own Ascending flag decides.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				this.Append<T>(ref Enum, default(Nullable<bool>), out next, out Suc);
			}


			/// <summary>
			/// Adds ID as a sort key to Enum. The runtime type of Enum decides whether the
			/// expression-tree form or the delegate form is used, and whether ID becomes the first
			/// key or a following one.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum,
								Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				// Suc is not set to false anywhere in this method. A path either completes or
				// throws.
				Suc = true;
				// Returning this node lets UpdateQuery read this node's CurrThenBy.
				next = this;
				// An explicit Asc overrides Ascending for this call only. Asc false on a node with
				// Ascending true sorts descending, and Asc null falls back to the property.
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;
				Expression<Func<T, string>>	pred;

				// Reuses the parameter that another node stored in Provider.p, so all keys in one
				// chain bind to the same element. If none is stored, a new parameter of type T
				// named d is created.
				ParameterExpression		p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;

				// With no accessor the key is d.ID, read off the element itself. With an accessor,
				// ID is read off whatever object the accessor expression yields. That expression
				// has to be built on p, because p is the lambda's only parameter. The as-cast
				// gives null unless ID has exactly type string, and Compile below then throws.
				if (Provider.Accessor == null)
					pred = Expression.Lambda(Expression.PropertyOrField(p, "ID"), p) as Expression<Func<T, string>>;
				else
					pred = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "ID"), p) as Expression<Func<T, string>>;

				// The compiled delegate serves the in-memory branches. The queryable branches pass
				// the expression tree instead, so a LINQ provider can translate it.
				Func<T, string> pred0 = pred.Compile();

				// IOrderedQueryable is tested first because every IOrderedQueryable is also an
				// IQueryable. Testing them the other way round would restart the ordering with
				// OrderBy and drop the earlier keys.
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					// An unordered queryable starts a new ordering. The result is an
					// IOrderedQueryable, so the next node in the chain takes the ThenBy branch
					// above.
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					// On an already ordered in-memory sequence, ThenBy keeps the earlier keys and
					// uses ID only to break ties. Ordering is deferred, so the delegate runs when
					// Enum is enumerated.
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					// On a plain sequence such as a List of T, OrderBy starts the ordering with ID
					// as the primary key. Ascending, Comparer<string>.Default places a null ID
					// before any text.
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Works like the overload above, except the caller supplies the parameter p and the
			/// expression cac that yields the object holding ID. p is also recorded for later
			/// calls.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				// As in the other overload, Suc is always true and next is always this node.
				Suc = true;
				next = this;
				// The direction rule is unchanged: Asc when it is given, otherwise Ascending.
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;

				// Stores p on this node's Provider, so a later call through the shorter Append
				// reuses it instead of creating a fresh d parameter.
				Provider.p = p;
				// cac must be an expression over p whose type has a string member named ID.
				// Otherwise the as-cast yields null and Compile throws, and a missing member makes
				// PropertyOrField throw ArgumentException.
				Expression<Func<T, string>>	pred = 
					Expression.Lambda(Expression.PropertyOrField(cac, "ID"), p) as Expression<Func<T, string>>;

				Func<T, string> pred0 = pred.Compile();

				// The four-way dispatch matches the overload above. ThenBy is used when Enum
				// already carries an ordering and OrderBy otherwise; the expression form goes to
				// queryables and the delegate form to in-memory sequences.
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Writes this key into the SQL ORDER BY text instead of into a LINQ sequence. Only
			/// Ascending decides ASC or DESC here, because there is no Asc argument. cntx and joins
			/// are not read.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// A comma is added only when an earlier key has already been written. With
				// OrderExpr empty the fragment starts with the column itself; after one key it
				// starts with ", ".
				string delimiter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

				// If no join path has been appended, the column is qualified by the mapped schema
				// and the quoted Users table. Otherwise CurrentPath supplies the qualifier. For
				// example, with [ and ] as the quote strings, a path P and Ascending false, the
				// second branch appends P + "[ID] DESC".
				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delimiter + rspecs.mapSchema("dbo") +
												rspecs._elq + "Users" + rspecs._erq + "." +
												rspecs._elq + "ID" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
				else
					sqlexpr.OrderExpr.Append(delimiter + sqlexpr.CurrentPath + rspecs._elq + "ID" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
			}


			/// <summary>
			/// Fills _thenBys with the nodes that may follow ID in a chain.
			/// </summary>
			protected override void loadOptions()
			{
				// Each of the other twenty column nodes in this file, newly created. The string
				// columns that may be null get one flag and the int? and DateTime? columns get
				// two. ID itself is not offered as its own next key.
				List<SortNode>	ff = new List<SortNode>(new SortNode[]
						{
							new UsernameSort(),
							new PasswordSort(),
							new PasswordFormatSort(),
							new PasswordQuestionSort(true),
							new PasswordAnswerSort(true),
							new FirstNameSort(true),
							new LastNameSort(true),
							new CreateOnSort(),
							new IsAnonymousSort(),
							new IsApprovedSort(),
							new PasswordSaltSort(),
							new StatusSort(),
							new EmailSort(true),
							new TimeZoneSort(true, true),
							new FailedPasswordAnswerAttemptCountSort(true, true),
							new FailedPasswordAnswerAttemptWindowStartSort(true, true),
							new FailedPasswordAttemptCountSort(true, true),
							new FailedPasswordAttemptWindowStartSort(true, true),
							new LastLoginDateSort(true, true),
							new LastPasswordChangedDateSort(true, true)
						});

				// Inside a nested chain, the options are marked as nested too, and a
				// CurrTableSortBase node taken from PrevBy's options is offered as well.
				if (!IsTopChain)
				{
					foreach (SortNode currSN in ff)
					{
						// Passes the non-top flag down, so each option's own loadOptions also
						// takes this branch when it runs.
						currSN.IsTopChain = false;
					}

					// A nested node with no PrevBy gets only the twenty column options.
					if (PrevBy != null)
					{
						foreach (SortNode currSN in PrevBy.ThenBys)
						{
							// Only the first CurrTableSortBase found is added and the loop then
							// breaks, so at most one is appended, giving at most twenty-one
							// options.
							if (currSN is CurrTableSortBase)
							{
								// The instance already held in PrevBy.ThenBys is added, not a
								// copy, so both option arrays share that node.
								ff.Add(currSN);
								break;
							}
						}
					}
				}

				// The options are fixed into an array; the working list is not kept.
				_thenBys = ff.ToArray();
			}
		}

		/// <summary>
		/// Orders by Username as a string key. It follows the ID node's rules for parameter
		/// sharing, the four-way dispatch and the SQL text.
		/// </summary>
		public class UsernameSort : SortNode
		{
			/// <summary>
			/// Has only a parameterless constructor, so this node is never flagged nullable, unlike
			/// the PasswordQuestion or Email nodes.
			/// </summary>
			public UsernameSort()
			{ }

			/// <summary>
			/// Returns a new Username node. This method does not carry over the Ascending or
			/// Provider state of this instance.
			/// </summary>
			public override SortNode CreateNode()
			{
				return new UsernameSort();
			}

			/// <summary>
			/// The column literal here is shared with Property, both lambdas and both SQL branches.
			/// </summary>
			public override string Name { get { return "Username"; } }
			public override string Property { get { return "Username"; } }
			/// <summary>
			/// A leaf node: Next reads as null and ignores writes.
			/// </summary>
			public override SortNode Next { get { return null; } set { } }


			/// <summary>
			/// Orders by Username, then hands on to this node's CurrThenBy if one is set and Suc is
			/// still true.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				// next comes back as this node, so it is never null and needs no null test, unlike
				// in CurrTableSort.
				this.Append<T>(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}


			/// <summary>
			/// A null Asc leaves the direction to the Ascending property.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				this.Append<T>(ref Enum, default(Nullable<bool>), out next, out Suc);
			}


			/// <summary>
			/// Builds d =&gt; d.Username, or accessor.Username when Provider.Accessor is set, and
			/// applies it as the first key or a following key.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum,
								Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				// Asc true forces ascending for this call even when Ascending is false.
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;
				Expression<Func<T, string>>	pred;

				// When an earlier node has already stored a parameter in Provider.p, the same
				// ParameterExpression is used, which keeps every lambda in the query bound to one
				// element.
				ParameterExpression		p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;

				// Username must be a member of type string on T or on the accessor's type. Any
				// other type turns the as-cast into null and makes Compile throw.
				if (Provider.Accessor == null)
					pred = Expression.Lambda(Expression.PropertyOrField(p, "Username"), p) as Expression<Func<T, string>>;
				else
					pred = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "Username"), p) as Expression<Func<T, string>>;

				// This delegate is used only by the two IEnumerable branches below.
				Func<T, string> pred0 = pred.Compile();

				// An ordered queryable gets Username as a secondary key. After OrderBy(ID), users
				// with equal IDs are then ranked by Username.
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					// The first key on a queryable, which turns Enum into an IOrderedQueryable for
					// the next node.
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					// Enumerable ordering is stable, so records that are equal on every key so
					// far, Username included, keep their input order.
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					// Starts the ordering of a plain sequence. Ascending, "alice" comes before
					// "bob" and a null Username comes before both.
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// For this call, the caller's parameter p and member source cac take the place of
			/// Provider.p and Provider.Accessor.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;

				// Recorded so that a later shorter Append on this node reuses p.
				Provider.p = p;
				// Builds cac.Username with p as the lambda's parameter. cac must therefore be an
				// expression over p.
				Expression<Func<T, string>>	pred = 
					Expression.Lambda(Expression.PropertyOrField(cac, "Username"), p) as Expression<Func<T, string>>;

				Func<T, string> pred0 = pred.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// The SQL form of the Username key, using Ascending only.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// A comma is written only when OrderExpr already holds a key.
				string delimiter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

				// When PathAppended is false, the column is qualified with the mapped schema and
				// the Users table; when it is true, CurrentPath is used as the prefix instead.
				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delimiter + rspecs.mapSchema("dbo") +
												rspecs._elq + "Users" + rspecs._erq + "." +
												rspecs._elq + "Username" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
				else
					sqlexpr.OrderExpr.Append(delimiter + sqlexpr.CurrentPath + rspecs._elq + "Username" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
			}


			/// <summary>
			/// The options after Username are the other twenty column nodes, ID first.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode>	ff = new List<SortNode>(new SortNode[]
						{
							new IDSort(),
							new PasswordSort(),
							new PasswordFormatSort(),
							new PasswordQuestionSort(true),
							new PasswordAnswerSort(true),
							new FirstNameSort(true),
							new LastNameSort(true),
							new CreateOnSort(),
							new IsAnonymousSort(),
							new IsApprovedSort(),
							new PasswordSaltSort(),
							new StatusSort(),
							new EmailSort(true),
							new TimeZoneSort(true, true),
							new FailedPasswordAnswerAttemptCountSort(true, true),
							new FailedPasswordAnswerAttemptWindowStartSort(true, true),
							new FailedPasswordAttemptCountSort(true, true),
							new FailedPasswordAttemptWindowStartSort(true, true),
							new LastLoginDateSort(true, true),
							new LastPasswordChangedDateSort(true, true)
						});

				// Nested-chain handling, the same as on the ID node: mark the options nested, then
				// borrow one current-table node from PrevBy.
				if (!IsTopChain)
				{
					foreach (SortNode currSN in ff)
					{
						currSN.IsTopChain = false;
					}

					if (PrevBy != null)
					{
						foreach (SortNode currSN in PrevBy.ThenBys)
						{
							// Stops at the first CurrTableSortBase in PrevBy's options.
							if (currSN is CurrTableSortBase)
							{
								ff.Add(currSN);
								break;
							}
						}
					}
				}

				// Stores the options array that this node's then-by choices are drawn from.
				_thenBys = ff.ToArray();
			}
		}

		/// <summary>
		/// Orders by the Password column as a string key, with the same rules for building,
		/// dispatching and SQL output as the nodes above.
		/// </summary>
		public class PasswordSort : SortNode
		{
			public PasswordSort()
			{ }

			/// <summary>
			/// Returns a new Password node; this method copies no state across.
			/// </summary>
			public override SortNode CreateNode()
			{
				return new PasswordSort();
			}

			/// <summary>
			/// The Password literal drives the lambdas and the SQL column name.
			/// </summary>
			public override string Name { get { return "Password"; } }
			public override string Property { get { return "Password"; } }
			/// <summary>
			/// Leaf node: Next is always null and the setter has no effect.
			/// </summary>
			public override SortNode Next { get { return null; } set { } }


			/// <summary>
			/// Applies the Password key, then continues with CurrThenBy while Suc is true.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				this.Append<T>(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}


			/// <summary>
			/// A null direction means Ascending decides.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				this.Append<T>(ref Enum, default(Nullable<bool>), out next, out Suc);
			}


			/// <summary>
			/// Creates or reuses the lambda parameter, builds the Password key and appends it to
			/// Enum.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum,
								Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				// dir is Asc.Value when Asc is given, otherwise Ascending.
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;
				Expression<Func<T, string>>	pred;

				// The parameter stored in Provider.p is taken in preference to a new d, so this
				// key shares the chain's element variable.
				ParameterExpression		p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;

				// The lambda's declared result type is string, so the Password member must be
				// exactly a string for the as-cast to succeed.
				if (Provider.Accessor == null)
					pred = Expression.Lambda(Expression.PropertyOrField(p, "Password"), p) as Expression<Func<T, string>>;
				else
					pred = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "Password"), p) as Expression<Func<T, string>>;

				// The compiled form is needed only when Enum is an in-memory sequence.
				Func<T, string> pred0 = pred.Compile();

				// Already ordered as a queryable: add Password as a ThenBy key so earlier keys
				// stay primary.
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					// Unordered queryable: Password becomes the primary key.
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					// Ordered in-memory sequence: Password only breaks ties left by earlier keys.
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					// Plain sequence: Password becomes the primary in-memory key, with null values
					// first when ascending.
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Applies Password through the caller's p and cac instead of through
			/// Provider.Accessor.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;

				// Saving p here makes later lambdas on this node use the same parameter.
				Provider.p = p;
				// cac must yield an object with a string Password member and must be expressed in
				// terms of p.
				Expression<Func<T, string>>	pred = 
					Expression.Lambda(Expression.PropertyOrField(cac, "Password"), p) as Expression<Func<T, string>>;

				Func<T, string> pred0 = pred.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Adds Password to the SQL ORDER BY with ASC or DESC taken from Ascending.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// Example: if OrderExpr already holds one key, the text added here begins with ",
				// ".
				string delimiter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

				// Qualified by the schema and Users table unless a join path has already been
				// appended, in which case CurrentPath qualifies it.
				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delimiter + rspecs.mapSchema("dbo") +
												rspecs._elq + "Users" + rspecs._erq + "." +
												rspecs._elq + "Password" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
				else
					sqlexpr.OrderExpr.Append(delimiter + sqlexpr.CurrentPath + rspecs._elq + "Password" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
			}


			/// <summary>
			/// Lists the twenty column nodes other than Password as possible next keys.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode>	ff = new List<SortNode>(new SortNode[]
						{
							new IDSort(),
							new UsernameSort(),
							new PasswordFormatSort(),
							new PasswordQuestionSort(true),
							new PasswordAnswerSort(true),
							new FirstNameSort(true),
							new LastNameSort(true),
							new CreateOnSort(),
							new IsAnonymousSort(),
							new IsApprovedSort(),
							new PasswordSaltSort(),
							new StatusSort(),
							new EmailSort(true),
							new TimeZoneSort(true, true),
							new FailedPasswordAnswerAttemptCountSort(true, true),
							new FailedPasswordAnswerAttemptWindowStartSort(true, true),
							new FailedPasswordAttemptCountSort(true, true),
							new FailedPasswordAttemptWindowStartSort(true, true),
							new LastLoginDateSort(true, true),
							new LastPasswordChangedDateSort(true, true)
						});

				// When this node is not at the top of a chain, its options are marked nested and
				// may gain one current-table node.
				if (!IsTopChain)
				{
					foreach (SortNode currSN in ff)
					{
						currSN.IsTopChain = false;
					}

					// Without a PrevBy, no current-table node is added.
					if (PrevBy != null)
					{
						foreach (SortNode currSN in PrevBy.ThenBys)
						{
							if (currSN is CurrTableSortBase)
							{
								// A shared reference from PrevBy's options, added once at most.
								ff.Add(currSN);
								break;
							}
						}
					}
				}

				// Stores the options array used to pick a then-by.
				_thenBys = ff.ToArray();
			}
		}

		/// <summary>
		/// Orders by the PasswordFormat column. The key is typed as string, so the member must be a
		/// string rather than a number for the as-cast below to succeed.
		/// </summary>
		public class PasswordFormatSort : SortNode
		{
			public PasswordFormatSort()
			{ }

			/// <summary>
			/// Returns a new PasswordFormat node with no copied state.
			/// </summary>
			public override SortNode CreateNode()
			{
				return new PasswordFormatSort();
			}

			/// <summary>
			/// The PasswordFormat literal is repeated in the lambdas and the SQL text.
			/// </summary>
			public override string Name { get { return "PasswordFormat"; } }
			public override string Property { get { return "PasswordFormat"; } }
			/// <summary>
			/// No forward link: the getter returns null and the setter discards its value.
			/// </summary>
			public override SortNode Next { get { return null; } set { } }


			/// <summary>
			/// Applies PasswordFormat, then recurses into CurrThenBy while Suc is true.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				this.Append<T>(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}


			/// <summary>
			/// Defers to the longer overload with no explicit direction.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				this.Append<T>(ref Enum, default(Nullable<bool>), out next, out Suc);
			}


			/// <summary>
			/// Builds the PasswordFormat key and appends it using the same dispatch as the ID node.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum,
								Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				// The direction comes from Asc when present, else from Ascending.
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;
				Expression<Func<T, string>>	pred;

				// Reuses the chain's parameter when one is stored; otherwise creates d of type T.
				ParameterExpression		p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;

				// With Provider.Accessor set, PasswordFormat is read off the accessor's result
				// instead of the element. The result must be typed string, or pred is null and
				// Compile throws.
				if (Provider.Accessor == null)
					pred = Expression.Lambda(Expression.PropertyOrField(p, "PasswordFormat"), p) as Expression<Func<T, string>>;
				else
					pred = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "PasswordFormat"), p) as Expression<Func<T, string>>;

				// Compiled for the in-memory branches only.
				Func<T, string> pred0 = pred.Compile();

				// Ordered queryable: a ThenBy on PasswordFormat keeps the earlier keys as primary.
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					// Unordered queryable: PasswordFormat starts the ordering.
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					// Ordered in-memory sequence: the string values are compared only within
					// groups tied on earlier keys.
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					// Plain sequence: OrderBy on PasswordFormat. Because the key is a string, "10"
					// sorts before "9" when ascending.
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// The caller's parameter and member source are used instead of Provider's.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;

				// Stores p so that this node's shorter Append reuses it later.
				Provider.p = p;
				// cac must yield an object with a string PasswordFormat member, expressed over p.
				Expression<Func<T, string>>	pred = 
					Expression.Lambda(Expression.PropertyOrField(cac, "PasswordFormat"), p) as Expression<Func<T, string>>;

				Func<T, string> pred0 = pred.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Writes the PasswordFormat ORDER BY term, with its direction taken from Ascending.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// A comma precedes this term only when earlier terms exist.
				string delimiter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

				// Schema and Users qualification when no path has been appended; CurrentPath
				// prefix otherwise.
				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delimiter + rspecs.mapSchema("dbo") +
												rspecs._elq + "Users" + rspecs._erq + "." +
												rspecs._elq + "PasswordFormat" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
				else
					sqlexpr.OrderExpr.Append(delimiter + sqlexpr.CurrentPath + rspecs._elq + "PasswordFormat" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
			}


			/// <summary>
			/// The options are the twenty column nodes other than PasswordFormat.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode>	ff = new List<SortNode>(new SortNode[]
						{
							new IDSort(),
							new UsernameSort(),
							new PasswordSort(),
							new PasswordQuestionSort(true),
							new PasswordAnswerSort(true),
							new FirstNameSort(true),
							new LastNameSort(true),
							new CreateOnSort(),
							new IsAnonymousSort(),
							new IsApprovedSort(),
							new PasswordSaltSort(),
							new StatusSort(),
							new EmailSort(true),
							new TimeZoneSort(true, true),
							new FailedPasswordAnswerAttemptCountSort(true, true),
							new FailedPasswordAnswerAttemptWindowStartSort(true, true),
							new FailedPasswordAttemptCountSort(true, true),
							new FailedPasswordAttemptWindowStartSort(true, true),
							new LastLoginDateSort(true, true),
							new LastPasswordChangedDateSort(true, true)
						});

				// Nested chain: mark every option nested and offer PrevBy's first current-table
				// node.
				if (!IsTopChain)
				{
					foreach (SortNode currSN in ff)
					{
						currSN.IsTopChain = false;
					}

					// Nothing is borrowed when PrevBy is null.
					if (PrevBy != null)
					{
						foreach (SortNode currSN in PrevBy.ThenBys)
						{
							if (currSN is CurrTableSortBase)
							{
								// The first CurrTableSortBase only; break ends the search.
								ff.Add(currSN);
								break;
							}
						}
					}
				}

				// Keeps the options as the array this node's then-by choices come from.
				_thenBys = ff.ToArray();
			}
		}

		/// <summary>
		/// Orders by the PasswordQuestion column as a string key. The options lists elsewhere
		/// create it flagged nullable.
		/// </summary>
		public class PasswordQuestionSort : SortNode
		{
			public PasswordQuestionSort()
			{ }
			/// <summary>
			/// Sets IsNullable only. IsNullWrapped is left alone, unlike the int? and DateTime?
			/// nodes whose constructors take two flags.
			/// </summary>
			public PasswordQuestionSort(bool nullable)
			{
				IsNullable = nullable;
			}

			/// <summary>
			/// Uses the parameterless constructor, so the IsNullable flag set by the other
			/// constructor is not set here on the new node.
			/// </summary>
			public override SortNode CreateNode()
			{
				return new PasswordQuestionSort();
			}

			/// <summary>
			/// The PasswordQuestion literal is shared by the lambdas and the SQL text.
			/// </summary>
			public override string Name { get { return "PasswordQuestion"; } }
			public override string Property { get { return "PasswordQuestion"; } }
			/// <summary>
			/// Leaf node: Next is always null.
			/// </summary>
			public override SortNode Next { get { return null; } set { } }


			/// <summary>
			/// Applies PasswordQuestion, then the chosen then-by if there is one.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				this.Append<T>(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}


			/// <summary>
			/// With no explicit direction, Ascending is used.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				this.Append<T>(ref Enum, default(Nullable<bool>), out next, out Suc);
			}


			/// <summary>
			/// Builds the PasswordQuestion key on the shared parameter and appends it to Enum.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum,
								Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				// An explicit Asc overrides Ascending for this call only.
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;
				Expression<Func<T, string>>	pred;

				// The stored parameter is reused so that this lambda and earlier ones refer to the
				// same element.
				ParameterExpression		p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;

				// Reads PasswordQuestion off the element, or off the accessor's result when one is
				// set. The member must be a string.
				if (Provider.Accessor == null)
					pred = Expression.Lambda(Expression.PropertyOrField(p, "PasswordQuestion"), p) as Expression<Func<T, string>>;
				else
					pred = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "PasswordQuestion"), p) as Expression<Func<T, string>>;

				// The delegate is used by the IEnumerable branches.
				Func<T, string> pred0 = pred.Compile();

				// Ordered queryable: PasswordQuestion is added as a later key.
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					// Unordered queryable: PasswordQuestion is the primary key.
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					// Ordered in-memory sequence: a ThenBy on PasswordQuestion. Null questions
					// sort before any text when ascending.
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					// Plain sequence: OrderBy or OrderByDescending, depending on dir.
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Uses the caller's p and cac; Provider.Accessor plays no part in this overload.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;

				// Records p for later calls on this node.
				Provider.p = p;
				// cac must have a string PasswordQuestion member and be built on p.
				Expression<Func<T, string>>	pred = 
					Expression.Lambda(Expression.PropertyOrField(cac, "PasswordQuestion"), p) as Expression<Func<T, string>>;

				Func<T, string> pred0 = pred.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Writes the PasswordQuestion term to ORDER BY, using Ascending only.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// ", " only when earlier keys exist.
				string delimiter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

				// The qualifier is the schema and Users table, or CurrentPath once a path has been
				// appended.
				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delimiter + rspecs.mapSchema("dbo") +
												rspecs._elq + "Users" + rspecs._erq + "." +
												rspecs._elq + "PasswordQuestion" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
				else
					sqlexpr.OrderExpr.Append(delimiter + sqlexpr.CurrentPath + rspecs._elq + "PasswordQuestion" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
			}


			/// <summary>
			/// The other twenty column nodes are offered as next keys.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode>	ff = new List<SortNode>(new SortNode[]
						{
							new IDSort(),
							new UsernameSort(),
							new PasswordSort(),
							new PasswordFormatSort(),
							new PasswordAnswerSort(true),
							new FirstNameSort(true),
							new LastNameSort(true),
							new CreateOnSort(),
							new IsAnonymousSort(),
							new IsApprovedSort(),
							new PasswordSaltSort(),
							new StatusSort(),
							new EmailSort(true),
							new TimeZoneSort(true, true),
							new FailedPasswordAnswerAttemptCountSort(true, true),
							new FailedPasswordAnswerAttemptWindowStartSort(true, true),
							new FailedPasswordAttemptCountSort(true, true),
							new FailedPasswordAttemptWindowStartSort(true, true),
							new LastLoginDateSort(true, true),
							new LastPasswordChangedDateSort(true, true)
						});

				// Nested chain: the options inherit the nested flag and may gain one current-table
				// node.
				if (!IsTopChain)
				{
					foreach (SortNode currSN in ff)
					{
						currSN.IsTopChain = false;
					}

					// Needs PrevBy to find a current-table node.
					if (PrevBy != null)
					{
						foreach (SortNode currSN in PrevBy.ThenBys)
						{
							if (currSN is CurrTableSortBase)
							{
								// At most one current-table node is added, and it is shared with
								// PrevBy's options.
								ff.Add(currSN);
								break;
							}
						}
					}
				}

				// The options are stored as an array.
				_thenBys = ff.ToArray();
			}
		}

		/// <summary>
		/// Orders by the PasswordAnswer column as a string key. It is flagged nullable wherever the
		/// options lists create it.
		/// </summary>
		public class PasswordAnswerSort : SortNode
		{
			public PasswordAnswerSort()
			{ }
			/// <summary>
			/// Sets IsNullable from its argument; IsNullWrapped is not touched.
			/// </summary>
			public PasswordAnswerSort(bool nullable)
			{
				IsNullable = nullable;
			}

			/// <summary>
			/// Returns a new PasswordAnswer node through the parameterless constructor; no flags
			/// are set on it by this method.
			/// </summary>
			public override SortNode CreateNode()
			{
				return new PasswordAnswerSort();
			}

			/// <summary>
			/// The PasswordAnswer literal is used by Name, Property, the lambdas and the SQL text.
			/// </summary>
			public override string Name { get { return "PasswordAnswer"; } }
			public override string Property { get { return "PasswordAnswer"; } }
			/// <summary>
			/// A column node with no forward link.
			/// </summary>
			public override SortNode Next { get { return null; } set { } }


			/// <summary>
			/// Applies PasswordAnswer, then continues with CurrThenBy while Suc is true.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				this.Append<T>(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}


			/// <summary>
			/// Direction is left to Ascending.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				this.Append<T>(ref Enum, default(Nullable<bool>), out next, out Suc);
			}


			/// <summary>
			/// Builds the PasswordAnswer key and appends it as the first key or a following one.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum,
								Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				// Asc, when given, wins over Ascending.
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;
				Expression<Func<T, string>>	pred;

				// Shares the parameter stored in Provider.p, or creates d when none is stored.
				ParameterExpression		p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;

				// The PasswordAnswer member must be a string, either on T or on the accessor's
				// type.
				if (Provider.Accessor == null)
					pred = Expression.Lambda(Expression.PropertyOrField(p, "PasswordAnswer"), p) as Expression<Func<T, string>>;
				else
					pred = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "PasswordAnswer"), p) as Expression<Func<T, string>>;

				// Compiled for the IEnumerable branches.
				Func<T, string> pred0 = pred.Compile();

				// Ordered queryable: ThenBy on PasswordAnswer.
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					// Unordered queryable: OrderBy on PasswordAnswer.
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					// Ordered in-memory sequence: only ties from earlier keys are reordered.
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					// Plain sequence: PasswordAnswer becomes the first key.
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Takes the parameter and member source from the caller.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;

				// Stores p for reuse.
				Provider.p = p;
				// cac must be typed with a string PasswordAnswer member and built on p.
				Expression<Func<T, string>>	pred = 
					Expression.Lambda(Expression.PropertyOrField(cac, "PasswordAnswer"), p) as Expression<Func<T, string>>;

				Func<T, string> pred0 = pred.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Writes PasswordAnswer to ORDER BY with the direction from Ascending.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// The comma depends on whether OrderExpr is empty.
				string delimiter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

				// Schema and Users prefix, or CurrentPath once a path has been appended.
				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delimiter + rspecs.mapSchema("dbo") +
												rspecs._elq + "Users" + rspecs._erq + "." +
												rspecs._elq + "PasswordAnswer" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
				else
					sqlexpr.OrderExpr.Append(delimiter + sqlexpr.CurrentPath + rspecs._elq + "PasswordAnswer" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
			}


			/// <summary>
			/// The other twenty column nodes are offered after PasswordAnswer.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode>	ff = new List<SortNode>(new SortNode[]
						{
							new IDSort(),
							new UsernameSort(),
							new PasswordSort(),
							new PasswordFormatSort(),
							new PasswordQuestionSort(true),
							new FirstNameSort(true),
							new LastNameSort(true),
							new CreateOnSort(),
							new IsAnonymousSort(),
							new IsApprovedSort(),
							new PasswordSaltSort(),
							new StatusSort(),
							new EmailSort(true),
							new TimeZoneSort(true, true),
							new FailedPasswordAnswerAttemptCountSort(true, true),
							new FailedPasswordAnswerAttemptWindowStartSort(true, true),
							new FailedPasswordAttemptCountSort(true, true),
							new FailedPasswordAttemptWindowStartSort(true, true),
							new LastLoginDateSort(true, true),
							new LastPasswordChangedDateSort(true, true)
						});

				// In a nested chain the options are marked nested too.
				if (!IsTopChain)
				{
					foreach (SortNode currSN in ff)
					{
						currSN.IsTopChain = false;
					}

					// A current-table node is borrowed only through a non-null PrevBy.
					if (PrevBy != null)
					{
						foreach (SortNode currSN in PrevBy.ThenBys)
						{
							if (currSN is CurrTableSortBase)
							{
								// The first CurrTableSortBase is added, then the search stops.
								ff.Add(currSN);
								break;
							}
						}
					}
				}

				// The options array is stored.
				_thenBys = ff.ToArray();
			}
		}

		/// <summary>
		/// Orders by the FirstName column as a string key, flagged nullable in every options list.
		/// </summary>
		public class FirstNameSort : SortNode
		{
			public FirstNameSort()
			{ }
			/// <summary>
			/// Sets IsNullable only.
			/// </summary>
			public FirstNameSort(bool nullable)
			{
				IsNullable = nullable;
			}

			/// <summary>
			/// Returns a new FirstName node without the nullable flag from the other constructor.
			/// </summary>
			public override SortNode CreateNode()
			{
				return new FirstNameSort();
			}

			/// <summary>
			/// The FirstName literal reaches the lambdas and the SQL text.
			/// </summary>
			public override string Name { get { return "FirstName"; } }
			public override string Property { get { return "FirstName"; } }
			/// <summary>
			/// Leaf node: Next is always null.
			/// </summary>
			public override SortNode Next { get { return null; } set { } }


			/// <summary>
			/// Sorts by FirstName, then recurses into the chosen then-by.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				this.Append<T>(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}


			/// <summary>
			/// Asc is null, so Ascending decides.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				this.Append<T>(ref Enum, default(Nullable<bool>), out next, out Suc);
			}


			/// <summary>
			/// Builds d =&gt; d.FirstName, or accessor.FirstName, and appends it.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum,
								Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				// Asc false on an ascending node gives a descending FirstName sort for this call.
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;
				Expression<Func<T, string>>	pred;

				// The chain's parameter is reused when one is stored.
				ParameterExpression		p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;

				// FirstName must be a string member for the as-cast to succeed.
				if (Provider.Accessor == null)
					pred = Expression.Lambda(Expression.PropertyOrField(p, "FirstName"), p) as Expression<Func<T, string>>;
				else
					pred = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "FirstName"), p) as Expression<Func<T, string>>;

				// Compiled for in-memory use.
				Func<T, string> pred0 = pred.Compile();

				// Ordered queryable: FirstName becomes a ThenBy key, e.g. LastName then FirstName.
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					// Unordered queryable: FirstName is the primary key.
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					// In memory, ThenBy keeps earlier keys and orders equal ones by FirstName.
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					// Plain sequence: OrderBy on FirstName, with nulls first when ascending.
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Uses the caller's p and cac in place of Provider's.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;

				// Records p for later Append calls on this node.
				Provider.p = p;
				// cac must be built on p and carry a string FirstName member.
				Expression<Func<T, string>>	pred = 
					Expression.Lambda(Expression.PropertyOrField(cac, "FirstName"), p) as Expression<Func<T, string>>;

				Func<T, string> pred0 = pred.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Writes FirstName to ORDER BY with the direction from Ascending.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// ", " is added only after an earlier key.
				string delimiter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

				// Schema and Users when PathAppended is false; CurrentPath when it is true.
				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delimiter + rspecs.mapSchema("dbo") +
												rspecs._elq + "Users" + rspecs._erq + "." +
												rspecs._elq + "FirstName" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
				else
					sqlexpr.OrderExpr.Append(delimiter + sqlexpr.CurrentPath + rspecs._elq + "FirstName" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
			}


			/// <summary>
			/// The other twenty column nodes, LastName among them, are offered as next keys.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode>	ff = new List<SortNode>(new SortNode[]
						{
							new IDSort(),
							new UsernameSort(),
							new PasswordSort(),
							new PasswordFormatSort(),
							new PasswordQuestionSort(true),
							new PasswordAnswerSort(true),
							new LastNameSort(true),
							new CreateOnSort(),
							new IsAnonymousSort(),
							new IsApprovedSort(),
							new PasswordSaltSort(),
							new StatusSort(),
							new EmailSort(true),
							new TimeZoneSort(true, true),
							new FailedPasswordAnswerAttemptCountSort(true, true),
							new FailedPasswordAnswerAttemptWindowStartSort(true, true),
							new FailedPasswordAttemptCountSort(true, true),
							new FailedPasswordAttemptWindowStartSort(true, true),
							new LastLoginDateSort(true, true),
							new LastPasswordChangedDateSort(true, true)
						});

				// Nested chain handling, as on the other column nodes.
				if (!IsTopChain)
				{
					foreach (SortNode currSN in ff)
					{
						currSN.IsTopChain = false;
					}

					// With no PrevBy, no current-table node is offered.
					if (PrevBy != null)
					{
						foreach (SortNode currSN in PrevBy.ThenBys)
						{
							if (currSN is CurrTableSortBase)
							{
								// The same instance as in PrevBy's options is added.
								ff.Add(currSN);
								break;
							}
						}
					}
				}

				// The options array is stored.
				_thenBys = ff.ToArray();
			}
		}

		/// <summary>
		/// Orders by the LastName column as a string key, flagged nullable by the options lists.
		/// </summary>
		public class LastNameSort : SortNode
		{
			public LastNameSort()
			{ }
			/// <summary>
			/// Sets IsNullable only.
			/// </summary>
			public LastNameSort(bool nullable)
			{
				IsNullable = nullable;
			}

			/// <summary>
			/// Returns a new LastName node; the nullable flag is not set by this method.
			/// </summary>
			public override SortNode CreateNode()
			{
				return new LastNameSort();
			}

			/// <summary>
			/// The LastName literal is shared by every use in this class.
			/// </summary>
			public override string Name { get { return "LastName"; } }
			public override string Property { get { return "LastName"; } }
			/// <summary>
			/// A column node has no Next.
			/// </summary>
			public override SortNode Next { get { return null; } set { } }


			/// <summary>
			/// Sorts by LastName and then follows CurrThenBy while Suc is true.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				this.Append<T>(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}


			/// <summary>
			/// Direction comes from Ascending.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				this.Append<T>(ref Enum, default(Nullable<bool>), out next, out Suc);
			}


			/// <summary>
			/// Builds and appends the LastName key.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum,
								Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				// An explicit Asc takes priority over Ascending.
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;
				Expression<Func<T, string>>	pred;

				// A shared parameter, or a new d.
				ParameterExpression		p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;

				// LastName must be a string on T or on the accessor's type.
				if (Provider.Accessor == null)
					pred = Expression.Lambda(Expression.PropertyOrField(p, "LastName"), p) as Expression<Func<T, string>>;
				else
					pred = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "LastName"), p) as Expression<Func<T, string>>;

				// The delegate for the enumerable branches.
				Func<T, string> pred0 = pred.Compile();

				// Ordered queryable: LastName is added after the existing keys.
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					// Unordered queryable: LastName starts the ordering; a FirstName then-by would
					// later refine it.
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					// Ordered in-memory sequence: a ThenBy on LastName.
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					// Plain sequence: OrderBy on LastName.
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// The caller's p and cac are used.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;

				// p is saved for reuse by this node.
				Provider.p = p;
				// cac must be an expression over p with a string LastName member.
				Expression<Func<T, string>>	pred = 
					Expression.Lambda(Expression.PropertyOrField(cac, "LastName"), p) as Expression<Func<T, string>>;

				Func<T, string> pred0 = pred.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Writes LastName to ORDER BY using Ascending.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// A comma only when OrderExpr is not empty.
				string delimiter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

				// The qualifier follows the PathAppended state.
				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delimiter + rspecs.mapSchema("dbo") +
												rspecs._elq + "Users" + rspecs._erq + "." +
												rspecs._elq + "LastName" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
				else
					sqlexpr.OrderExpr.Append(delimiter + sqlexpr.CurrentPath + rspecs._elq + "LastName" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
			}


			/// <summary>
			/// The options exclude LastName and list the other twenty columns.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode>	ff = new List<SortNode>(new SortNode[]
						{
							new IDSort(),
							new UsernameSort(),
							new PasswordSort(),
							new PasswordFormatSort(),
							new PasswordQuestionSort(true),
							new PasswordAnswerSort(true),
							new FirstNameSort(true),
							new CreateOnSort(),
							new IsAnonymousSort(),
							new IsApprovedSort(),
							new PasswordSaltSort(),
							new StatusSort(),
							new EmailSort(true),
							new TimeZoneSort(true, true),
							new FailedPasswordAnswerAttemptCountSort(true, true),
							new FailedPasswordAnswerAttemptWindowStartSort(true, true),
							new FailedPasswordAttemptCountSort(true, true),
							new FailedPasswordAttemptWindowStartSort(true, true),
							new LastLoginDateSort(true, true),
							new LastPasswordChangedDateSort(true, true)
						});

				// Nested chain: mark the options and borrow a current-table node.
				if (!IsTopChain)
				{
					foreach (SortNode currSN in ff)
					{
						currSN.IsTopChain = false;
					}

					// Only when PrevBy exists.
					if (PrevBy != null)
					{
						foreach (SortNode currSN in PrevBy.ThenBys)
						{
							if (currSN is CurrTableSortBase)
							{
								// At most one is added, taken by reference.
								ff.Add(currSN);
								break;
							}
						}
					}
				}

				// The options array is stored.
				_thenBys = ff.ToArray();
			}
		}

		/// <summary>
		/// Orders by the CreateOn column with a DateTime key. The member must be exactly DateTime,
		/// not DateTime?, for the as-cast to succeed. Ascending puts the earliest date first.
		/// </summary>
		public class CreateOnSort : SortNode
		{
			public CreateOnSort()
			{ }

			/// <summary>
			/// Returns a new CreateOn node.
			/// </summary>
			public override SortNode CreateNode()
			{
				return new CreateOnSort();
			}

			/// <summary>
			/// The CreateOn literal is used for the member lookup and the SQL column.
			/// </summary>
			public override string Name { get { return "CreateOn"; } }
			public override string Property { get { return "CreateOn"; } }
			/// <summary>
			/// Leaf node without a forward link.
			/// </summary>
			public override SortNode Next { get { return null; } set { } }


			/// <summary>
			/// Sorts by CreateOn, then continues along CurrThenBy.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				this.Append<T>(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}


			/// <summary>
			/// Uses Ascending for the direction.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				this.Append<T>(ref Enum, default(Nullable<bool>), out next, out Suc);
			}


			/// <summary>
			/// Builds a DateTime-typed key lambda and appends it to Enum.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum,
								Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				// Asc, when given, decides; otherwise Ascending.
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;
				// The key type here is DateTime, where the string columns above use string.
				Expression<Func<T, DateTime>>	pred;

				// Reuses the chain's parameter, or creates d of type T.
				ParameterExpression		p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;

				// A nullable DateTime? member would make this as-cast null, because the lambda's
				// type would be Func<T, DateTime?>.
				if (Provider.Accessor == null)
					pred = Expression.Lambda(Expression.PropertyOrField(p, "CreateOn"), p) as Expression<Func<T, DateTime>>;
				else
					pred = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "CreateOn"), p) as Expression<Func<T, DateTime>>;

				// The compiled delegate returns DateTime values for in-memory sorting.
				Func<T, DateTime> pred0 = pred.Compile();

				// Ordered queryable: CreateOn is added as a secondary key.
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					// Unordered queryable: the newest records come first when dir is false.
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					// Ordered in-memory sequence: ThenBy on CreateOn.
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					// Plain sequence: with dir true, a record created earlier comes before one
					// created later.
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Uses the caller's p and cac.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;

				// p is recorded so later lambdas share it.
				Provider.p = p;
				// cac must expose a DateTime CreateOn member and be built on p.
				Expression<Func<T, DateTime>>	pred = 
					Expression.Lambda(Expression.PropertyOrField(cac, "CreateOn"), p) as Expression<Func<T, DateTime>>;

				Func<T, DateTime> pred0 = pred.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Writes the CreateOn ORDER BY term.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// Comma handling as on the other nodes.
				string delimiter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

				// Schema and Users, or CurrentPath.
				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delimiter + rspecs.mapSchema("dbo") +
												rspecs._elq + "Users" + rspecs._erq + "." +
												rspecs._elq + "CreateOn" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
				else
					sqlexpr.OrderExpr.Append(delimiter + sqlexpr.CurrentPath + rspecs._elq + "CreateOn" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
			}


			/// <summary>
			/// The twenty other column nodes are offered after CreateOn.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode>	ff = new List<SortNode>(new SortNode[]
						{
							new IDSort(),
							new UsernameSort(),
							new PasswordSort(),
							new PasswordFormatSort(),
							new PasswordQuestionSort(true),
							new PasswordAnswerSort(true),
							new FirstNameSort(true),
							new LastNameSort(true),
							new IsAnonymousSort(),
							new IsApprovedSort(),
							new PasswordSaltSort(),
							new StatusSort(),
							new EmailSort(true),
							new TimeZoneSort(true, true),
							new FailedPasswordAnswerAttemptCountSort(true, true),
							new FailedPasswordAnswerAttemptWindowStartSort(true, true),
							new FailedPasswordAttemptCountSort(true, true),
							new FailedPasswordAttemptWindowStartSort(true, true),
							new LastLoginDateSort(true, true),
							new LastPasswordChangedDateSort(true, true)
						});

				// In a nested chain, the nested flag is passed to the options.
				if (!IsTopChain)
				{
					foreach (SortNode currSN in ff)
					{
						currSN.IsTopChain = false;
					}

					// A current-table node is borrowed only from a PrevBy.
					if (PrevBy != null)
					{
						foreach (SortNode currSN in PrevBy.ThenBys)
						{
							if (currSN is CurrTableSortBase)
							{
								// The first match is added and the loop ends.
								ff.Add(currSN);
								break;
							}
						}
					}
				}

				// The options array is stored.
				_thenBys = ff.ToArray();
			}
		}

		/// <summary>
		/// Orders by the IsAnonymous column with a bool key. Ascending puts false before true.
		/// </summary>
		public class IsAnonymousSort : SortNode
		{
			public IsAnonymousSort()
			{ }

			/// <summary>
			/// Returns a new IsAnonymous node.
			/// </summary>
			public override SortNode CreateNode()
			{
				return new IsAnonymousSort();
			}

			/// <summary>
			/// The IsAnonymous literal names both the member and the SQL column.
			/// </summary>
			public override string Name { get { return "IsAnonymous"; } }
			public override string Property { get { return "IsAnonymous"; } }
			/// <summary>
			/// No forward link.
			/// </summary>
			public override SortNode Next { get { return null; } set { } }


			/// <summary>
			/// Sorts by IsAnonymous, then continues with CurrThenBy.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				this.Append<T>(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}


			/// <summary>
			/// Ascending decides the direction.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				this.Append<T>(ref Enum, default(Nullable<bool>), out next, out Suc);
			}


			/// <summary>
			/// Builds a bool-typed key and appends it.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum,
								Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				// Asc overrides Ascending for this call.
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;
				// The key is a bool, so the member must be exactly bool; a bool? member fails the
				// cast below.
				Expression<Func<T, bool>>	pred;

				// Shares the stored parameter when there is one.
				ParameterExpression		p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;

				// Reads IsAnonymous off the element or off the accessor's result.
				if (Provider.Accessor == null)
					pred = Expression.Lambda(Expression.PropertyOrField(p, "IsAnonymous"), p) as Expression<Func<T, bool>>;
				else
					pred = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "IsAnonymous"), p) as Expression<Func<T, bool>>;

				// The compiled delegate yields true or false for each element.
				Func<T, bool> pred0 = pred.Compile();

				// Ordered queryable: IsAnonymous is added as a later key.
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					// Unordered queryable: IsAnonymous is the primary key, so two groups form.
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					// Ordered in-memory sequence: ThenBy on IsAnonymous.
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					// Plain sequence: with dir false, anonymous records, whose value is true, come
					// first.
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Uses the caller's p and cac.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;

				// Keeps p for later lambdas on this node.
				Provider.p = p;
				// cac must be an expression over p with a bool IsAnonymous member.
				Expression<Func<T, bool>>	pred = 
					Expression.Lambda(Expression.PropertyOrField(cac, "IsAnonymous"), p) as Expression<Func<T, bool>>;

				Func<T, bool> pred0 = pred.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Writes IsAnonymous to ORDER BY, with ASC or DESC taken from Ascending.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// ", " follows earlier keys only.
				string delimiter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

				// Qualified by the schema and Users unless a path has been appended.
				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delimiter + rspecs.mapSchema("dbo") +
												rspecs._elq + "Users" + rspecs._erq + "." +
												rspecs._elq + "IsAnonymous" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
				else
					sqlexpr.OrderExpr.Append(delimiter + sqlexpr.CurrentPath + rspecs._elq + "IsAnonymous" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
			}


			/// <summary>
			/// The options list the twenty column nodes other than IsAnonymous.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode>	ff = new List<SortNode>(new SortNode[]
						{
							new IDSort(),
							new UsernameSort(),
							new PasswordSort(),
							new PasswordFormatSort(),
							new PasswordQuestionSort(true),
							new PasswordAnswerSort(true),
							new FirstNameSort(true),
							new LastNameSort(true),
							new CreateOnSort(),
							new IsApprovedSort(),
							new PasswordSaltSort(),
							new StatusSort(),
							new EmailSort(true),
							new TimeZoneSort(true, true),
							new FailedPasswordAnswerAttemptCountSort(true, true),
							new FailedPasswordAnswerAttemptWindowStartSort(true, true),
							new FailedPasswordAttemptCountSort(true, true),
							new FailedPasswordAttemptWindowStartSort(true, true),
							new LastLoginDateSort(true, true),
							new LastPasswordChangedDateSort(true, true)
						});

				// Nested chain handling.
				if (!IsTopChain)
				{
					foreach (SortNode currSN in ff)
					{
						currSN.IsTopChain = false;
					}

					// Requires PrevBy.
					if (PrevBy != null)
					{
						foreach (SortNode currSN in PrevBy.ThenBys)
						{
							if (currSN is CurrTableSortBase)
							{
								// One shared current-table node at most.
								ff.Add(currSN);
								break;
							}
						}
					}
				}

				// The options array is stored.
				_thenBys = ff.ToArray();
			}
		}

		/// <summary>
		/// Orders by the IsApproved column with a bool key; descending puts approved records, whose
		/// value is true, first.
		/// </summary>
		public class IsApprovedSort : SortNode
		{
			public IsApprovedSort()
			{ }

			/// <summary>
			/// Returns a new IsApproved node.
			/// </summary>
			public override SortNode CreateNode()
			{
				return new IsApprovedSort();
			}

			/// <summary>
			/// The IsApproved literal is the member name and the SQL column name.
			/// </summary>
			public override string Name { get { return "IsApproved"; } }
			public override string Property { get { return "IsApproved"; } }
			/// <summary>
			/// Leaf node: Next is always null.
			/// </summary>
			public override SortNode Next { get { return null; } set { } }


			/// <summary>
			/// Sorts by IsApproved, then follows CurrThenBy while Suc is true.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				this.Append<T>(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}


			/// <summary>
			/// The direction falls back to Ascending.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				this.Append<T>(ref Enum, default(Nullable<bool>), out next, out Suc);
			}


			/// <summary>
			/// Builds a bool key on the shared parameter and appends it.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum,
								Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				// Asc overrides Ascending when it is present.
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;
				Expression<Func<T, bool>>	pred;

				// The chain's parameter, or a new d.
				ParameterExpression		p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;

				// IsApproved must be exactly bool on T or on the accessor's type.
				if (Provider.Accessor == null)
					pred = Expression.Lambda(Expression.PropertyOrField(p, "IsApproved"), p) as Expression<Func<T, bool>>;
				else
					pred = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "IsApproved"), p) as Expression<Func<T, bool>>;

				// Compiled for the enumerable branches.
				Func<T, bool> pred0 = pred.Compile();

				// Ordered queryable: ThenBy on IsApproved.
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					// Unordered queryable: IsApproved starts the ordering.
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					// Ordered in-memory sequence: only ties on earlier keys are reordered.
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					// Plain sequence: ascending puts false before true.
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// The caller's p and cac are used instead of Provider's.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;

				// p is stored for reuse.
				Provider.p = p;
				// cac must be built on p with a bool IsApproved member.
				Expression<Func<T, bool>>	pred = 
					Expression.Lambda(Expression.PropertyOrField(cac, "IsApproved"), p) as Expression<Func<T, bool>>;

				Func<T, bool> pred0 = pred.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Writes the IsApproved ORDER BY term.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// A comma appears when earlier terms exist.
				string delimiter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

				// Schema and Users, or the CurrentPath prefix.
				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delimiter + rspecs.mapSchema("dbo") +
												rspecs._elq + "Users" + rspecs._erq + "." +
												rspecs._elq + "IsApproved" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
				else
					sqlexpr.OrderExpr.Append(delimiter + sqlexpr.CurrentPath + rspecs._elq + "IsApproved" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
			}


			/// <summary>
			/// The other twenty column nodes are offered as options.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode>	ff = new List<SortNode>(new SortNode[]
						{
							new IDSort(),
							new UsernameSort(),
							new PasswordSort(),
							new PasswordFormatSort(),
							new PasswordQuestionSort(true),
							new PasswordAnswerSort(true),
							new FirstNameSort(true),
							new LastNameSort(true),
							new CreateOnSort(),
							new IsAnonymousSort(),
							new PasswordSaltSort(),
							new StatusSort(),
							new EmailSort(true),
							new TimeZoneSort(true, true),
							new FailedPasswordAnswerAttemptCountSort(true, true),
							new FailedPasswordAnswerAttemptWindowStartSort(true, true),
							new FailedPasswordAttemptCountSort(true, true),
							new FailedPasswordAttemptWindowStartSort(true, true),
							new LastLoginDateSort(true, true),
							new LastPasswordChangedDateSort(true, true)
						});

				// Nested chain: mark the options and borrow one current-table node.
				if (!IsTopChain)
				{
					foreach (SortNode currSN in ff)
					{
						currSN.IsTopChain = false;
					}

					// Skipped when PrevBy is null.
					if (PrevBy != null)
					{
						foreach (SortNode currSN in PrevBy.ThenBys)
						{
							if (currSN is CurrTableSortBase)
							{
								// Added by reference, once at most.
								ff.Add(currSN);
								break;
							}
						}
					}
				}

				// The options array is stored.
				_thenBys = ff.ToArray();
			}
		}

		/// <summary>
		/// Orders by the PasswordSalt column as a string key; it is not flagged nullable in any
		/// options list.
		/// </summary>
		public class PasswordSaltSort : SortNode
		{
			public PasswordSaltSort()
			{ }

			/// <summary>
			/// Returns a new PasswordSalt node.
			/// </summary>
			public override SortNode CreateNode()
			{
				return new PasswordSaltSort();
			}

			/// <summary>
			/// The PasswordSalt literal is used by the lambdas and the SQL text.
			/// </summary>
			public override string Name { get { return "PasswordSalt"; } }
			public override string Property { get { return "PasswordSalt"; } }
			/// <summary>
			/// Next is always null.
			/// </summary>
			public override SortNode Next { get { return null; } set { } }


			/// <summary>
			/// Sorts by PasswordSalt, then continues with CurrThenBy.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				this.Append<T>(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}


			/// <summary>
			/// Ascending decides the direction.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				this.Append<T>(ref Enum, default(Nullable<bool>), out next, out Suc);
			}


			/// <summary>
			/// Builds and appends the PasswordSalt key.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum,
								Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				// An explicit Asc takes priority.
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;
				Expression<Func<T, string>>	pred;

				// The shared parameter, or d.
				ParameterExpression		p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;

				// PasswordSalt must be a string member.
				if (Provider.Accessor == null)
					pred = Expression.Lambda(Expression.PropertyOrField(p, "PasswordSalt"), p) as Expression<Func<T, string>>;
				else
					pred = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "PasswordSalt"), p) as Expression<Func<T, string>>;

				// Compiled for in-memory sorting.
				Func<T, string> pred0 = pred.Compile();

				// Ordered queryable: a secondary PasswordSalt key.
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					// Unordered queryable: a primary PasswordSalt key.
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					// Ordered in-memory sequence: ThenBy.
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					// Plain sequence: OrderBy or OrderByDescending, depending on dir.
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// The caller's p and cac are used.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;

				// p is stored for reuse.
				Provider.p = p;
				// cac must be built on p with a string PasswordSalt member.
				Expression<Func<T, string>>	pred = 
					Expression.Lambda(Expression.PropertyOrField(cac, "PasswordSalt"), p) as Expression<Func<T, string>>;

				Func<T, string> pred0 = pred.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Writes the PasswordSalt ORDER BY term.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// Comma handling.
				string delimiter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

				// The qualifier follows PathAppended.
				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delimiter + rspecs.mapSchema("dbo") +
												rspecs._elq + "Users" + rspecs._erq + "." +
												rspecs._elq + "PasswordSalt" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
				else
					sqlexpr.OrderExpr.Append(delimiter + sqlexpr.CurrentPath + rspecs._elq + "PasswordSalt" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
			}


			/// <summary>
			/// The twenty column nodes other than PasswordSalt are offered.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode>	ff = new List<SortNode>(new SortNode[]
						{
							new IDSort(),
							new UsernameSort(),
							new PasswordSort(),
							new PasswordFormatSort(),
							new PasswordQuestionSort(true),
							new PasswordAnswerSort(true),
							new FirstNameSort(true),
							new LastNameSort(true),
							new CreateOnSort(),
							new IsAnonymousSort(),
							new IsApprovedSort(),
							new StatusSort(),
							new EmailSort(true),
							new TimeZoneSort(true, true),
							new FailedPasswordAnswerAttemptCountSort(true, true),
							new FailedPasswordAnswerAttemptWindowStartSort(true, true),
							new FailedPasswordAttemptCountSort(true, true),
							new FailedPasswordAttemptWindowStartSort(true, true),
							new LastLoginDateSort(true, true),
							new LastPasswordChangedDateSort(true, true)
						});

				// Nested chain handling.
				if (!IsTopChain)
				{
					foreach (SortNode currSN in ff)
					{
						currSN.IsTopChain = false;
					}

					// Only when PrevBy is set.
					if (PrevBy != null)
					{
						foreach (SortNode currSN in PrevBy.ThenBys)
						{
							if (currSN is CurrTableSortBase)
							{
								// The first current-table node found is shared.
								ff.Add(currSN);
								break;
							}
						}
					}
				}

				// The options array is stored.
				_thenBys = ff.ToArray();
			}
		}

		/// <summary>
		/// Orders by the Status column. The key is typed string, so Status must be a string member
		/// and values compare as text.
		/// </summary>
		public class StatusSort : SortNode
		{
			public StatusSort()
			{ }

			/// <summary>
			/// Returns a new Status node.
			/// </summary>
			public override SortNode CreateNode()
			{
				return new StatusSort();
			}

			/// <summary>
			/// The Status literal serves as the member name and the SQL column.
			/// </summary>
			public override string Name { get { return "Status"; } }
			public override string Property { get { return "Status"; } }
			/// <summary>
			/// No forward link.
			/// </summary>
			public override SortNode Next { get { return null; } set { } }


			/// <summary>
			/// Sorts by Status, then follows CurrThenBy.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				this.Append<T>(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}


			/// <summary>
			/// The direction comes from Ascending.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				this.Append<T>(ref Enum, default(Nullable<bool>), out next, out Suc);
			}


			/// <summary>
			/// Builds and appends the Status key.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum,
								Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				// Asc overrides Ascending when given.
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;
				Expression<Func<T, string>>	pred;

				// The chain's parameter is reused when one is stored.
				ParameterExpression		p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;

				// Reads Status off the element or off the accessor's result; the as-cast needs a
				// string.
				if (Provider.Accessor == null)
					pred = Expression.Lambda(Expression.PropertyOrField(p, "Status"), p) as Expression<Func<T, string>>;
				else
					pred = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "Status"), p) as Expression<Func<T, string>>;

				// Compiled for the IEnumerable branches.
				Func<T, string> pred0 = pred.Compile();

				// Ordered queryable: Status is added as a ThenBy key.
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					// Unordered queryable: Status is the primary key.
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					// Ordered in-memory sequence: Status breaks the ties left by earlier keys.
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					// Plain sequence: ascending text order, nulls first.
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// The caller's p and cac are used.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;

				// p is stored.
				Provider.p = p;
				// cac must carry a string Status member and be built on p.
				Expression<Func<T, string>>	pred = 
					Expression.Lambda(Expression.PropertyOrField(cac, "Status"), p) as Expression<Func<T, string>>;

				Func<T, string> pred0 = pred.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Writes the Status term to ORDER BY.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// ", " follows earlier keys only.
				string delimiter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

				// Schema and Users, or CurrentPath.
				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delimiter + rspecs.mapSchema("dbo") +
												rspecs._elq + "Users" + rspecs._erq + "." +
												rspecs._elq + "Status" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
				else
					sqlexpr.OrderExpr.Append(delimiter + sqlexpr.CurrentPath + rspecs._elq + "Status" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
			}


			/// <summary>
			/// The twenty column nodes other than Status are offered.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode>	ff = new List<SortNode>(new SortNode[]
						{
							new IDSort(),
							new UsernameSort(),
							new PasswordSort(),
							new PasswordFormatSort(),
							new PasswordQuestionSort(true),
							new PasswordAnswerSort(true),
							new FirstNameSort(true),
							new LastNameSort(true),
							new CreateOnSort(),
							new IsAnonymousSort(),
							new IsApprovedSort(),
							new PasswordSaltSort(),
							new EmailSort(true),
							new TimeZoneSort(true, true),
							new FailedPasswordAnswerAttemptCountSort(true, true),
							new FailedPasswordAnswerAttemptWindowStartSort(true, true),
							new FailedPasswordAttemptCountSort(true, true),
							new FailedPasswordAttemptWindowStartSort(true, true),
							new LastLoginDateSort(true, true),
							new LastPasswordChangedDateSort(true, true)
						});

				// Nested chain handling.
				if (!IsTopChain)
				{
					foreach (SortNode currSN in ff)
					{
						currSN.IsTopChain = false;
					}

					// Needs PrevBy.
					if (PrevBy != null)
					{
						foreach (SortNode currSN in PrevBy.ThenBys)
						{
							if (currSN is CurrTableSortBase)
							{
								// One shared current-table node at most.
								ff.Add(currSN);
								break;
							}
						}
					}
				}

				// The options array is stored.
				_thenBys = ff.ToArray();
			}
		}

		/// <summary>
		/// Orders by the Email column as a string key, flagged nullable in the options lists.
		/// </summary>
		public class EmailSort : SortNode
		{
			public EmailSort()
			{ }
			/// <summary>
			/// Sets IsNullable; IsNullWrapped is untouched.
			/// </summary>
			public EmailSort(bool nullable)
			{
				IsNullable = nullable;
			}

			/// <summary>
			/// Returns a new Email node without the nullable flag.
			/// </summary>
			public override SortNode CreateNode()
			{
				return new EmailSort();
			}

			/// <summary>
			/// The Email literal is shared by the lambdas and the SQL text.
			/// </summary>
			public override string Name { get { return "Email"; } }
			public override string Property { get { return "Email"; } }
			/// <summary>
			/// Leaf node.
			/// </summary>
			public override SortNode Next { get { return null; } set { } }


			/// <summary>
			/// Sorts by Email, then continues along CurrThenBy.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				this.Append<T>(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}


			/// <summary>
			/// Ascending decides the direction.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				this.Append<T>(ref Enum, default(Nullable<bool>), out next, out Suc);
			}


			/// <summary>
			/// Builds and appends the Email key.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum,
								Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				// An explicit Asc takes priority.
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;
				Expression<Func<T, string>>	pred;

				// The shared parameter, or d.
				ParameterExpression		p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;

				// Email must be a string member on T or on the accessor's type.
				if (Provider.Accessor == null)
					pred = Expression.Lambda(Expression.PropertyOrField(p, "Email"), p) as Expression<Func<T, string>>;
				else
					pred = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "Email"), p) as Expression<Func<T, string>>;

				// Compiled for the in-memory branches.
				Func<T, string> pred0 = pred.Compile();

				// Ordered queryable: ThenBy on Email.
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					// Unordered queryable: OrderBy on Email.
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					// Ordered in-memory sequence: Email only orders records tied on earlier keys.
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					// Plain sequence: ascending puts records with a null Email first.
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// The caller's p and cac are used.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;

				// p is stored for reuse.
				Provider.p = p;
				// cac must be an expression over p with a string Email member.
				Expression<Func<T, string>>	pred = 
					Expression.Lambda(Expression.PropertyOrField(cac, "Email"), p) as Expression<Func<T, string>>;

				Func<T, string> pred0 = pred.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Writes the Email ORDER BY term.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// Comma handling.
				string delimiter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

				// The qualifier follows PathAppended.
				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delimiter + rspecs.mapSchema("dbo") +
												rspecs._elq + "Users" + rspecs._erq + "." +
												rspecs._elq + "Email" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
				else
					sqlexpr.OrderExpr.Append(delimiter + sqlexpr.CurrentPath + rspecs._elq + "Email" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
			}


			/// <summary>
			/// The twenty column nodes other than Email are offered.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode>	ff = new List<SortNode>(new SortNode[]
						{
							new IDSort(),
							new UsernameSort(),
							new PasswordSort(),
							new PasswordFormatSort(),
							new PasswordQuestionSort(true),
							new PasswordAnswerSort(true),
							new FirstNameSort(true),
							new LastNameSort(true),
							new CreateOnSort(),
							new IsAnonymousSort(),
							new IsApprovedSort(),
							new PasswordSaltSort(),
							new StatusSort(),
							new TimeZoneSort(true, true),
							new FailedPasswordAnswerAttemptCountSort(true, true),
							new FailedPasswordAnswerAttemptWindowStartSort(true, true),
							new FailedPasswordAttemptCountSort(true, true),
							new FailedPasswordAttemptWindowStartSort(true, true),
							new LastLoginDateSort(true, true),
							new LastPasswordChangedDateSort(true, true)
						});

				// Nested chain handling.
				if (!IsTopChain)
				{
					foreach (SortNode currSN in ff)
					{
						currSN.IsTopChain = false;
					}

					// Requires PrevBy.
					if (PrevBy != null)
					{
						foreach (SortNode currSN in PrevBy.ThenBys)
						{
							if (currSN is CurrTableSortBase)
							{
								// Added by reference, first match only.
								ff.Add(currSN);
								break;
							}
						}
					}
				}

				// The options array is stored.
				_thenBys = ff.ToArray();
			}
		}

		/// <summary>
		/// Orders by the TimeZone column with an int? key. It is created with both the nullable and
		/// the wrapped flag set in the options lists.
		/// </summary>
		public class TimeZoneSort : SortNode
		{
			public TimeZoneSort()
			{ }
			/// <summary>
			/// Sets both IsNullable and IsNullWrapped; the two-flag form is used by every nullable
			/// numeric or date node in this file.
			/// </summary>
			public TimeZoneSort(bool nullable, bool wrapped)
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
			}

			/// <summary>
			/// Returns a new TimeZone node through the parameterless constructor, so neither flag
			/// is set on it by this method.
			/// </summary>
			public override SortNode CreateNode()
			{
				return new TimeZoneSort();
			}

			/// <summary>
			/// The TimeZone literal is the member name and the SQL column name.
			/// </summary>
			public override string Name { get { return "TimeZone"; } }
			public override string Property { get { return "TimeZone"; } }
			/// <summary>
			/// Next is always null.
			/// </summary>
			public override SortNode Next { get { return null; } set { } }


			/// <summary>
			/// Sorts by TimeZone, then follows CurrThenBy while Suc is true.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				this.Append<T>(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}


			/// <summary>
			/// Ascending decides the direction.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				this.Append<T>(ref Enum, default(Nullable<bool>), out next, out Suc);
			}


			/// <summary>
			/// Builds an int?-typed key and appends it.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum,
								Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				// Asc overrides Ascending when present.
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;
				// The key type is int?, so the member must be exactly int?; a plain int member
				// fails the as-cast below.
				Expression<Func<T, int?>>	pred;

				// The shared parameter, or d.
				ParameterExpression		p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;

				// TimeZone is read off the element or off the accessor's result.
				if (Provider.Accessor == null)
					pred = Expression.Lambda(Expression.PropertyOrField(p, "TimeZone"), p) as Expression<Func<T, int?>>;
				else
					pred = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "TimeZone"), p) as Expression<Func<T, int?>>;

				// The delegate returns null for records without a TimeZone.
				Func<T, int?> pred0 = pred.Compile();

				// Ordered queryable: TimeZone is added as a ThenBy key.
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					// Unordered queryable: TimeZone is the primary key.
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					// Ordered in-memory sequence: ThenBy on TimeZone.
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					// Plain sequence: ascending, Comparer<int?>.Default orders null, -5, 0, 3,
					// with null before every value.
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// The caller's p and cac are used.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;

				// p is stored for reuse.
				Provider.p = p;
				// cac must be built on p with an int? TimeZone member.
				Expression<Func<T, int?>>	pred = 
					Expression.Lambda(Expression.PropertyOrField(cac, "TimeZone"), p) as Expression<Func<T, int?>>;

				Func<T, int?> pred0 = pred.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Writes the TimeZone ORDER BY term.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// A comma only after earlier keys.
				string delimiter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

				// Schema and Users, or CurrentPath.
				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delimiter + rspecs.mapSchema("dbo") +
												rspecs._elq + "Users" + rspecs._erq + "." +
												rspecs._elq + "TimeZone" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
				else
					sqlexpr.OrderExpr.Append(delimiter + sqlexpr.CurrentPath + rspecs._elq + "TimeZone" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
			}


			/// <summary>
			/// The twenty column nodes other than TimeZone are offered.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode>	ff = new List<SortNode>(new SortNode[]
						{
							new IDSort(),
							new UsernameSort(),
							new PasswordSort(),
							new PasswordFormatSort(),
							new PasswordQuestionSort(true),
							new PasswordAnswerSort(true),
							new FirstNameSort(true),
							new LastNameSort(true),
							new CreateOnSort(),
							new IsAnonymousSort(),
							new IsApprovedSort(),
							new PasswordSaltSort(),
							new StatusSort(),
							new EmailSort(true),
							new FailedPasswordAnswerAttemptCountSort(true, true),
							new FailedPasswordAnswerAttemptWindowStartSort(true, true),
							new FailedPasswordAttemptCountSort(true, true),
							new FailedPasswordAttemptWindowStartSort(true, true),
							new LastLoginDateSort(true, true),
							new LastPasswordChangedDateSort(true, true)
						});

				// Nested chain handling.
				if (!IsTopChain)
				{
					foreach (SortNode currSN in ff)
					{
						currSN.IsTopChain = false;
					}

					// Needs PrevBy.
					if (PrevBy != null)
					{
						foreach (SortNode currSN in PrevBy.ThenBys)
						{
							if (currSN is CurrTableSortBase)
							{
								// The first current-table node is added, shared by reference.
								ff.Add(currSN);
								break;
							}
						}
					}
				}

				// The options array is stored.
				_thenBys = ff.ToArray();
			}
		}

		/// <summary>
		/// Orders by the FailedPasswordAnswerAttemptCount column with an int? key, created with
		/// both flags set.
		/// </summary>
		public class FailedPasswordAnswerAttemptCountSort : SortNode
		{
			public FailedPasswordAnswerAttemptCountSort()
			{ }
			/// <summary>
			/// Sets IsNullable and IsNullWrapped from the two arguments.
			/// </summary>
			public FailedPasswordAnswerAttemptCountSort(bool nullable, bool wrapped)
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
			}

			/// <summary>
			/// Returns a new node through the parameterless constructor; neither flag is set on it
			/// by this method.
			/// </summary>
			public override SortNode CreateNode()
			{
				return new FailedPasswordAnswerAttemptCountSort();
			}

			/// <summary>
			/// The literal is the member name and the SQL column name.
			/// </summary>
			public override string Name { get { return "FailedPasswordAnswerAttemptCount"; } }
			public override string Property { get { return "FailedPasswordAnswerAttemptCount"; } }
			/// <summary>
			/// Leaf node.
			/// </summary>
			public override SortNode Next { get { return null; } set { } }


			/// <summary>
			/// Sorts by the count, then follows CurrThenBy.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				this.Append<T>(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}


			/// <summary>
			/// Ascending decides the direction.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				this.Append<T>(ref Enum, default(Nullable<bool>), out next, out Suc);
			}


			/// <summary>
			/// Builds an int? key and appends it.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum,
								Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				// Asc overrides Ascending when given.
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;
				// The member must be int?, matching the lambda type.
				Expression<Func<T, int?>>	pred;

				// The chain's parameter, or d.
				ParameterExpression		p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;

				// Read off the element, or off the accessor's result when one is set.
				if (Provider.Accessor == null)
					pred = Expression.Lambda(Expression.PropertyOrField(p, "FailedPasswordAnswerAttemptCount"), p) as Expression<Func<T, int?>>;
				else
					pred = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "FailedPasswordAnswerAttemptCount"), p) as Expression<Func<T, int?>>;

				// Compiled for in-memory sorting.
				Func<T, int?> pred0 = pred.Compile();

				// Ordered queryable: ThenBy on the count.
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					// Unordered queryable: OrderBy on the count.
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					// Ordered in-memory sequence: the count breaks earlier ties.
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					// Plain sequence: with dir false, counts 4, 1, 0 come before null.
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// The caller's p and cac are used.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;

				// p is stored.
				Provider.p = p;
				// cac must be built on p with an int? member of this name.
				Expression<Func<T, int?>>	pred = 
					Expression.Lambda(Expression.PropertyOrField(cac, "FailedPasswordAnswerAttemptCount"), p) as Expression<Func<T, int?>>;

				Func<T, int?> pred0 = pred.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Writes this column's ORDER BY term.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// Comma handling.
				string delimiter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

				// The qualifier follows PathAppended.
				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delimiter + rspecs.mapSchema("dbo") +
												rspecs._elq + "Users" + rspecs._erq + "." +
												rspecs._elq + "FailedPasswordAnswerAttemptCount" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
				else
					sqlexpr.OrderExpr.Append(delimiter + sqlexpr.CurrentPath + rspecs._elq + "FailedPasswordAnswerAttemptCount" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
			}


			/// <summary>
			/// The twenty column nodes other than this count are offered.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode>	ff = new List<SortNode>(new SortNode[]
						{
							new IDSort(),
							new UsernameSort(),
							new PasswordSort(),
							new PasswordFormatSort(),
							new PasswordQuestionSort(true),
							new PasswordAnswerSort(true),
							new FirstNameSort(true),
							new LastNameSort(true),
							new CreateOnSort(),
							new IsAnonymousSort(),
							new IsApprovedSort(),
							new PasswordSaltSort(),
							new StatusSort(),
							new EmailSort(true),
							new TimeZoneSort(true, true),
							new FailedPasswordAnswerAttemptWindowStartSort(true, true),
							new FailedPasswordAttemptCountSort(true, true),
							new FailedPasswordAttemptWindowStartSort(true, true),
							new LastLoginDateSort(true, true),
							new LastPasswordChangedDateSort(true, true)
						});

				// Nested chain handling.
				if (!IsTopChain)
				{
					foreach (SortNode currSN in ff)
					{
						currSN.IsTopChain = false;
					}

					// Requires PrevBy.
					if (PrevBy != null)
					{
						foreach (SortNode currSN in PrevBy.ThenBys)
						{
							if (currSN is CurrTableSortBase)
							{
								// At most one current-table node, shared by reference.
								ff.Add(currSN);
								break;
							}
						}
					}
				}

				// The options array is stored.
				_thenBys = ff.ToArray();
			}
		}

		/// <summary>
		/// Orders by the FailedPasswordAnswerAttemptWindowStart column with a DateTime? key,
		/// created with both flags set.
		/// </summary>
		public class FailedPasswordAnswerAttemptWindowStartSort : SortNode
		{
			public FailedPasswordAnswerAttemptWindowStartSort()
			{ }
			/// <summary>
			/// Sets IsNullable and IsNullWrapped.
			/// </summary>
			public FailedPasswordAnswerAttemptWindowStartSort(bool nullable, bool wrapped)
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
			}

			/// <summary>
			/// Returns a new node without the flags.
			/// </summary>
			public override SortNode CreateNode()
			{
				return new FailedPasswordAnswerAttemptWindowStartSort();
			}

			/// <summary>
			/// The literal names both the member and the SQL column.
			/// </summary>
			public override string Name { get { return "FailedPasswordAnswerAttemptWindowStart"; } }
			public override string Property { get { return "FailedPasswordAnswerAttemptWindowStart"; } }
			/// <summary>
			/// Next is always null.
			/// </summary>
			public override SortNode Next { get { return null; } set { } }


			/// <summary>
			/// Sorts by the window start, then continues with CurrThenBy.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				this.Append<T>(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}


			/// <summary>
			/// Ascending decides the direction.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				this.Append<T>(ref Enum, default(Nullable<bool>), out next, out Suc);
			}


			/// <summary>
			/// Builds a DateTime? key and appends it.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum,
								Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				// Asc overrides Ascending when present.
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;
				// Unlike CreateOn, the key here is DateTime?, so the member must be nullable.
				Expression<Func<T, DateTime?>>	pred;

				// The shared parameter, or d.
				ParameterExpression		p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;

				// Read off the element, or off the accessor's result.
				if (Provider.Accessor == null)
					pred = Expression.Lambda(Expression.PropertyOrField(p, "FailedPasswordAnswerAttemptWindowStart"), p) as Expression<Func<T, DateTime?>>;
				else
					pred = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "FailedPasswordAnswerAttemptWindowStart"), p) as Expression<Func<T, DateTime?>>;

				// The delegate returns null where no window start is recorded.
				Func<T, DateTime?> pred0 = pred.Compile();

				// Ordered queryable: a secondary key.
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					// Unordered queryable: the primary key.
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					// Ordered in-memory sequence: ThenBy.
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					// Plain sequence: ascending, null comes first, then dates from earliest to
					// latest.
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// The caller's p and cac are used.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;

				// p is stored for reuse.
				Provider.p = p;
				// cac must be built on p with a DateTime? member of this name.
				Expression<Func<T, DateTime?>>	pred = 
					Expression.Lambda(Expression.PropertyOrField(cac, "FailedPasswordAnswerAttemptWindowStart"), p) as Expression<Func<T, DateTime?>>;

				Func<T, DateTime?> pred0 = pred.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Writes this column's ORDER BY term.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// Comma handling.
				string delimiter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

				// Schema and Users, or CurrentPath.
				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delimiter + rspecs.mapSchema("dbo") +
												rspecs._elq + "Users" + rspecs._erq + "." +
												rspecs._elq + "FailedPasswordAnswerAttemptWindowStart" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
				else
					sqlexpr.OrderExpr.Append(delimiter + sqlexpr.CurrentPath + rspecs._elq + "FailedPasswordAnswerAttemptWindowStart" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
			}


			/// <summary>
			/// The twenty column nodes other than this one are offered.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode>	ff = new List<SortNode>(new SortNode[]
						{
							new IDSort(),
							new UsernameSort(),
							new PasswordSort(),
							new PasswordFormatSort(),
							new PasswordQuestionSort(true),
							new PasswordAnswerSort(true),
							new FirstNameSort(true),
							new LastNameSort(true),
							new CreateOnSort(),
							new IsAnonymousSort(),
							new IsApprovedSort(),
							new PasswordSaltSort(),
							new StatusSort(),
							new EmailSort(true),
							new TimeZoneSort(true, true),
							new FailedPasswordAnswerAttemptCountSort(true, true),
							new FailedPasswordAttemptCountSort(true, true),
							new FailedPasswordAttemptWindowStartSort(true, true),
							new LastLoginDateSort(true, true),
							new LastPasswordChangedDateSort(true, true)
						});

				// Nested chain handling.
				if (!IsTopChain)
				{
					foreach (SortNode currSN in ff)
					{
						currSN.IsTopChain = false;
					}

					// Needs PrevBy.
					if (PrevBy != null)
					{
						foreach (SortNode currSN in PrevBy.ThenBys)
						{
							if (currSN is CurrTableSortBase)
							{
								// The first current-table node, added by reference.
								ff.Add(currSN);
								break;
							}
						}
					}
				}

				// The options array is stored.
				_thenBys = ff.ToArray();
			}
		}

		/// <summary>
		/// Orders by the FailedPasswordAttemptCount column with an int? key, created with both
		/// flags set.
		/// </summary>
		public class FailedPasswordAttemptCountSort : SortNode
		{
			public FailedPasswordAttemptCountSort()
			{ }
			/// <summary>
			/// Sets IsNullable and IsNullWrapped.
			/// </summary>
			public FailedPasswordAttemptCountSort(bool nullable, bool wrapped)
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
			}

			/// <summary>
			/// Returns a new node; the flags are not set by this method.
			/// </summary>
			public override SortNode CreateNode()
			{
				return new FailedPasswordAttemptCountSort();
			}

			/// <summary>
			/// The literal names the member and the SQL column.
			/// </summary>
			public override string Name { get { return "FailedPasswordAttemptCount"; } }
			public override string Property { get { return "FailedPasswordAttemptCount"; } }
			/// <summary>
			/// Leaf node.
			/// </summary>
			public override SortNode Next { get { return null; } set { } }


			/// <summary>
			/// Sorts by the count, then follows CurrThenBy.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				this.Append<T>(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}


			/// <summary>
			/// Ascending decides the direction.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				this.Append<T>(ref Enum, default(Nullable<bool>), out next, out Suc);
			}


			/// <summary>
			/// Builds an int? key and appends it.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum,
								Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				// Asc takes priority when present.
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;
				// The member must be int?.
				Expression<Func<T, int?>>	pred;

				// The chain's parameter, or d.
				ParameterExpression		p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;

				// Read off the element or the accessor's result.
				if (Provider.Accessor == null)
					pred = Expression.Lambda(Expression.PropertyOrField(p, "FailedPasswordAttemptCount"), p) as Expression<Func<T, int?>>;
				else
					pred = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "FailedPasswordAttemptCount"), p) as Expression<Func<T, int?>>;

				// Compiled for the enumerable branches.
				Func<T, int?> pred0 = pred.Compile();

				// Ordered queryable: ThenBy on the count.
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					// Unordered queryable: OrderBy on the count.
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					// Ordered in-memory sequence: ThenBy.
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					// Plain sequence: ascending puts null before 0, and 0 before 2.
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// The caller's p and cac are used.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;

				// p is stored.
				Provider.p = p;
				// cac must be built on p with an int? member of this name.
				Expression<Func<T, int?>>	pred = 
					Expression.Lambda(Expression.PropertyOrField(cac, "FailedPasswordAttemptCount"), p) as Expression<Func<T, int?>>;

				Func<T, int?> pred0 = pred.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Writes this column's ORDER BY term.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// Comma handling.
				string delimiter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

				// The qualifier follows PathAppended.
				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delimiter + rspecs.mapSchema("dbo") +
												rspecs._elq + "Users" + rspecs._erq + "." +
												rspecs._elq + "FailedPasswordAttemptCount" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
				else
					sqlexpr.OrderExpr.Append(delimiter + sqlexpr.CurrentPath + rspecs._elq + "FailedPasswordAttemptCount" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
			}


			/// <summary>
			/// The twenty column nodes other than this count are offered.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode>	ff = new List<SortNode>(new SortNode[]
						{
							new IDSort(),
							new UsernameSort(),
							new PasswordSort(),
							new PasswordFormatSort(),
							new PasswordQuestionSort(true),
							new PasswordAnswerSort(true),
							new FirstNameSort(true),
							new LastNameSort(true),
							new CreateOnSort(),
							new IsAnonymousSort(),
							new IsApprovedSort(),
							new PasswordSaltSort(),
							new StatusSort(),
							new EmailSort(true),
							new TimeZoneSort(true, true),
							new FailedPasswordAnswerAttemptCountSort(true, true),
							new FailedPasswordAnswerAttemptWindowStartSort(true, true),
							new FailedPasswordAttemptWindowStartSort(true, true),
							new LastLoginDateSort(true, true),
							new LastPasswordChangedDateSort(true, true)
						});

				// Nested chain handling.
				if (!IsTopChain)
				{
					foreach (SortNode currSN in ff)
					{
						currSN.IsTopChain = false;
					}

					// Requires PrevBy.
					if (PrevBy != null)
					{
						foreach (SortNode currSN in PrevBy.ThenBys)
						{
							if (currSN is CurrTableSortBase)
							{
								// One current-table node at most.
								ff.Add(currSN);
								break;
							}
						}
					}
				}

				// The options array is stored.
				_thenBys = ff.ToArray();
			}
		}

		/// <summary>
		/// Orders by the FailedPasswordAttemptWindowStart column with a DateTime? key, created with
		/// both flags set.
		/// </summary>
		public class FailedPasswordAttemptWindowStartSort : SortNode
		{
			public FailedPasswordAttemptWindowStartSort()
			{ }
			/// <summary>
			/// Sets IsNullable and IsNullWrapped.
			/// </summary>
			public FailedPasswordAttemptWindowStartSort(bool nullable, bool wrapped)
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
			}

			/// <summary>
			/// Returns a new node without the flags.
			/// </summary>
			public override SortNode CreateNode()
			{
				return new FailedPasswordAttemptWindowStartSort();
			}

			/// <summary>
			/// The literal is the member name and the SQL column name.
			/// </summary>
			public override string Name { get { return "FailedPasswordAttemptWindowStart"; } }
			public override string Property { get { return "FailedPasswordAttemptWindowStart"; } }
			/// <summary>
			/// Next is always null.
			/// </summary>
			public override SortNode Next { get { return null; } set { } }


			/// <summary>
			/// Sorts by the window start, then follows CurrThenBy.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				this.Append<T>(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}


			/// <summary>
			/// Ascending decides the direction.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				this.Append<T>(ref Enum, default(Nullable<bool>), out next, out Suc);
			}


			/// <summary>
			/// Builds a DateTime? key and appends it.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum,
								Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				// Asc overrides Ascending when given.
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;
				// The member must be DateTime?.
				Expression<Func<T, DateTime?>>	pred;

				// The shared parameter, or d.
				ParameterExpression		p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;

				// Read off the element or off the accessor's result.
				if (Provider.Accessor == null)
					pred = Expression.Lambda(Expression.PropertyOrField(p, "FailedPasswordAttemptWindowStart"), p) as Expression<Func<T, DateTime?>>;
				else
					pred = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "FailedPasswordAttemptWindowStart"), p) as Expression<Func<T, DateTime?>>;

				// Compiled for in-memory sorting.
				Func<T, DateTime?> pred0 = pred.Compile();

				// Ordered queryable: a secondary key.
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					// Unordered queryable: the primary key.
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					// Ordered in-memory sequence: ThenBy.
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					// Plain sequence: descending puts the latest start first and nulls last.
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// The caller's p and cac are used.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;

				// p is stored for reuse.
				Provider.p = p;
				// cac must be built on p with a DateTime? member of this name.
				Expression<Func<T, DateTime?>>	pred = 
					Expression.Lambda(Expression.PropertyOrField(cac, "FailedPasswordAttemptWindowStart"), p) as Expression<Func<T, DateTime?>>;

				Func<T, DateTime?> pred0 = pred.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Writes this column's ORDER BY term.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// Comma handling.
				string delimiter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

				// Schema and Users, or CurrentPath.
				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delimiter + rspecs.mapSchema("dbo") +
												rspecs._elq + "Users" + rspecs._erq + "." +
												rspecs._elq + "FailedPasswordAttemptWindowStart" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
				else
					sqlexpr.OrderExpr.Append(delimiter + sqlexpr.CurrentPath + rspecs._elq + "FailedPasswordAttemptWindowStart" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
			}


			/// <summary>
			/// The twenty column nodes other than this one are offered.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode>	ff = new List<SortNode>(new SortNode[]
						{
							new IDSort(),
							new UsernameSort(),
							new PasswordSort(),
							new PasswordFormatSort(),
							new PasswordQuestionSort(true),
							new PasswordAnswerSort(true),
							new FirstNameSort(true),
							new LastNameSort(true),
							new CreateOnSort(),
							new IsAnonymousSort(),
							new IsApprovedSort(),
							new PasswordSaltSort(),
							new StatusSort(),
							new EmailSort(true),
							new TimeZoneSort(true, true),
							new FailedPasswordAnswerAttemptCountSort(true, true),
							new FailedPasswordAnswerAttemptWindowStartSort(true, true),
							new FailedPasswordAttemptCountSort(true, true),
							new LastLoginDateSort(true, true),
							new LastPasswordChangedDateSort(true, true)
						});

				// Nested chain handling.
				if (!IsTopChain)
				{
					foreach (SortNode currSN in ff)
					{
						currSN.IsTopChain = false;
					}

					// Needs PrevBy.
					if (PrevBy != null)
					{
						foreach (SortNode currSN in PrevBy.ThenBys)
						{
							if (currSN is CurrTableSortBase)
							{
								// Added by reference, first match only.
								ff.Add(currSN);
								break;
							}
						}
					}
				}

				// The options array is stored.
				_thenBys = ff.ToArray();
			}
		}

		/// <summary>
		/// Orders by the LastLoginDate column with a DateTime? key, created with both flags set.
		/// </summary>
		public class LastLoginDateSort : SortNode
		{
			public LastLoginDateSort()
			{ }
			/// <summary>
			/// Sets IsNullable and IsNullWrapped.
			/// </summary>
			public LastLoginDateSort(bool nullable, bool wrapped)
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
			}

			/// <summary>
			/// Returns a new LastLoginDate node without the flags.
			/// </summary>
			public override SortNode CreateNode()
			{
				return new LastLoginDateSort();
			}

			/// <summary>
			/// The LastLoginDate literal is the member name and the SQL column name.
			/// </summary>
			public override string Name { get { return "LastLoginDate"; } }
			public override string Property { get { return "LastLoginDate"; } }
			/// <summary>
			/// Leaf node.
			/// </summary>
			public override SortNode Next { get { return null; } set { } }


			/// <summary>
			/// Sorts by LastLoginDate, then follows CurrThenBy.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				this.Append<T>(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}


			/// <summary>
			/// Ascending decides the direction.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				this.Append<T>(ref Enum, default(Nullable<bool>), out next, out Suc);
			}


			/// <summary>
			/// Builds a DateTime? key and appends it.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum,
								Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				// Asc overrides Ascending when present.
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;
				// The member must be DateTime?.
				Expression<Func<T, DateTime?>>	pred;

				// The chain's parameter, or d.
				ParameterExpression		p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;

				// Read off the element or off the accessor's result.
				if (Provider.Accessor == null)
					pred = Expression.Lambda(Expression.PropertyOrField(p, "LastLoginDate"), p) as Expression<Func<T, DateTime?>>;
				else
					pred = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "LastLoginDate"), p) as Expression<Func<T, DateTime?>>;

				// Returns null for records with no recorded login.
				Func<T, DateTime?> pred0 = pred.Compile();

				// Ordered queryable: LastLoginDate as a secondary key.
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					// Unordered queryable: LastLoginDate as the primary key.
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					// Ordered in-memory sequence: ThenBy.
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					// Plain sequence: with dir false, the most recent login comes first and
					// records with no login come last.
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// The caller's p and cac are used.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;

				// p is stored.
				Provider.p = p;
				// cac must be built on p with a DateTime? LastLoginDate member.
				Expression<Func<T, DateTime?>>	pred = 
					Expression.Lambda(Expression.PropertyOrField(cac, "LastLoginDate"), p) as Expression<Func<T, DateTime?>>;

				Func<T, DateTime?> pred0 = pred.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Writes the LastLoginDate ORDER BY term.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// Comma handling.
				string delimiter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

				// The qualifier follows PathAppended.
				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delimiter + rspecs.mapSchema("dbo") +
												rspecs._elq + "Users" + rspecs._erq + "." +
												rspecs._elq + "LastLoginDate" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
				else
					sqlexpr.OrderExpr.Append(delimiter + sqlexpr.CurrentPath + rspecs._elq + "LastLoginDate" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
			}


			/// <summary>
			/// The twenty column nodes other than LastLoginDate are offered.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode>	ff = new List<SortNode>(new SortNode[]
						{
							new IDSort(),
							new UsernameSort(),
							new PasswordSort(),
							new PasswordFormatSort(),
							new PasswordQuestionSort(true),
							new PasswordAnswerSort(true),
							new FirstNameSort(true),
							new LastNameSort(true),
							new CreateOnSort(),
							new IsAnonymousSort(),
							new IsApprovedSort(),
							new PasswordSaltSort(),
							new StatusSort(),
							new EmailSort(true),
							new TimeZoneSort(true, true),
							new FailedPasswordAnswerAttemptCountSort(true, true),
							new FailedPasswordAnswerAttemptWindowStartSort(true, true),
							new FailedPasswordAttemptCountSort(true, true),
							new FailedPasswordAttemptWindowStartSort(true, true),
							new LastPasswordChangedDateSort(true, true)
						});

				// Nested chain handling.
				if (!IsTopChain)
				{
					foreach (SortNode currSN in ff)
					{
						currSN.IsTopChain = false;
					}

					// Requires PrevBy.
					if (PrevBy != null)
					{
						foreach (SortNode currSN in PrevBy.ThenBys)
						{
							if (currSN is CurrTableSortBase)
							{
								// One shared current-table node at most.
								ff.Add(currSN);
								break;
							}
						}
					}
				}

				// The options array is stored.
				_thenBys = ff.ToArray();
			}
		}

		/// <summary>
		/// Orders by the LastPasswordChangedDate column with a DateTime? key, created with both
		/// flags set.
		/// </summary>
		public class LastPasswordChangedDateSort : SortNode
		{
			public LastPasswordChangedDateSort()
			{ }
			/// <summary>
			/// Sets IsNullable and IsNullWrapped.
			/// </summary>
			public LastPasswordChangedDateSort(bool nullable, bool wrapped)
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
			}

			/// <summary>
			/// Returns a new node; the flags are not set by this method.
			/// </summary>
			public override SortNode CreateNode()
			{
				return new LastPasswordChangedDateSort();
			}

			/// <summary>
			/// The literal names the member and the SQL column.
			/// </summary>
			public override string Name { get { return "LastPasswordChangedDate"; } }
			public override string Property { get { return "LastPasswordChangedDate"; } }
			/// <summary>
			/// Next is always null.
			/// </summary>
			public override SortNode Next { get { return null; } set { } }


			/// <summary>
			/// Sorts by LastPasswordChangedDate, then follows CurrThenBy.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				this.Append<T>(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}


			/// <summary>
			/// Ascending decides the direction.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				this.Append<T>(ref Enum, default(Nullable<bool>), out next, out Suc);
			}


			/// <summary>
			/// Builds a DateTime? key and appends it.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum,
								Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				// Asc takes priority when present.
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;
				// The member must be DateTime?.
				Expression<Func<T, DateTime?>>	pred;

				// The shared parameter, or d.
				ParameterExpression		p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;

				// Read off the element or off the accessor's result.
				if (Provider.Accessor == null)
					pred = Expression.Lambda(Expression.PropertyOrField(p, "LastPasswordChangedDate"), p) as Expression<Func<T, DateTime?>>;
				else
					pred = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "LastPasswordChangedDate"), p) as Expression<Func<T, DateTime?>>;

				// Compiled for the enumerable branches.
				Func<T, DateTime?> pred0 = pred.Compile();

				// Ordered queryable: a ThenBy key.
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					// Unordered queryable: an OrderBy key.
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					// Ordered in-memory sequence: ThenBy.
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					// Plain sequence: ascending puts null first, then the oldest change.
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// The caller's p and cac are used.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;

				// p is stored for reuse.
				Provider.p = p;
				// cac must be built on p with a DateTime? member of this name.
				Expression<Func<T, DateTime?>>	pred = 
					Expression.Lambda(Expression.PropertyOrField(cac, "LastPasswordChangedDate"), p) as Expression<Func<T, DateTime?>>;

				Func<T, DateTime?> pred0 = pred.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Writes this column's ORDER BY term.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// Comma handling.
				string delimiter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

				// Schema and Users, or CurrentPath.
				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delimiter + rspecs.mapSchema("dbo") +
												rspecs._elq + "Users" + rspecs._erq + "." +
												rspecs._elq + "LastPasswordChangedDate" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
				else
					sqlexpr.OrderExpr.Append(delimiter + sqlexpr.CurrentPath + rspecs._elq + "LastPasswordChangedDate" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
			}


			/// <summary>
			/// The twenty column nodes other than LastPasswordChangedDate are offered; this is the
			/// only list that ends with LastLoginDate.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode>	ff = new List<SortNode>(new SortNode[]
						{
							new IDSort(),
							new UsernameSort(),
							new PasswordSort(),
							new PasswordFormatSort(),
							new PasswordQuestionSort(true),
							new PasswordAnswerSort(true),
							new FirstNameSort(true),
							new LastNameSort(true),
							new CreateOnSort(),
							new IsAnonymousSort(),
							new IsApprovedSort(),
							new PasswordSaltSort(),
							new StatusSort(),
							new EmailSort(true),
							new TimeZoneSort(true, true),
							new FailedPasswordAnswerAttemptCountSort(true, true),
							new FailedPasswordAnswerAttemptWindowStartSort(true, true),
							new FailedPasswordAttemptCountSort(true, true),
							new FailedPasswordAttemptWindowStartSort(true, true),
							new LastLoginDateSort(true, true)
						});

				// Nested chain handling.
				if (!IsTopChain)
				{
					foreach (SortNode currSN in ff)
					{
						currSN.IsTopChain = false;
					}

					// Needs PrevBy.
					if (PrevBy != null)
					{
						foreach (SortNode currSN in PrevBy.ThenBys)
						{
							if (currSN is CurrTableSortBase)
							{
								// The first current-table node, added by reference.
								ff.Add(currSN);
								break;
							}
						}
					}
				}

				// The options array is stored.
				_thenBys = ff.ToArray();
			}
		}

		/// <summary>
		/// Stands for the Users table itself rather than one of its columns. It adds no key of its
		/// own and forwards ordering to the column node held in Next. In SQL, it clears the join
		/// path so that the following keys are qualified by the Users table again.
		/// </summary>
		public class CurrTableSort : CurrTableSortBase
		{
			/// <summary>
			/// Sets IsEntityAccess to true; nothing else is set.
			/// </summary>
			public CurrTableSort()
			{
				IsEntityAccess = true;
			}

			public override string Name { get { return "CurrentTable"; } }
			public override string Property { get { return "CurrentTable"; } }

			/// <summary>
			/// Unlike the column nodes, this node keeps a real successor. The field is null until
			/// Next is assigned.
			/// </summary>
			private SortNode _next = null;
			public override SortNode Next { get { return _next; } set { _next = value; } }

			public override string SetTypeID { get { return "UserSetDS"; } }

			/// <summary>
			/// The new node starts with Next null; this node's successor is not copied to it.
			/// </summary>
			public override SortNode CreateNode()
			{
				return new CurrTableSort();
			}

			/// <summary>
			/// next comes back null when Next was never assigned, which is why this method, unlike
			/// the column nodes, tests next for null before reading CurrThenBy.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				// When Next is set, next is the column node that applied the key, so the chain
				// continues from that node's CurrThenBy.
				this.Append<T>(ref Enum, out next, out Suc);

				if (next != null && next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}

			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				this.Append<T>(ref Enum, default(Nullable<bool>), out next, out Suc);
			}

			/// <summary>
			/// Applies no key itself. With Next set, it hands its parameter to Next, clears Next's
			/// accessor and lets Next decide Enum, next and Suc. With Next null, Enum is left
			/// unchanged, Suc is true and next is null, which ends UpdateQuery.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = null;
				if (Next != null)
				{
					// Copies Provider.p, which may be null; in that case Next creates its own d
					// parameter.
					Next.Provider.p = Provider.p;
					// With the accessor cleared, Next reads its column directly off the element
					// instead of off an earlier accessor path.
					Next.Provider.Accessor = null;
					Next.Append<T>(ref Enum, Asc, out next, out Suc);
				}
			}

			/// <summary>
			/// The caller's cac is not used. Only p is passed on through Next's Provider, and Next
			/// then builds its key on p directly.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = null;
				if (Next != null)
				{
					Next.Provider.p = p;
					Next.Provider.Accessor = null;
					Next.Append<T>(ref Enum, Asc, out next, out Suc);
				}
			}

			/// <summary>
			/// Writes no ORDER BY text. It clears the current join reference and the path state, so
			/// the next column's ToSql takes its schema-and-Users branch.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				joins.CurrentRef = null;
				sqlexpr.CurrentPath = "";
				sqlexpr.PathAppended = false;
			}

			/// <summary>
			/// Offers no then-by options; the column node that follows is reached through Next
			/// instead.
			/// </summary>
			protected override void loadOptions()
			{
			}
		}

		#endregion
	}
}
