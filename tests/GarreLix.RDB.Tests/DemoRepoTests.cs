/*
 * Exercises the demo member repository family end to end. Each test opens a fresh family through
 * Open, which sets up its database with a test CallContext, then adds entities through
 * repositories created from that family. Results are checked through key and natural-key lookups,
 * hierarchy and constraint queries, paging, saving and reloading files, and change subscriptions.
 * Names carry a Key() suffix so they never repeat between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarreLix.RDB.Data.AspNetMember;
using Xunit;
using Family = GarreLix.RDB.Data.AspNetMember.Demo.AspNetMemberRepo;

namespace GarreLix.RDB.Tests
{
    public class DemoRepoTests
    {
        /// <summary>
        /// Records every change notification in arrival order, so a test can assert both the number
        /// of calls and their set type, status and JSON.
        /// </summary>
        private class Listener : IServiceNotificationCallback
        {
            public readonly List<Tuple<EntitySetType, int, string>> Calls = new List<Tuple<EntitySetType, int, string>>();
            public void EntityChanged(EntitySetType setType, int status, string entityJson)
            {
                Calls.Add(Tuple.Create(setType, status, entityJson));
            }
        }

        /// <summary>
        /// Returns the family as its base type, with its database set up under a context whose
        /// CallerID is "tdemo".
        /// </summary>
        private static AspNetMemberRepoBase Open(out CallContext cntx)
        {
            var family = new Family();
            cntx = new CallContext { CallerID = "tdemo" };
            RepoLoader.SetupRepoDatabase(cntx, family);
            return family;
        }

        private static string Key()
        {
            // The "N" format gives 32 hex digits with no hyphens.
            return Guid.NewGuid().ToString("N");
        }

        private static User NewUser()
        {
            return new User { Username = "u" + Key(), CreateOn = DateTime.UtcNow };
        }

        /// <summary>
        /// Builds the chain root, then child, then leaf in a new application. Order matters,
        /// because each add fills in the ID that the next role uses as ParentID.
        /// </summary>
        private static Role[] AddRoleTree(AspNetMemberRepoBase family, CallContext cntx, out string appId)
        {
            var repo = family.CreateRoleRepo();
            var root = new Role { RoleName = "root", Application_Ref = new Application_ { Name = "app" + Key() } };
            var res = repo.RepoAddOrUpdate(cntx, root);
            // The root brings an unsaved application with it, so the add reports ItemAdded plus
            // DownstreamItemChanged and fills root.ApplicationID.
            Assert.Equal(OperationStatus.ItemAdded | OperationStatus.DownstreamItemChanged, res.OpStatus);
            appId = root.ApplicationID;
            // Description is flagged as modified so that the add stores it; later tests read
            // "child-d" back.
            var child = new Role { RoleName = "child", ApplicationID = appId, ParentID = root.ID, Description = "child-d", IsDescriptionModified = true };
            repo.RepoAddOrUpdate(cntx, child);
            var leaf = new Role { RoleName = "leaf", ApplicationID = appId, ParentID = child.ID };
            repo.RepoAddOrUpdate(cntx, leaf);
            return new[] { root, child, leaf };
        }

        private static SortToken Filter(RoleRepoBase repo, string filter)
        {
            // Turns one filter expression, such as RoleName == "child", into a query token for
            // RoleSet.
            return repo.GetRepoQuery(new QueryExpresion { FilterTks = new List<QToken> { new QToken { TkName = filter } } }, new RoleSet());
        }

        [Fact]
        public void GraphAddLookupAndCascadeRemove()
        {
            var family = Open(out var cntx);
            var profiles = family.CreateUserProfileRepo();
            var profile = new UserProfile
            {
                PropName = "p" + Key(),
                StringValue = "s",
                Application_Ref = new Application_ { Name = "app" + Key() },
                UserRef = NewUser(),
                UserProfileTypeRef = new UserProfileType()
            };
            // One add of a profile whose three references are unsaved also creates the
            // application, the user and the profile type.
            var res = profiles.RepoAddOrUpdate(cntx, profile);

            Assert.Equal(OperationStatus.ItemAdded | OperationStatus.DownstreamItemChanged, res.OpStatus);
            Assert.True(profile.IsPersisted);
            var app = family.CreateApplication_Repo().RepoLookupByNature(cntx, profile.Application_Ref.Name).Single();
            var user = family.CreateUserRepo().RepoLookupByNature(cntx, profile.UserRef.Username).Single();
            // The foreign keys written into the profile must equal the IDs that the added
            // dependants received.
            Assert.Equal(new object[] { app.ID, user.ID, profile.UserProfileTypeRef.ID }, new object[] { profile.ApplicationID, profile.UserID, profile.TypeID });
            Assert.NotNull(family.CreateUserProfileTypeRepo().RepoLookupByKey(cntx, profile.TypeID));
            var stored = profiles.RepoLookupByKey(cntx, profile.ID);
            Assert.Equal(profile.PropName, stored.PropName);
            Assert.Equal(profile.ID, profiles.RepoLookupByNature(cntx, profile.PropName, profile.UserID).Single().ID);

            var member = new UserAppMember { ApplicationID = app.ID, UserID = user.ID };
            family.CreateUserAppMemberRepo().RepoAddOrUpdate(cntx, member);
            // The user has exactly one application membership, the one just added.
            Assert.Single(family.CreateUserRepo().RepoQueryAllLowerUserAppMembers(cntx, user, null));

            // Removing the application also removes the profile and the membership that point at
            // it. The user itself stays, as its lookup below shows.
            family.CreateApplication_Repo().RepoRemove(cntx, app);
            Assert.Null(family.CreateApplication_Repo().RepoLookupByKey(cntx, app.ID));
            Assert.Null(profiles.RepoLookupByKey(cntx, profile.ID));
            Assert.Null(family.CreateUserAppMemberRepo().RepoLookupByKey(cntx, app.ID, user.ID));
            Assert.NotNull(family.CreateUserRepo().RepoLookupByKey(cntx, user.ID));
        }

        [Fact]
        public void UpdateMergesFlaggedFieldsAndRefusesInvalidItems()
        {
            var family = Open(out var cntx);
            var profiles = family.CreateUserProfileRepo();
            var profile = new UserProfile { PropName = "p" + Key(), StringValue = "old", BinaryValue = new byte[] { 1 }, Application_Ref = new Application_ { Name = "app" + Key() }, UserRef = NewUser(), UserProfileTypeRef = new UserProfileType() };
            profiles.RepoAddOrUpdate(cntx, profile);
            UserProfile Edit() => new UserProfile { PropName = profile.PropName, UserID = profile.UserID, ApplicationID = profile.ApplicationID, TypeID = profile.TypeID, StringValue = "new", IsStringValueModified = true, BinaryValue = new byte[] { 2 } };

            // Marking the edit as persisted makes the add an update matched to the stored profile,
            // whose ID it receives.
            var edit = Edit();
            edit.IsPersisted = true;
            var res = profiles.RepoAddOrUpdate(cntx, edit);
            // Only StringValue is flagged as modified, so BinaryValue is left out (ItemSkipped)
            // and the stored bytes stay { 1 }.
            Assert.Equal(OperationStatus.ItemUpdated | OperationStatus.ItemSkipped, res.OpStatus);
            Assert.Equal(profile.ID, edit.ID);
            Assert.Equal("new", profiles.RepoLoadEntityStringValue(cntx, profile.ID).Item1);
            Assert.Equal(new byte[] { 1 }, profiles.RepoLoadEntityBinaryValue(cntx, profile.ID).Item1);

            // The same edit without IsPersisted collides with the stored natural key and throws.
            var ex = Assert.Throws<Exception>(() => profiles.RepoAddOrUpdate(cntx, Edit()));
            Assert.Equal("Overwriting existing entity is not allowed", ex.Message);
            // A profile that points at an application that does not exist is rejected with an
            // exception.
            Assert.Throws<Exception>(() => profiles.RepoAddOrUpdate(cntx, new UserProfile { PropName = "x" + Key(), UserID = profile.UserID, ApplicationID = "missing" + Key(), TypeID = profile.TypeID }));

            // With IgnoreInvalideItems set, the same two cases return status codes instead of
            // throwing.
            var lenient = new CallContext { IgnoreInvalideItems = true };
            RepoLoader.SetupRepoDatabase(lenient, family);
            Assert.Equal(OperationStatus.ItemNoOp, profiles.RepoAddOrUpdate(lenient, Edit()).OpStatus);
            var orphan = new UserProfile { PropName = "x" + Key(), UserID = profile.UserID, ApplicationID = "missing" + Key(), TypeID = profile.TypeID };
            Assert.Equal(OperationStatus.ItemInvalide, profiles.RepoAddOrUpdate(lenient, orphan).OpStatus);
            // The invalid orphan is not stored.
            Assert.Empty(profiles.RepoLookupByNature(cntx, orphan.PropName, orphan.UserID));
            // The new upper role refers to a missing application, so the whole downstream add is
            // cancelled.
            Assert.Equal(OperationStatus.DownstreamUpdateCancelled, family.CreateRoleRepo().RepoAddOrUpdate(lenient, new Role { RoleName = "r", ParentID = 0, UpperRef = new Role { RoleName = "up", ApplicationID = "missing" + Key() } }).OpStatus);
        }

        [Fact]
        public void DelayLoadedFieldsUpdateAndLoad()
        {
            var family = Open(out var cntx);
            var roles = family.CreateRoleRepo();
            var role = new Role { RoleName = "r", Description = "first", IsDescriptionModified = true, Application_Ref = new Application_ { Name = "app" + Key() } };
            roles.RepoAddOrUpdate(cntx, role);
            // Description is loaded separately, so a key lookup leaves it null even though the add
            // stored it.
            Assert.Null(roles.RepoLookupByKey(cntx, role.ID).Description);
            roles.RepoUpdateEntityDescription(cntx, role.ID, "second");
            Assert.Equal(Tuple.Create("second", true), roles.RepoLoadEntityDescription(cntx, role.ID));
            // A missing ID (-1) yields (null, false), while a found value comes with true.
            Assert.Equal(Tuple.Create((string)null, false), roles.RepoLoadEntityDescription(cntx, -1));

            var members = family.CreateUserAppMemberRepo();
            var member = new UserAppMember { ApplicationID = role.ApplicationID, UserRef = NewUser(), Comment = "c1" };
            members.RepoAddOrUpdate(cntx, member);
            members.RepoUpdateEntityComment(cntx, member.ApplicationID, member.UserID, "c2");
            Assert.Equal("c2", members.RepoLoadEntityComment(cntx, member.ApplicationID, member.UserID).Item1);

            var profiles = family.CreateUserProfileRepo();
            var profile = new UserProfile { PropName = "p", ApplicationID = role.ApplicationID, UserID = member.UserID, UserProfileTypeRef = new UserProfileType() };
            profiles.RepoAddOrUpdate(cntx, profile);
            profiles.RepoUpdateEntityStringValue(cntx, profile.ID, "text");
            profiles.RepoUpdateEntityBinaryValue(cntx, profile.ID, new byte[] { 7, 8 });
            Assert.Equal("text", profiles.RepoLoadEntityStringValue(cntx, profile.ID).Item1);
            Assert.Equal(new byte[] { 7, 8 }, profiles.RepoLoadEntityBinaryValue(cntx, profile.ID).Item1);
            // The graph load fills in the delay-loaded StringValue and the user reference as well.
            var graph = profiles.RepoLoadEntityGraphRecurs(cntx, profile.ID, null, null);
            Assert.Equal("text", graph.StringValue);
            Assert.Equal(member.UserID, graph.UserRef.ID);
        }

        [Fact]
        public void RoleHierarchyChildSetsAndEntityGraph()
        {
            var family = Open(out var cntx);
            var repo = family.CreateRoleRepo();
            var t = AddRoleTree(family, cntx, out var appId);
            Role root = t[0], child = t[1], leaf = t[2];
            Assert.Equal(root.ID, child.ParentID);

            Assert.Contains(repo.RepoLoadRoots(cntx), n => n.DataBehind.ID == root.ID);
            var childNode = repo.RepoLoadChildren(cntx, new EntityAbs<Role> { DataBehind = root }).Single();
            Assert.Equal(child.ID, childNode.DataBehind.ID);
            Assert.Equal(root.ID, repo.RepoLoadParent(cntx, childNode).DataBehind.ID);
            Assert.Null(repo.RepoLoadParent(cntx, new EntityAbs<Role> { DataBehind = root }));
            // With arguments 0 and -1 from the root, the result has no upper node and reaches the
            // leaf two levels down.
            var down = repo.RepoLoadHierarchyRecurs(cntx, root, 0, -1);
            Assert.Null(down.UpperNode);
            Assert.Equal(leaf.ID, down.ChildNodes.Single().ChildNodes.Single().DataBehind.ID);
            // With arguments 1 and 1 from the leaf, the result has only the child above it and no
            // child nodes.
            var up = repo.RepoLoadHierarchyRecurs(cntx, leaf, 1, 1);
            Assert.Equal(child.ID, up.UpperNode.DataBehind.ID);
            Assert.Null(up.UpperNode.UpperNode);
            Assert.Empty(up.ChildNodes);

            // Only direct children come back: child, but not leaf.
            Assert.Equal(new[] { child.ID }, repo.RepoQueryAllLowerRoles(cntx, root, null).Select(r => r.ID));
            Assert.Equal(new[] { child.ID }, repo.RepoQueryAllLowerRoles(cntx, root, Filter(repo, "RoleName == \"child\"")).Select(r => r.ID));
            // The filter applies to those direct children, so a filter on the leaf's name returns
            // nothing.
            Assert.Empty(repo.RepoQueryAllLowerRoles(cntx, root, Filter(repo, "RoleName == \"leaf\"")));
            var storedRoot = family.CreateApplication_Repo().RepoQueryLowerRoles(cntx, new Application_ { ID = appId }, null).Single(r => r.ID == root.ID);
            Assert.Equal(new[] { child.ID }, storedRoot.RoleEnum.Select(r => r.ID));

            var g = repo.RepoLoadEntityGraphRecurs(cntx, child.ID, null, null);
            Assert.Equal("child-d", g.Description);
            Assert.Equal(appId, g.Application_Ref.ID);
            Assert.Equal(root.ID, g.UpperRef.ID);
            Assert.Equal(leaf.ID, g.ChangedRoles.Single().ID);
            // With Role in the type list, related roles are not loaded, so both UpperRef and
            // ChangedRoles stay null.
            var cut = repo.RepoLoadEntityGraphRecurs(cntx, child.ID, new[] { EntitySetType.Role }, null);
            Assert.Null(cut.ChangedRoles);
            Assert.Null(cut.UpperRef);

            // Removing the root cascades down to the leaf.
            repo.RepoRemove(cntx, root);
            Assert.Null(repo.RepoLookupByKey(cntx, leaf.ID));
        }

        [Fact]
        public void ConstraintQueriesAndPaging()
        {
            var family = Open(out var cntx);
            var repo = family.CreateRoleRepo();
            var t = AddRoleTree(family, cntx, out var appId);
            var sibling = new Role { RoleName = "sibling", ApplicationID = appId, ParentID = t[0].ID };
            repo.RepoAddOrUpdate(cntx, sibling);

            // Selects the roles of the test application that have the given parent; null selects
            // the roots.
            RoleSetConstraints Under(int? parent) => new RoleSetConstraints { ApplicationIDWrap = new ForeignKeyData<string> { KeyValue = appId }, ParentIDWrap = new ForeignKeyData<int?> { KeyValue = parent } };
            Assert.Equal(new[] { t[1].ID, sibling.ID }, repo.RepoConstraintQueryAll(cntx, Under(t[0].ID), null).Select(r => r.ID));
            Assert.Equal(2, repo.RepoConstraintQueryCount(cntx, Under(t[0].ID), null));
            // Parent -1 matches nothing, so only indexes 1 and 2 come back: the root has 2
            // children (child and sibling), and the one role with no parent in this application is
            // the root itself.
            var matches = repo.RepoConstraintsFindMatches(cntx, new[] { Under(-1), Under(t[0].ID), Under(null) }, null);
            Assert.Equal(new[] { 1, 2 }, matches.Select(m => m.FkeysIndex));
            Assert.Equal(new[] { 2, 1 }, matches.Select(m => m.ItemCount));

            // The application holds 4 roles. At 3 per page that makes 2 pages, with the first
            // running from root to leaf and the second holding only sibling. All of it fits in one
            // block of 10.
            var set = new RoleSet { PageSize_ = 3, PageBlockSize = 10 };
            var qexpr = new QueryExpresion { FilterTks = new List<QToken> { new QToken { TkName = "ApplicationID == \"" + appId + "\"" } } };
            var block = repo.RepoGetPageBlocks(cntx, set.PageSize_, repo.GetRepoQuery(qexpr, set), null, set.PageBlockSize);
            Assert.Equal(new long[] { 4, 2 }, new[] { block.TotalEntities, block.TotalPages });
            Assert.Equal(new[] { t[0].ID, t[2].ID, sibling.ID, sibling.ID }, new[] { block.Pages[0].FirstItem.ID, block.Pages[0].LastItem.ID, block.Pages[1].FirstItem.ID, block.Pages[1].LastItem.ID });
            Assert.True(block.IsLastBlock && block.Pages[1].IsLastPage);
            Assert.Equal(3, repo.RepoGetPageItems(cntx, set.PageSize_, repo.GetRepoQuery(qexpr, set), null).Count());
            // Passing the last item of page 0 returns the items after it, here only sibling.
            Assert.Equal(new[] { sibling.ID }, repo.RepoGetPageItems(cntx, set.PageSize_, repo.GetRepoQuery(qexpr, set), block.Pages[0].LastItem).Select(r => r.ID));
            // At 1 item per page the 4 roles make 4 pages, which in blocks of 2 is 2 blocks, so
            // the first block is not the last.
            var capped = repo.RepoGetPageBlocks(cntx, 1, repo.GetRepoQuery(qexpr, set), null, 2);
            Assert.Equal(2, capped.BlockCount);
            Assert.False(capped.IsLastBlock);
        }

        [Fact]
        public void QueryResultIsTakenWhileTheStoreIsLocked()
        {
            var family = Open(out var cntx);
            var repo = family.CreateApplication_Repo();
            repo.RepoAddOrUpdate(cntx, new Application_ { Name = "a" + Key() });
            // An add made while the enumerator is still open must finish, and the enumeration must
            // then run to its end without blocking or throwing.
            using (var items = repo.RepoQueryAll(cntx, null).GetEnumerator())
            {
                Assert.True(items.MoveNext());
                repo.RepoAddOrUpdate(cntx, new Application_ { Name = "a" + Key() });
                while (items.MoveNext()) { }
            }
        }

        [Fact]
        public void SaveThenLoadDatabaseRestoresSetsAndRelations()
        {
            var family = Open(out var cntx);
            var repo = family.CreateRoleRepo();
            var t = AddRoleTree(family, cntx, out var appId);
            var user = NewUser();
            family.CreateUsersInRoleRepo().RepoAddOrUpdate(cntx, new UsersInRole { RoleID = t[1].ID, UserRef = user });
            var dir = Path.Combine(Path.GetTempPath(), "tdemo" + Key());
            Directory.CreateDirectory(dir);
            try
            {
                // The path ends with a separator; the file check below expects one .xtable file
                // per set, such as Role.xtable.
                family.SaveDatabase(dir + Path.DirectorySeparatorChar);
                Assert.True(File.Exists(Path.Combine(dir, "Role.xtable")));
                // Removing the application cascades to its roles, so the reload below must be what
                // brings the child back.
                family.CreateApplication_Repo().RepoRemove(cntx, new Application_ { ID = appId });
                Assert.Null(repo.RepoLookupByKey(cntx, t[1].ID));

                // After loading, the roles, the delay-loaded description, the parent and child
                // links, the user-in-role row and the application references all come back from
                // the files.
                family.LoadDatabase(dir);

                Assert.Equal("child", repo.RepoLookupByKey(cntx, t[1].ID).RoleName);
                Assert.Equal("child-d", repo.RepoLoadEntityDescription(cntx, t[1].ID).Item1);
                var stored = family.CreateApplication_Repo().RepoQueryLowerRoles(cntx, new Application_ { ID = appId }, null).ToDictionary(r => r.RoleName);
                Assert.Equal(3, stored.Count);
                Assert.Equal("root", stored["child"].UpperRef.RoleName);
                Assert.Equal(new[] { t[1].ID }, stored["root"].RoleEnum.Select(r => r.ID));
                Assert.Equal(user.ID, stored["child"].UsersInRoleEnum.Single().UserID);
                Assert.Equal(appId, stored["leaf"].Application_Ref.ID);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void SubscriptionGetsOnlyMatchingChanges()
        {
            var family = Open(out var cntx);
            var roles = family.CreateRoleRepo();
            var app = new Application_ { Name = "app" + Key() };
            family.CreateApplication_Repo().RepoAddOrUpdate(cntx, app);
            var listener = new Listener();
            var sub = Key();
            var filter = new QueryExpresion { FilterTks = new List<QToken> { new QToken { TkName = "ApplicationID == \"" + app.ID + "\"" } } };
            // Subscribes the listener to Role changes that fall in this application only.
            family.RepoSubscribeToUpdates(cntx, "owner", sub, listener, new[] { new SetSubscription { EntityType = EntitySetType.Role, EntityFilter = filter } });
            try
            {
                // Reusing the subscription ID under another owner is refused.
                Assert.Throws<InvalidOperationException>(() => family.RepoSubscribeToUpdates(cntx, "other", sub, listener, null));
                roles.RepoAddOrUpdate(cntx, new Role { RoleName = "hit", ApplicationID = app.ID });
                // This role is added under a different new application, so it does not match the
                // filter and sends no notification.
                roles.RepoAddOrUpdate(cntx, new Role { RoleName = "miss", Application_Ref = new Application_ { Name = "app" + Key() } });

                // Only the matching add arrives, as ItemAdded with the role serialized as JSON.
                var call = Assert.Single(listener.Calls);
                Assert.Equal(EntitySetType.Role, call.Item1);
                Assert.Equal(OperationStatus.ItemAdded, call.Item2);
                Assert.Contains("\"hit\"", call.Item3);
            }
            finally
            {
                family.RepoUnsubscribeToUpdates(cntx, "owner", sub);
            }
            // After unsubscribing, even a matching add no longer reaches the listener.
            roles.RepoAddOrUpdate(cntx, new Role { RoleName = "after", ApplicationID = app.ID });
            Assert.Single(listener.Calls);
        }
    }
}
