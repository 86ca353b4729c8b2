/*
 * Integration tests that drive the service classes end to end through the data layer. Each test
 * makes a CallContext with a random CallerID. Direct() also sets DirectDataAccess, while tests
 * that leave it unset expect repeated key reads to return the same instance. NewApp creates a
 * fresh Application_ first, since roles and members need a valid ApplicationID. The tests then
 * filter by that GUID so rows from other tests do not disturb their counts. The suite covers set
 * info, queries, paging, constraint groups, materialized references, delay-loaded fields,
 * hierarchies, queued updates, query advice, database save and load, duplex notifications, faults
 * and caching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using GarreLix.RDB.Data.AspNetMember;
using Xunit;

namespace GarreLix.RDB.Tests
{
    public class ServiceTests
    {
        private static CallContext Direct()
        {
            return new CallContext { CallerID = Guid.NewGuid().ToString(), DirectDataAccess = true };
        }

        /// <summary>
        /// The GUID serves as both ID and Name suffix, so later checks can expect Name "app-" +
        /// key. GetSetInfo with a null filter gives the unfiltered set.
        /// </summary>
        private static string NewApp(CallContext c)
        {
            var svc = new Application_Service2();
            var key = Guid.NewGuid().ToString();
            svc.AddOrUpdateEntities(c, svc.GetSetInfo(c, null), new[] { new Application_ { ID = key, Name = "app-" + key } });
            return key;
        }

        /// <summary>
        /// Returns the UpdatedItem of each result because those carry the store IDs. Callers index
        /// the result in the order the names were given.
        /// </summary>
        private static Role[] AddRoles(RoleService2 svc, CallContext c, string app, int? parent, params string[] names)
        {
            var roles = names.Select(n => new Role { RoleName = n, ApplicationID = app, ParentID = parent }).ToArray();
            return svc.AddOrUpdateEntities(c, svc.GetSetInfo(c, null), roles).ChangedEntities.Select(r => r.UpdatedItem).ToArray();
        }

        /// <summary>
        /// Each order string becomes its own token, so ("RoleName", "desc") yields two tokens. The
        /// whole filter is a single token, and a null filter gives an empty list, not null.
        /// </summary>
        private static QueryExpresion Query(string filter, params string[] order)
        {
            return new QueryExpresion
            {
                OrderTks = order.Select(o => new QToken { TkName = o }).ToList(),
                FilterTks = filter == null ? new List<QToken>() : new List<QToken> { new QToken { TkName = filter } }
            };
        }

        /// <summary>
        /// Produces ApplicationID == "&lt;guid&gt;"; the same text comes back as the filtered set's
        /// SetFilter.
        /// </summary>
        private static string AppFilter(string app)
        {
            return "ApplicationID == \"" + app + "\"";
        }

        [Fact]
        public void RoleSetInfoAddCountQueryDelete()
        {
            var svc = new RoleService2();
            var c = Direct();
            var app = NewApp(c);
            var all = svc.GetSetInfo(c, null);
            Assert.Contains(all.Sorters, s => s.TkName == "RoleName");
            var added = svc.AddOrUpdateEntities(c, all, new[] { "b", "a", "c" }.Select(n => new Role { RoleName = n, ApplicationID = app }).ToArray());
            // OpStatus is tested as a bit field, so masking with ItemAdded ignores any other bits
            // the result sets.
            Assert.All(added.ChangedEntities, r => Assert.Equal(OperationStatus.ItemAdded, r.OpStatus & OperationStatus.ItemAdded));
            Assert.Equal(all.EntityCount + 3, svc.GetSetInfo(c, null).EntityCount);

            var set = svc.GetSetInfo(c, AppFilter(app));
            // EntityCount is a long, hence 3L in the boxed comparison.
            Assert.Equal(new object[] { 3L, AppFilter(app) }, new object[] { set.EntityCount, set.SetFilter });
            Assert.Equal(1, svc.QueryEntityCount(c, set, Query("RoleName == \"b\"")));
            // A "desc" token after the field name reverses the order.
            Assert.Equal(new[] { "c", "b", "a" }, svc.QueryDatabase(c, set, Query(null, "RoleName", "desc")).Select(r => r.RoleName));
            // The limited query takes the first 2 rows in ascending order.
            Assert.Equal(new[] { "a", "b" }, svc.QueryDatabaseLimited(c, set, Query(null, "RoleName"), 2).Select(r => r.RoleName));

            // Deletes "b" and "c"; a null query then returns everything left in the filtered set.
            svc.DeleteEntities(c, set, added.ChangedEntities.Where(r => r.UpdatedItem.RoleName != "a").Select(r => r.UpdatedItem).ToArray());
            Assert.Equal(new[] { "a" }, svc.QueryDatabase(c, set, null).Select(r => r.RoleName));
        }

        [Fact]
        public void RolePagingFollowsPreviousLastItem()
        {
            var svc = new RoleService2();
            var c = Direct();
            var app = NewApp(c);
            AddRoles(svc, c, app, null, "r1", "r2", "r3", "r4", "r5");
            var set = svc.GetSetInfo(c, AppFilter(app));
            // With 2 items per page, 5 roles give 3 pages, and the last page starts and ends with
            // "r5".
            set.PageSize_ = 2;
            var q = Query(null, "RoleName");
            // A null previous item starts from the beginning. The block reports the total and
            // every page boundary.
            var block = svc.NextPageBlock(c, set, q, null);
            Assert.Equal(new object[] { 5L, 3, true }, new object[] { (long)block.TotalEntities, block.Pages.Length, block.IsLastBlock });
            Assert.Equal(new[] { "r1", "r2", "r3", "r4", "r5", "r5" }, block.Pages.SelectMany(p => new[] { p.FirstItem.RoleName, p.LastItem.RoleName }));
            Assert.Equal(new[] { "r1", "r2" }, svc.GetPageItems(c, set, q, null).Select(r => r.RoleName));
            // Passing the previous page's last item returns the items that follow it in sort
            // order: after "r2" comes "r3", "r4".
            Assert.Equal(new[] { "r3", "r4" }, svc.GetPageItems(c, set, q, block.Pages[0].LastItem).Select(r => r.RoleName));
            Assert.Equal(new[] { "r5" }, svc.GetPageItems(c, set, q, block.Pages[1].LastItem).Select(r => r.RoleName));
            // A block started after "r2" holds only the pages beginning "r3" and "r5".
            var rest = svc.NextPageBlock(c, set, q, block.Pages[0].LastItem);
            Assert.Equal(new[] { "r3", "r5" }, rest.Pages.Select(p => p.FirstItem.RoleName));
        }

        [Fact]
        public void RolePagingByUpperRefKeepsRootRoles()
        {
            var svc = new RoleService2();
            var c = Direct();
            var app = NewApp(c);
            var roots = AddRoles(svc, c, app, null, "a", "b");
            AddRoles(svc, c, app, roots[0].ID, "a1", "a2");
            AddRoles(svc, c, app, roots[1].ID, "b1");
            var set = svc.GetSetInfo(c, AppFilter(app));
            set.PageSize_ = 2;
            // Sorting by UpperRef then ID puts the roots "a" and "b" before their children in
            // ascending order; descending reverses the whole sequence.
            var expected = new Dictionary<string, string[]> { { "asc", new[] { "a", "b", "a1", "a2", "b1" } }, { "desc", new[] { "b1", "a2", "a1", "b", "a" } } };
            foreach (var dir in expected.Keys)
            {
                var q = Query(null, "UpperRef", "ID", dir);
                var seen = new List<string>();
                Role last = null;
                // Each call pages on from the last item seen. The seen.Count < 10 guard ends the
                // loop if paging never returns an empty page.
                for (var page = svc.GetPageItems(c, set, q, null).ToList(); page.Count > 0 && seen.Count < 10; page = svc.GetPageItems(c, set, q, last).ToList())
                {
                    seen.AddRange(page.Select(r => r.RoleName));
                    last = page.Last();
                }
                Assert.Equal(expected[dir], seen);
            }
        }

        [Fact]
        public void RoleConstraintQueries()
        {
            var svc = new RoleService2();
            var c = Direct();
            var app = NewApp(c);
            var parent = AddRoles(svc, c, app, null, "top").Single();
            AddRoles(svc, c, app, parent.ID, "x1", "x2");
            var set = svc.GetSetInfo(c, AppFilter(app));
            // under matches children of "top", roots matches roles with no parent, and none names
            // an application that does not exist.
            var under = new RoleSetConstraints { ApplicationIDWrap = new ForeignKeyData<string> { KeyValue = app }, ParentIDWrap = new ForeignKeyData<int?> { KeyValue = parent.ID } };
            var roots = new RoleSetConstraints { ApplicationIDWrap = new ForeignKeyData<string> { KeyValue = app }, ParentIDWrap = new ForeignKeyData<int?>() };
            var none = new RoleSetConstraints { ApplicationIDWrap = new ForeignKeyData<string> { KeyValue = "no-" + app }, ParentIDWrap = new ForeignKeyData<int?>() };
            Assert.Equal(2, svc.ConstraintQueryEntityCount(c, set, under, null));
            Assert.Equal(new[] { "x2" }, svc.ConstraintQuery(c, set, under, Query("RoleName == \"x2\"")).Select(r => r.RoleName));
            Assert.Equal(new[] { "x1" }, svc.ConstraintQueryLimited(c, set, under, Query(null, "RoleName"), 1).Select(r => r.RoleName));
            // Only matching constraint sets come back, each with FkeysIndex into the given array:
            // index 1 (under) with 2 items and index 2 (roots) with 1, flattened to 1, 2, 2, 1.
            // none, at index 0, is absent.
            var matches = svc.ConstraintsFindMatches(c, set, new[] { none, under, roots }, null);
            Assert.Equal(new[] { 1, 2, 2, 1 }, matches.SelectMany(m => new[] { m.FkeysIndex, (int)m.ItemCount }));

            // At the set's real EntityCount the result gives AllCounts 3 with no AvailableOnes
            // list.
            var counted = svc.QuerySetConstraints(c, set, null, 1, null);
            Assert.Equal(new object[] { 3L, null }, new object[] { counted.AllCounts, counted.AvailableOnes });
            // Once EntityCount is raised to 1000, the same call pages the constraint groups one at
            // a time. NextPageId then fetches the next group, here the one holding 2 items.
            set.EntityCount = 1000;
            var coll = svc.QuerySetConstraints(c, set, null, 1, null);
            Assert.Equal(3, coll.AllCounts);
            Assert.Single(coll.AvailableOnes);
            var next = svc.QuerySetConstraints(c, set, null, 1, coll.NextPageId);
            Assert.Equal(new[] { 2L }, next.AvailableOnes.Select(a => (long)a.ItemCount));
        }

        [Fact]
        public void MaterializeRelatedEntitiesAndChildSets()
        {
            var roles = new RoleService2();
            var c = Direct();
            var app = NewApp(c);
            var parent = AddRoles(roles, c, app, null, "p").Single();
            var child = AddRoles(roles, c, app, parent.ID, "k").Single();
            // Follows ApplicationID to the application created by NewApp, whose Name is "app-" +
            // key.
            Assert.Equal("app-" + app, roles.MaterializeApplication_Ref(c, child).Name);
            Assert.Equal("p", roles.MaterializeUpperRef(c, child).RoleName);
            // MaterializeRoles returns set info filtered by ParentID, not the items themselves;
            // MaterializeAllRoles returns the items.
            Assert.Equal("ParentID == " + parent.ID, roles.MaterializeRoles(c, parent).SetFilter);
            Assert.Equal(new[] { "k" }, roles.MaterializeAllRoles(c, parent).Select(r => r.RoleName));

            var apps = new Application_Service2();
            // All roles of the application, nested ones included. They are sorted because their
            // return order is not asserted.
            Assert.Equal(new[] { "k", "p" }, apps.MaterializeAllRoles(c, apps.LoadEntityByKey(c, app)).Select(r => r.RoleName).OrderBy(n => n));

            var users = new UserService2();
            var user = new User { Username = "u-" + app, Status = "OK" };
            // The test then reads user.ID, so adding is expected to write the store ID back into
            // the instance passed in.
            users.AddOrUpdateEntities(c, users.GetSetInfo(c, null), new[] { user });
            var members = new UserAppMemberService2();
            members.AddOrUpdateEntities(c, members.GetSetInfo(c, null), new[] { new UserAppMember { ApplicationID = app, UserID = user.ID, MemberStatus = "on" } });
            Assert.Equal(new[] { "on" }, users.MaterializeAllUserAppMembers(c, user).Select(m => m.MemberStatus));
            // A new instance carrying only the key fields is enough to resolve the user reference.
            Assert.Equal(user.Username, members.MaterializeUserRef(c, new UserAppMember { ApplicationID = app, UserID = user.ID }).Username);
        }

        [Fact]
        public void LoadByKeyNatureAndGraph()
        {
            var svc = new RoleService2();
            var c = Direct();
            var app = NewApp(c);
            var parent = AddRoles(svc, c, app, null, "p").Single();
            var child = AddRoles(svc, c, app, parent.ID, "k").Single();
            Assert.Equal("k", svc.LoadEntityByKey(c, child.ID).RoleName);
            // A missing key yields null, not an exception.
            Assert.Null(svc.LoadEntityByKey(c, -12345));
            // Lookup by nature uses RoleName, ApplicationID and ParentID; with a null parent, "k"
            // does not match.
            Assert.Equal(child.ID, svc.LoadEntityByNature(c, "k", app, parent.ID).Single().ID);
            Assert.Empty(svc.LoadEntityByNature(c, "k", app, null));

            // With null arguments the graph loads the application reference and the child roles.
            var graph = svc.LoadEntityGraphRecurs(c, parent.ID, null, null);
            Assert.Equal("app-" + app, graph.Application_Ref.Name);
            Assert.Equal(new[] { "k" }, graph.ChangedRoles.Select(r => r.RoleName));
            // Listing Application_ leaves Application_Ref null, yet the parent role is still
            // loaded.
            var up = svc.LoadEntityGraphRecurs(c, child.ID, new[] { EntitySetType.Application_ }, null);
            Assert.Null(up.Application_Ref);
            Assert.Equal("p", up.UpperRef.RoleName);
        }

        [Fact]
        public void DelayLoadedFieldsThroughServices()
        {
            var c = Direct();
            var app = NewApp(c);
            var roles = new RoleService2();
            var role = AddRoles(roles, c, app, null, "d").Single();
            roles.UpdateEntityDescription(c, role.ID, "about");
            Assert.Equal("about", roles.LoadEntityDescription(c, role.ID));
            // Description is stored apart from the row, so a load by key leaves it null.
            Assert.Null(roles.LoadEntityByKey(c, role.ID).Description);

            var users = new UserService2();
            var user = new User { Username = "u-" + app, Status = "OK" };
            users.AddOrUpdateEntities(c, users.GetSetInfo(c, null), new[] { user });
            var members = new UserAppMemberService2();
            // Object initializers assign in order, so StartAutoUpdating is on before Comment is
            // set and the comment is saved as modified.
            members.AddOrUpdateEntities(c, members.GetSetInfo(c, null), new[] { new UserAppMember { ApplicationID = app, UserID = user.ID, StartAutoUpdating = true, Comment = "first" } });
            Assert.Equal("first", members.LoadEntityComment(c, app, user.ID));
            members.UpdateEntityComment(c, app, user.ID, "second");
            Assert.Equal("second", members.LoadEntityComment(c, app, user.ID));

            var types = new UserProfileTypeService2();
            var type = new UserProfileType();
            // type.ID and profile.ID are read back after the add, so these calls also rely on the
            // IDs being written into the passed objects.
            types.AddOrUpdateEntities(c, types.GetSetInfo(c, null), new[] { type });
            var profiles = new UserProfileService2();
            var profile = new UserProfile { PropName = "p", ApplicationID = app, TypeID = type.ID, UserID = user.ID, StringValue = "s" };
            profiles.AddOrUpdateEntities(c, profiles.GetSetInfo(c, null), new[] { profile });
            Assert.Equal("s", profiles.LoadEntityStringValue(c, profile.ID));
            profiles.UpdateEntityStringValue(c, profile.ID, "t");
            profiles.UpdateEntityBinaryValue(c, profile.ID, new byte[] { 7, 8 });
            Assert.Equal("t", profiles.LoadEntityStringValue(c, profile.ID));
            Assert.Equal(new byte[] { 7, 8 }, profiles.LoadEntityBinaryValue(c, profile.ID));

            var logs = new EventLogService2();
            var log = new EventLog { ID = Guid.NewGuid().ToString(), AppID = app, Message_ = "m", ExceptionInfo = "boom", MessageLong = "long text" };
            logs.AddOrUpdateEntities(c, logs.GetSetInfo(c, null), new[] { log });
            // ExceptionInfo is delay-loaded: absent from a load by key but available through its
            // own loader.
            Assert.Null(logs.LoadEntityByKey(c, log.ID).ExceptionInfo);
            Assert.Equal("boom", logs.LoadEntityExceptionInfo(c, log.ID));
            Assert.Equal("long text", logs.LoadEntityMessageLong(c, log.ID));
        }

        [Fact]
        public void RoleHierarchy()
        {
            var svc = new RoleService2();
            var c = Direct();
            var app = NewApp(c);
            var top = AddRoles(svc, c, app, null, "top").Single();
            var mid = AddRoles(svc, c, app, top.ID, "mid").Single();
            var low = AddRoles(svc, c, app, mid.ID, "low1", "low2");
            // Roots are gathered across all applications, so the test checks membership only.
            var roots = svc.LoadEntitySetRoots(c).Select(n => n.DataBehind.ID).ToList();
            Assert.Contains(top.ID, roots);
            Assert.DoesNotContain(mid.ID, roots);
            // The parent and children queries take a node wrapper, with the role in DataBehind.
            var midNode = new EntityAbs<Role> { DataBehind = mid };
            Assert.Equal(top.ID, svc.LoadEntityParent(c, midNode).DataBehind.ID);
            Assert.Equal(new[] { "low1", "low2" }, svc.LoadEntityChildren(c, midNode).Select(n => n.DataBehind.RoleName).OrderBy(n => n));

            // From "mid", the full hierarchy reaches "top", which has no upper node, and two leaf
            // children.
            var full = svc.LoadEntityFullHierarchyRecurs(c, mid);
            Assert.Equal("top", full.UpperNode.DataBehind.RoleName);
            Assert.Null(full.UpperNode.UpperNode);
            Assert.Equal(2, full.ChildNodes.Count);
            Assert.All(full.ChildNodes, n => Assert.Empty(n.ChildNodes));
            // Limiting to 1 level up and 0 down from "low1" stops at "mid", whose UpperNode stays
            // null.
            var part = svc.LoadEntityHierarchyRecurs(c, low[0], 1, 0);
            Assert.Equal("mid", part.UpperNode.DataBehind.RoleName);
            Assert.Null(part.UpperNode.UpperNode);
        }

        [Fact]
        public void QueuedAddOrUpdateIsAppliedInBackground()
        {
            var svc = new RoleService2();
            var c = Direct();
            var app = NewApp(c);
            var id = AddRoles(svc, c, app, null, "q0").Single().ID;
            // Two separately loaded copies each change a different field, so each batch must merge
            // without losing the other's change.
            var shown = svc.LoadEntityByKey(c, id);
            shown.StartAutoUpdating = true;
            shown.DisplayName = "shown";
            var about = svc.LoadEntityByKey(c, id);
            about.StartAutoUpdating = true;
            about.Description = "about";
            svc.EnqueueNewOrUpdateEntities(c, svc.GetSetInfo(c, null), new[] { new Role { RoleName = "q1", ApplicationID = app }, shown });
            svc.EnqueueNewOrUpdateEntities(c, svc.GetSetInfo(c, null), new[] { about });
            var set = svc.GetSetInfo(c, AppFilter(app));
            // The filtered count is still 1 right after enqueueing, so the enqueue calls return
            // before the work is applied.
            Assert.Equal(1, set.EntityCount);
            // Polls every 250 ms for up to 30 s until the second batch's Description shows up.
            for (var until = DateTime.Now.AddSeconds(30); svc.LoadEntityDescription(c, id) == null && DateTime.Now < until; Thread.Sleep(250)) { }
            // A null DisplayName concatenates as empty, giving "q1:".
            Assert.Equal(new[] { "q0:shown", "q1:" }, svc.QueryDatabase(c, set, Query(null, "RoleName")).Select(r => r.RoleName + ":" + r.DisplayName));
            Assert.Equal("about", svc.LoadEntityDescription(c, id));
        }

        [Fact]
        public void QueryAdvisorOffersNextSortersAndFilters()
        {
            var svc = new RoleService2();
            var c = Direct();
            // With no tokens yet, the advisor offers field names.
            var first = svc.GetNextSorterOps(c, new List<QToken>());
            Assert.Contains(first.Options, o => o.TkName == "RoleName");
            // After a field, only "asc" and "desc" are offered, in that order.
            var dir = svc.GetNextSorterOps(c, new List<QToken> { new QToken { TkName = "RoleName" } });
            Assert.Equal(new[] { "asc", "desc" }, dir.Options.Select(o => o.TkName));

            // An empty filter cannot be closed and starts with field names.
            var start = svc.GetNextFilterOps(c, Query(null, "ID"), "");
            Assert.Contains(start.Options, o => o.TkName == "RoleName");
            Assert.False(start.CanBeClosed);
            var op = svc.GetNextFilterOps(c, Query("RoleName", "ID"), "");
            Assert.Contains(op.Options, o => o.TkName == "==");
            // A complete comparison can be closed and may be extended with "&&".
            var done = svc.GetNextFilterOps(c, Query("RoleName == \"x\"", "ID"), "");
            Assert.True(done.CanBeClosed);
            Assert.Contains(done.Options, o => o.TkName == "&&");
        }

        [Fact]
        public void ManagementServiceContextInfoSaveAndLoad()
        {
            var svc = new AspNetMemberService2();
            // A missing CallerID is filled in, and an existing one is kept unchanged.
            var c = svc.InitializeCallContext(new CallContext());
            Assert.False(string.IsNullOrEmpty(c.CallerID));
            Assert.Equal("keep", svc.InitializeCallContext(new CallContext { CallerID = "keep" }).CallerID);
            Assert.False(string.IsNullOrEmpty(svc.SignInService(null, new CallerCredentials()).CallerID));

            var before = svc.GetDatabaseInfo(c);
            var users = new UserService2();
            var name = "u-" + Guid.NewGuid();
            users.AddOrUpdateEntities(c, users.GetSetInfo(c, null), new[] { new User { Username = name, Status = "OK" } });
            var info = svc.GetDatabaseInfo(c);
            Assert.Equal(before.Users.EntityCount + 1, info.Users.EntityCount);
            Assert.True(info.IsDBUserLoaded);

            // SaveDatabase writes each table into RepoLoader.DataPath, for example User.xtable.
            // After the user is deleted, LoadDatabase restores that snapshot, so the user returns.
            try
            {
                Assert.True(svc.SaveDatabase(c));
                Assert.True(File.Exists(Path.Combine(RepoLoader.DataPath, "User.xtable")));
                users.DeleteEntities(c, users.GetSetInfo(c, null), users.LoadEntityByNature(c, name).ToArray());
                Assert.Empty(users.LoadEntityByNature(Direct(), name));
                Assert.True(svc.LoadDatabase(c));
                Assert.Equal(name, users.LoadEntityByNature(Direct(), name).Single().Username);
                Assert.True(svc.CreateDatabase(c));
            }
            finally
            {
                // Removes the data directory and its files even when an assertion fails, so later
                // runs do not load this snapshot.
                Directory.Delete(RepoLoader.DataPath, true);
            }
        }

        /// <summary>
        /// Records the JSON of each change notification. Add is locked because callbacks may arrive
        /// on more than one thread.
        /// </summary>
        private class Notices : IServiceNotificationCallback
        {
            public readonly List<string> Received = new List<string>();
            public void EntityChanged(EntitySetType setType, int status, string entityJson) { lock (Received) Received.Add(entityJson); }
        }

        [Fact]
        public void SubscriptionThroughDuplexServiceReceivesChanges()
        {
            // Binding to port 0 lets the system pick a free port. The listener is stopped so the
            // service host can bind that port.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var address = "net.tcp://127.0.0.1:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port + "/AspNetMemberService3";
            listener.Stop();
            var host = new ServiceHost(typeof(AspNetMemberService3));
            host.AddServiceEndpoint(typeof(IAspNetMemberService3), new NetTcpBinding(SecurityMode.None), address);
            host.Open();
            try
            {
                var notices = new Notices();
                // The InstanceContext routes server callbacks to notices over the same TCP
                // channel.
                var client = new DuplexChannelFactory<IAspNetMemberService3>(new InstanceContext(notices), new NetTcpBinding(SecurityMode.None), address).CreateChannel();
                var c = Direct();
                var owner = Guid.NewGuid().ToString();
                // The owner and name given here must be repeated when unsubscribing.
                client.SubscribeToUpdates(c, owner, "apps", new[] { new SetSubscription { EntityType = EntitySetType.Application_ } });
                var app = NewApp(c);
                // Polls every 100 ms for up to 30 s until a notice mentions the new application's
                // key.
                for (var until = DateTime.Now.AddSeconds(30); DateTime.Now < until && !notices.Received.Any(n => n.Contains(app)); Thread.Sleep(100)) { }
                Assert.Contains(notices.Received, n => n.Contains(app));
                client.UnsubscribeToUpdates(c, owner, "apps");
                var later = NewApp(c);
                // A fixed wait gives any late notice time to arrive before asserting that none
                // came for the second application.
                Thread.Sleep(500);
                Assert.DoesNotContain(notices.Received, n => n.Contains(later));
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void FailingCallSurfacesAsFaultException()
        {
            var c = Direct();
            var roles = new RoleService2();
            // An ApplicationID that does not exist surfaces as a FaultException whose message
            // names the foreign-key problem but not the implementation class.
            var fault = Assert.Throws<FaultException>(() => roles.AddOrUpdateEntities(c, roles.GetSetInfo(c, null), new[] { new Role { RoleName = "orphan", ApplicationID = "missing-" + Guid.NewGuid() } }));
            Assert.Contains("Foreign key invalid!", fault.Message);
            Assert.DoesNotContain("RoleServiceImpl", fault.Message);
            // An incomplete filter expression also faults.
            Assert.Throws<FaultException>(() => roles.GetSetInfo(c, "RoleName =="));
        }

        [Fact]
        public async Task FailedEnqueueLeavesCachedReadsWorking()
        {
            var svc = new RoleService2();
            var c = new CallContext { CallerID = Guid.NewGuid().ToString() };
            var app = NewApp(c);
            var role = AddRoles(svc, c, app, null, "kept").Single();
            // A context without CallerID makes the enqueue throw.
            Assert.ThrowsAny<Exception>(() => svc.EnqueueNewOrUpdateEntities(new CallContext(), svc.GetSetInfo(c, null), new[] { new Role { RoleName = "lost", ApplicationID = app } }));
            var read = Task.Run(() => svc.LoadEntityByKey(c, role.ID));
            // WhenAny returns the read task only if it finishes within 10 s, so a read that blocks
            // after the failure fails the test instead of hanging it.
            Assert.Same(read, await Task.WhenAny(read, Task.Delay(TimeSpan.FromSeconds(10))));
            Assert.Equal("kept", (await read).RoleName);
        }

        [Fact]
        public void CachedReadIsConsistentAndUpdateEvictsIt()
        {
            var svc = new RoleService2();
            var c = new CallContext { CallerID = Guid.NewGuid().ToString() };
            var app = NewApp(c);
            var role = AddRoles(svc, c, app, null, "cached").Single();
            var first = svc.LoadEntityByKey(c, role.ID);
            // Without DirectDataAccess, a second read by key returns the very same instance.
            Assert.Same(first, svc.LoadEntityByKey(c, role.ID));
            Assert.Null(first.DisplayName);

            // Loaded with a direct context, this is a separate instance from the cached one.
            var edit = svc.LoadEntityByKey(Direct(), role.ID);
            edit.StartAutoUpdating = true;
            edit.DisplayName = "shown";
            svc.AddOrUpdateEntities(c, svc.GetSetInfo(c, null), new[] { edit });
            // After the update, reads by key and by nature both see "shown", so the cached copies
            // are refreshed.
            Assert.Equal("shown", svc.LoadEntityByKey(c, role.ID).DisplayName);
            Assert.Equal("shown", svc.LoadEntityByNature(c, "cached", app, null).Single().DisplayName);
        }

        [Fact]
        public void CachedHierarchyOfMissingRoleIsNull()
        {
            var svc = new RoleService2();
            var c = new CallContext { CallerID = Guid.NewGuid().ToString() };
            // An ID with no stored role gives null from both hierarchy loaders.
            Assert.Null(svc.LoadEntityFullHierarchyRecurs(c, new Role { ID = -999 }));
            Assert.Null(svc.LoadEntityHierarchyRecurs(c, new Role { ID = -999 }, 1, 1));
        }

        [Fact]
        public void FilterAdviceWithoutSortOrder()
        {
            // With no order tokens, the advisor still offers field names.
            var ops = new RoleService2().GetNextFilterOps(Direct(), Query(null), "");
            Assert.Contains(ops.Options, o => o.TkName == "RoleName");
        }

        [Fact]
        public void NewRolesWithTemporaryIdsGetStoreIds()
        {
            var svc = new RoleService2();
            var c = Direct();
            var app = NewApp(c);
            // Negative IDs are temporary: the child's ParentID -1 refers to the parent in the same
            // batch.
            var r = svc.AddOrUpdateEntities(c, svc.GetSetInfo(c, null), new[] { new Role { ID = -1, RoleName = "p", ApplicationID = app }, new Role { ID = -2, RoleName = "k", ApplicationID = app, ParentID = -1 } });
            var p = r.ChangedEntities[0].UpdatedItem;
            Assert.True(p.ID > 0 && r.ChangedEntities[1].UpdatedItem.ID > 0);
            // After the add, both get store IDs and the child's ParentID is rewritten to the
            // parent's new ID.
            Assert.Equal(p.ID, r.ChangedEntities[1].UpdatedItem.ParentID);
        }
    }
}
