/*
 * Exercises the query engine on the EventLog, EventStackFrame and User repositories: the sort and
 * filter token advisors, query generation over in-memory lists with ordering, filtering and paging
 * from a last item, and a parsed subscription filter. Tks turns strings into tokens. Run wires a
 * demo repository's provider to a list, generates the query, and returns the matched IDs as a
 * comma-separated string with the per-test prefix removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarreLix.RDB.Data.AspNetMember;
using Xunit;

namespace GarreLix.RDB.Tests
{
    public class QueryEngineTests
    {
        /// <summary>
        /// Each string becomes one token with only TkName set, so a whole filter expression passed
        /// as one string stays a single token.
        /// </summary>
        private static List<QToken> Tks(params string[] names)
        {
            return names.Select(n => new QToken { TkName = n }).ToList();
        }

        /// <summary>
        /// Names come back in the advisor's order, so Assert.Equal checks that order too.
        /// </summary>
        private static string[] Names(TokenOptions o)
        {
            return o.Options.Select(t => t.TkName).ToArray();
        }

        [Fact]
        public void SortAdvisorOffersFieldsDirectionsThenBysAndRelatedFields()
        {
            // With no tokens yet, fields and references are offered, references are flagged as
            // entity access, and the sort is not yet closable.
            var first = EventLogRepoBase.NextSorters(Tks());
            Assert.Contains("EventLevel", Names(first));
            Assert.True(first.Options.Single(t => t.TkName == "Application_Ref").IsEntityAccess);
            Assert.False(first.CanBeClosed);

            var dirs = EventLogRepoBase.NextSorters(Tks("EventLevel"));
            Assert.Equal(new[] { "asc", "desc" }, Names(dirs));
            Assert.False(dirs.CanBeClosed);

            // A field plus a direction makes a complete sort, so then-by fields appear and the
            // text form reads 'EventLevel Descending'.
            var thenBys = EventLogRepoBase.NextSorters(Tks("EventLevel", "desc"));
            Assert.Contains("TimeStamp_", Names(thenBys));
            Assert.True(thenBys.CanBeClosed);
            Assert.Equal("EventLevel Descending", thenBys.CurrentExpr);

            // A reference switches the options to the related entity's fields. After one of them
            // plus a direction, the CurrentTable option, shown as 'this', leads back to this
            // table's fields.
            var related = EventLogRepoBase.NextSorters(Tks("Application_Ref"));
            Assert.Equal(new[] { "ID", "Name", "DisplayName" }, Names(related));
            Assert.False(related.CanBeClosed);

            var back = EventLogRepoBase.NextSorters(Tks("Application_Ref", "Name", "desc"));
            Assert.Equal("this", back.Options.Single(t => t.TkName == "CurrentTable").DisplayAs);
            Assert.Equal("Application_Ref.Name Descending", back.CurrentExpr);

            var after = EventLogRepoBase.NextSorters(Tks("Application_Ref", "Name", "desc", "CurrentTable", "TimeStamp_", "asc"));
            Assert.Contains("LoggerName", Names(after));
            Assert.Equal("Application_Ref.Name Descending, TimeStamp_ Ascending", after.CurrentExpr);

            // An unknown field name throws a plain Exception.
            Assert.Throws<Exception>(() => EventLogRepoBase.NextSorters(Tks("EventLevel", "NoSuchField")));
        }

        /// <summary>
        /// tkstr is the partial text being typed; the tokens are what has been accepted so far.
        /// </summary>
        private static TokenOptions Filter(string tkstr, params string[] tks)
        {
            return EventLogRepoBase.NextFilters(new QueryExpresion { FilterTks = Tks(tks) }, tkstr);
        }

        [Fact]
        public void FilterAdvisorOffersOperatorsValuesAndGroupClose()
        {
            var start = Filter("");
            Assert.Contains("LoggerName", Names(start));
            Assert.Contains("Application_Ref.", Names(start));
            Assert.Contains("(", Names(start));
            Assert.False(start.CanBeClosed);
            // The prefix 'Logg' narrows the options to LoggerName alone.
            Assert.Equal(new[] { "LoggerName" }, Names(Filter("Logg")));

            var ops = Filter("", "LoggerName");
            Assert.Contains("==", Names(ops));
            Assert.Contains("contains", Names(ops));

            // A string field compared with == offers no options and asks for a quoted value;
            // EventLevel instead offers its fixed level list, unquoted.
            var str = Filter("", "LoggerName", "==");
            Assert.Empty(str.Options);
            Assert.True(str.QuoteVal);
            Assert.Equal(GarreLix.RDB.Data.AspNetMember.Resources.StringResources.StrValHint, str.Hint);

            var levels = Filter("", "EventLevel", "==");
            Assert.Equal(new[] { "OFF", "FATAL", "ERROR", "WARN", "INFO", "DEBUG", "ALL" }, Names(levels));
            Assert.False(levels.QuoteVal);

            var member = Filter("", "Application_Ref.");
            Assert.Contains("Name", Names(member));
            Assert.DoesNotContain("(", Names(member));

            // Inside an open group after a full comparison, only joins and the group close are
            // offered, and the expression stays unclosable until ')' is added.
            var open = Filter("", "(", "LoggerName", "==", "'core'");
            Assert.Equal(new[] { "&&", "||", ")" }, Names(open));
            Assert.Equal(TextToken.Kind.EndGroup + "", open.Options.Last().TkType);
            Assert.False(open.CanBeClosed);

            var closed = Filter("", "(", "LoggerName", "==", "'core'", ")");
            Assert.DoesNotContain(")", Names(closed));
            Assert.True(closed.CanBeClosed);
            Assert.Equal("( LoggerName == 'core' )", closed.CurrentExpr);

            // After '!' only a group may follow.
            Assert.Equal(new[] { "(" }, Names(Filter("", "!")));

            Assert.Throws<Exception>(() => Filter("", "LoggerName", "==", "core"));
        }

        /// <summary>
        /// k prefixes every ID so Run can strip it again. Log 3 has no application, and logs 2 and
        /// 5 have no locations.
        /// </summary>
        private static List<EventLog> Logs(string k)
        {
            var alpha = new Application_ { ID = k + "a", Name = "alpha" };
            var beta = new Application_ { ID = k + "b", Name = "beta" };
            Func<string, string, long, string, Application_, string[], EventLog> log = (id, level, ts, logger, app, classes) => new EventLog
            {
                ID = k + id, EventLevel = level, TimeStamp_ = ts, LoggerName = logger, AppID = app == null ? null : app.ID, Application_Ref = app,
                EventLocationEnum = classes.Select(c => new EventLocation { EventID = k + id, ClassName_ = c }).ToArray()
            };
            return new List<EventLog>
            {
                log("1", "ERROR", 10, "core", alpha, new[] { "Ctl" }),
                log("2", "ERROR", 30, "web", beta, new string[0]),
                log("3", "INFO", 20, "core", null, new[] { "Svc" }),
                log("4", "WARN", 20, "web", alpha, new[] { "Svc", "Ctl" }),
                log("5", "INFO", 5, "db", beta, new string[0])
            };
        }

        /// <summary>
        /// Source is replaced by the plain list before GenQuery. When last is given, the returned
        /// rows are those after it in the sort order.
        /// </summary>
        private static string Run(List<EventLog> logs, string k, string[] order, string filter, EventLog last = null)
        {
            var repo = new GarreLix.RDB.Data.AspNetMember.Demo.AspNetMemberRepo().CreateEventLogRepo();
            var qexpr = new QueryExpresion { OrderTks = Tks(order), FilterTks = filter == null ? null : Tks(filter) };
            var qp = repo.GetRepoQuery(qexpr, new EventLogSet()).Provider as EventLogRepoBase.QueryProvider;
            qp.Source = logs;
            bool ok;
            var result = qp.GenQuery(new CallContext(), last, out ok);
            Assert.True(ok);
            return string.Join(",", result.Select(d => d.ID.Substring(k.Length)));
        }

        [Fact]
        public void RepoQueryOrdersFiltersAndPagesAnInMemoryList()
        {
            string k = Guid.NewGuid().ToString("N");
            var logs = Logs(k);
            // EventLevel ascending, then TimeStamp_ descending: ERROR gives 2(30) and 1(10), INFO
            // gives 3(20) and 5(5), and WARN gives 4.
            Assert.Equal("2,1,3,5,4", Run(logs, k, new[] { "EventLevel", "TimeStamp_", "desc" }, null));
            // Starting after log 1 drops it and everything before it, leaving 3,5,4.
            Assert.Equal("3,5,4", Run(logs, k, new[] { "EventLevel", "TimeStamp_", "desc" }, null, logs[0]));
            Assert.Equal("1,3", Run(logs, k, new[] { "ID" }, "LoggerName == 'core'"));
            Assert.Equal("1,4", Run(logs, k, new[] { "ID" }, "Application_Ref. Name == 'alpha'"));
            Assert.Equal("1,4", Run(logs, k, new[] { "ID" }, "EventLocation. ClassName_ == 'Ctl'"));
            // 'web' or timestamp under 10 matches logs 2, 4 and 5, and excluding WARN removes 4.
            Assert.Equal("2,5", Run(logs, k, new[] { "ID" }, "( LoggerName == 'web' || TimeStamp_ < 10 ) && ! ( EventLevel == WARN )"));
            var withApp = logs.Where(d => d.Application_Ref != null).ToList();
            // Log 3 is removed because it has no application. Beta sorts before alpha when
            // descending, and ties take descending IDs: 5,2 then 4,1.
            Assert.Equal("5,2,4,1", Run(withApp, k, new[] { "Application_Ref", "Name", "desc" }, null));
            Assert.Equal("2,4,1", Run(withApp, k, new[] { "Application_Ref", "Name", "desc" }, null, logs[4]));
            // Alpha gives 1(10) and 4(20), then beta gives 5(5) and 2(30).
            Assert.Equal("1,4,5,2", Run(withApp, k, new[] { "Application_Ref", "Name", "CurrentTable", "TimeStamp_" }, null));
            Assert.Equal("4,5,2", Run(withApp, k, new[] { "Application_Ref", "Name", "CurrentTable", "TimeStamp_" }, null, logs[0]));
            // An incomplete comparison fails while the query is generated, with this exact
            // message.
            var ex = Assert.Throws<Exception>(() => Run(logs, k, new[] { "ID" }, "LoggerName =="));
            Assert.Equal("filter expression error", ex.Message);
        }

        [Fact]
        public void SubscriptionFilterMatchesUsersThroughRoles()
        {
            var admin = new Role { ID = 1, RoleName = "admin" };
            Func<bool, Role[], User> user = (approved, roles) => new User
            {
                ID = Guid.NewGuid().ToString(), Username = "u", IsApproved = approved,
                UsersInRoleEnum = roles.Select(r => new UsersInRole { RoleID = r.ID, RoleRef = r }).ToArray()
            };
            // ParseRepoFilter returns a delegate over User; the role-name test reaches through
            // UsersInRoleEnum and each RoleRef.
            var filter = UserRepoBase.ParseRepoFilter(new QueryExpresion { FilterTks = Tks("IsApproved == true && UsersInRole. RoleRef. RoleName == 'admin'") });
            Assert.True(filter(user(true, new[] { admin })));
            Assert.False(filter(user(true, new[] { new Role { ID = 2, RoleName = "guest" } })));
            Assert.False(filter(user(false, new[] { admin })));
            // With no filter tokens the result is null, not an always-true delegate.
            Assert.Null(UserRepoBase.ParseRepoFilter(new QueryExpresion()));
            // A non-boolean literal for a bool field throws.
            Assert.Throws<Exception>(() => UserRepoBase.ParseRepoFilter(new QueryExpresion { FilterTks = Tks("IsApproved == maybe") }));
        }

        [Fact]
        public void SortByAReferenceAloneOrdersByTheKeys()
        {
            var frames = new List<EventStackFrame> { new EventStackFrame { ID = 2, EventID = "b" }, new EventStackFrame { ID = 1, EventID = "a" } };
            var repo = new GarreLix.RDB.Data.AspNetMember.Demo.AspNetMemberRepo().CreateEventStackFrameRepo();
            var qp = repo.GetRepoQuery(new QueryExpresion { OrderTks = Tks("EventLocationRef") }, new EventStackFrameSet()).Provider as EventStackFrameRepoBase.QueryProvider;
            qp.Source = frames;
            bool ok;
            var result = qp.GenQuery(new CallContext(), null, out ok);
            Assert.True(ok);
            // Sorting by the reference alone returns the frames in their own ID order, 1 then 2.
            Assert.Equal("1,2", string.Join(",", result.Select(d => d.ID)));

            string k = Guid.NewGuid().ToString("N");
            // The logs likewise come back as 1,2,4,5 in ID order; grouping by application first
            // would have given 1,4,2,5.
            Assert.Equal("1,2,4,5", Run(Logs(k).Where(d => d.Application_Ref != null).ToList(), k, new[] { "Application_Ref" }, null));
        }
    }
}
