/*
 * Unit tests that pin down the change-tracking, identity and copy rules of the entity classes
 * without touching any store. NewRole builds a Role with only its key fields set. Tracked turns on
 * StartAutoUpdating before assigning Description or DisplayName, so those setters raise the
 * matching modified and loaded flags. RoundTrip writes an object with DataContractSerializer and
 * reads it back as a new instance. The tests cover MergeChanges and UpdateChanges flag handling,
 * IsEntityTheSame natural-key matching, ShallowCopy of delay-loaded fields, set-constraint cache
 * keys, and serialization of child sets and operation results.
 */
using System.IO;
using System.Runtime.Serialization;
using GarreLix.RDB.Data.AspNetMember;
using Xunit;

namespace GarreLix.RDB.Tests
{
    public class EntityTests
    {
        /// <summary>
        /// Only ID, RoleName, ApplicationID and ParentID are set, so the delay-loaded Description
        /// and DisplayName start null with every flag false.
        /// </summary>
        private static Role NewRole(int id, string name, string app, int? parent)
        {
            return new Role { ID = id, RoleName = name, ApplicationID = app, ParentID = parent };
        }

        /// <summary>
        /// StartAutoUpdating is set first so the setters mark fields as modified and loaded. With
        /// tracking off, as for "unflagged" in the merge test, an assignment sets no flag. A null
        /// argument skips the setter, leaving that field's flags untouched. The same instance is
        /// returned.
        /// </summary>
        private static Role Tracked(Role r, string description, string displayName)
        {
            r.StartAutoUpdating = true;
            if (description != null) r.Description = description;
            if (displayName != null) r.DisplayName = displayName;
            return r;
        }

        /// <summary>
        /// Serializes into memory and deserializes into a fresh object, so the assertions see only
        /// what the data contract carries.
        /// </summary>
        private static T RoundTrip<T>(T value)
        {
            var ser = new DataContractSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                ser.WriteObject(ms, value);
                // The write leaves the stream at its end; without rewinding, ReadObject would find
                // no data.
                ms.Position = 0;
                return (T)ser.ReadObject(ms);
            }
        }

        [Fact]
        public void MergeAndUpdateChangesFollowModifiedFlags()
        {
            // stored holds Description "mine" flagged as modified, then is marked persisted with
            // tracking off, so "kept" goes in without a DisplayName flag.
            var stored = Tracked(NewRole(1, "r", "a", null), "mine", null);
            stored.IsPersisted = true;
            stored.StartAutoUpdating = false;
            stored.DisplayName = "kept";
            // incoming carries a flagged Description "theirs" and an unflagged DisplayName
            // "unflagged".
            var incoming = Tracked(NewRole(9, "x", "a", null), "theirs", null);
            incoming.StartAutoUpdating = false;
            incoming.DisplayName = "unflagged";
            // Merging into a persisted target keeps its ID 1 and RoleName "r". The flagged
            // "theirs" does not replace the target's own modified "mine", and the unflagged
            // "unflagged" does not replace "kept".
            Role.MergeChanges(incoming, stored);
            Assert.Equal(new object[] { 1, "r", "mine", "kept", false }, new object[] { stored.ID, stored.RoleName, stored.Description, stored.DisplayName, stored.IsDisplayNameModified });

            // Here only DisplayName is flagged. stored's DisplayName was not flagged, so the merge
            // copies "shown" and raises the flag on stored.
            var edit = Tracked(NewRole(9, "x", "a", null), null, "shown");
            Role.MergeChanges(edit, stored);
            Assert.Equal("shown", stored.DisplayName);
            Assert.True(stored.IsDisplayNameModified);

            // A non-persisted target takes everything from the source: ID 9, RoleName "x", the
            // flagged "theirs" (flag kept) and even the unflagged "unflagged" (flag stays false).
            // IsPersisted remains false.
            var fresh = new Role();
            Role.MergeChanges(incoming, fresh);
            Assert.Equal(new object[] { 9, "x", "theirs", true, "unflagged", false, false },
                new object[] { fresh.ID, fresh.RoleName, fresh.Description, fresh.IsDescriptionModified, fresh.DisplayName, fresh.IsDisplayNameModified, fresh.IsPersisted });

            // UpdateChanges compares values field by field: Description "d" equals "d", so it is
            // not flagged, while DisplayName "n" against "m" is flagged and IsEntityChanged
            // becomes true.
            var target = new Role { Description = "d", DisplayName = "n" };
            target.UpdateChanges(new Role { Description = "d", DisplayName = "m" });
            Assert.Equal(new[] { false, true, true }, new[] { target.IsDescriptionModified, target.IsDisplayNameModified, target.IsEntityChanged });
            // Called again with equal values, IsEntityChanged goes back to false, so the changed
            // state is recomputed on each call, not accumulated.
            target.UpdateChanges(new Role { Description = "d", DisplayName = "m" });
            Assert.False(target.IsEntityChanged);

            // The persisted profile owns a flagged StringValue. The source's flagged BinaryValue
            // fills the target's unflagged field with its flag, but the source's "other" does not
            // override "own".
            var profile = new UserProfile { IsPersisted = true, StringValue = "own", IsStringValueModified = true };
            UserProfile.MergeChanges(new UserProfile { BinaryValue = new byte[] { 1 }, IsBinaryValueModified = true, StringValue = "other", IsStringValueModified = true }, profile);
            Assert.Equal(new byte[] { 1 }, profile.BinaryValue);
            Assert.True(profile.IsBinaryValueModified);
            Assert.Equal("own", profile.StringValue);

            // Message_ in the source carries no modified flag, so the persisted target keeps
            // "stored".
            var log = new EventLog { ID = "e1", IsPersisted = true, Message_ = "stored" };
            EventLog.MergeChanges(new EventLog { ID = "e1", Message_ = "other" }, log);
            Assert.Equal("stored", log.Message_);
        }

        [Fact]
        public void IsEntityTheSameMatchesNaturalKeysOnly()
        {
            // Role identity is RoleName, ApplicationID and ParentID; differing IDs 1 and 2 still
            // match.
            Assert.True(NewRole(1, "r", "a", 5).IsEntityTheSame(NewRole(2, "r", "a", 5)));
            // A ParentID of 5 against null counts as a difference.
            Assert.False(NewRole(1, "r", "a", 5).IsEntityTheSame(NewRole(1, "r", "a", null)));
            Assert.False(NewRole(1, "r", "a", 5).IsEntityTheSame(NewRole(1, "r", "b", 5)));
            // Comparing with null yields false, not an exception.
            Assert.False(NewRole(1, "r", "a", 5).IsEntityTheSame(null));

            // UserProfile matches on PropName and UserID; ID and TypeID differ here and are
            // ignored.
            Assert.True(new UserProfile { ID = 1, PropName = "p", UserID = "u", TypeID = 1 }.IsEntityTheSame(new UserProfile { ID = 2, PropName = "p", UserID = "u", TypeID = 2 }));
            Assert.False(new UserProfile { PropName = "p", UserID = "u" }.IsEntityTheSame(new UserProfile { PropName = "p", UserID = "v" }));
            // Comment is not part of UserAppMember identity; ApplicationID and UserID are.
            Assert.True(new UserAppMember { ApplicationID = "a", UserID = "u", Comment = "x" }.IsEntityTheSame(new UserAppMember { ApplicationID = "a", UserID = "u" }));
            Assert.False(new UserAppMember { ApplicationID = "a", UserID = "u" }.IsEntityTheSame(new UserAppMember { ApplicationID = "b", UserID = "u" }));
            Assert.True(new UsersInRole { RoleID = 1, UserID = "u" }.IsEntityTheSame(new UsersInRole { RoleID = 1, UserID = "u" }));
            Assert.False(new UsersInRole { RoleID = 1, UserID = "u" }.IsEntityTheSame(new UsersInRole { RoleID = 2, UserID = "u" }));
            // EventStackFrame identity includes EventID, so equal IDs with different EventIDs do
            // not match.
            Assert.False(new EventStackFrame { ID = 1, EventID = "e" }.IsEntityTheSame(new EventStackFrame { ID = 1, EventID = "f" }));
            // Application_ and User match on Name and Username, whatever their IDs.
            Assert.True(new Application_ { ID = "1", Name = "n" }.IsEntityTheSame(new Application_ { ID = "2", Name = "n" }));
            Assert.True(new User { ID = "1", Username = "n" }.IsEntityTheSame(new User { ID = "2", Username = "n" }));
            Assert.False(new EventLocation { EventID = "e" }.IsEntityTheSame(new EventLocation { EventID = "f" }));
        }

        [Fact]
        public void ShallowCopyCarriesDelayLoadedFieldsByLoadState()
        {
            // Tracked sets both IsDescriptionModified and IsDescriptionLoaded.
            var role = Tracked(NewRole(1, "r", "a", null), "d", null);
            Assert.True(role.IsDescriptionModified && role.IsDescriptionLoaded);
            // The parameterless copy leaves delay-loaded fields out.
            Assert.Null(role.ShallowCopy().Description);
            // With the first argument true, the loaded value is copied but the copy starts
            // unmodified and unchanged.
            var copy = role.ShallowCopy(true);
            Assert.Equal(new object[] { "d", false, true, false }, new object[] { copy.Description, copy.IsDescriptionModified, copy.IsDescriptionLoaded, copy.IsEntityChanged });
            // The second argument true also carries the modified flag, and with it
            // IsEntityChanged.
            var kept = role.ShallowCopy(true, true);
            Assert.True(kept.IsDescriptionModified && kept.IsEntityChanged);
            // Assigning null clears the loaded flag.
            role.Description = null;
            Assert.False(role.IsDescriptionLoaded);

            // Description was set with tracking off, so it is not marked loaded. A third argument
            // of true copies only loaded fields and drops it; false copies it anyway.
            var stale = new Role { ID = 2, RoleName = "s", ApplicationID = "a", Description = "stale" };
            Assert.Null(stale.ShallowCopy(true, false, true).Description);
            Assert.Equal("stale", stale.ShallowCopy(true, false, false).Description);
            // NormalizeValues derives IsDescriptionLoaded and IsEntityChanged from the modified
            // flag, so "new" survives the loaded-only copy.
            var edited = new Role { ID = 3, RoleName = "e", ApplicationID = "a", Description = "new", IsDescriptionModified = true, IsEntityChanged = false };
            edited.NormalizeValues();
            Assert.True(edited.IsDescriptionLoaded && edited.IsEntityChanged);
            Assert.Equal("new", edited.ShallowCopy(true, false, true).Description);

            var bytes = new byte[] { 1, 2, 3 };
            var profile = new UserProfile { ID = 1, PropName = "p", UserID = "u", BinaryValue = bytes, StringValue = "s" };
            // Values set without tracking are not yet loaded, so the loaded-only copy drops
            // BinaryValue.
            Assert.Null(profile.ShallowCopy(true, false, true).BinaryValue);
            // After NormalizeValues the non-null BinaryValue and StringValue count as loaded,
            // though no modified flag was set.
            profile.NormalizeValues();
            var stored = profile.ShallowCopy(true, false, true);
            Assert.Equal(bytes, stored.BinaryValue);
            Assert.Equal("s", stored.StringValue);
            Assert.True(stored.IsBinaryValueLoaded && stored.IsStringValueLoaded);
            // Even when loaded, a parameterless copy still omits the binary value.
            Assert.Null(profile.ShallowCopy().BinaryValue);

            // EventLog follows the same pattern for its two delay-loaded text fields.
            var log = new EventLog { ID = "e", ExceptionInfo = "boom", MessageLong = "long" };
            log.NormalizeValues();
            var logCopy = log.ShallowCopy(true, false, true);
            Assert.Equal(new[] { "boom", "long" }, new[] { logCopy.ExceptionInfo, logCopy.MessageLong });
            Assert.Null(log.ShallowCopy().ExceptionInfo);
            // The copy yields DistinctString "ann ()" for Username "ann ", trailing space
            // included.
            Assert.Equal("ann ()", new User { Username = "ann " }.ShallowCopy().DistinctString);
        }

        /// <summary>
        /// CacheKey joins each foreign-key value followed by "_": "app" + "_" + "5" + "_" gives
        /// "app_5_", and a null ParentID contributes nothing, giving "app__". IsTheSameAs compares
        /// key values and ignores ItemCount.
        /// </summary>
        [Fact]
        public void SetConstraintsKeyAndCompareByForeignKeyValues()
        {
            var child = new RoleSetConstraints { ApplicationIDWrap = new ForeignKeyData<string> { KeyValue = "app" }, ParentIDWrap = new ForeignKeyData<int?> { KeyValue = 5 }, ItemCount = 3 };
            var root = new RoleSetConstraints { ApplicationIDWrap = new ForeignKeyData<string> { KeyValue = "app" }, ParentIDWrap = new ForeignKeyData<int?>() };
            Assert.Equal("app_5_", child.CacheKey);
            Assert.Equal("app__", root.CacheKey);
            // A string built from a char array is a distinct instance, so the match proves values
            // are compared, not references. ItemCount 1 against 3 does not matter.
            var same = new RoleSetConstraints { ApplicationIDWrap = new ForeignKeyData<string> { KeyValue = new string("app".ToCharArray()) }, ParentIDWrap = new ForeignKeyData<int?> { KeyValue = 5 }, ItemCount = 1 };
            Assert.True(child.IsTheSameAs(same));
            Assert.False(child.IsTheSameAs(root));
            // null against 5 is unequal in both directions.
            Assert.False(root.IsTheSameAs(child));

            // Builds profile constraints whose UserID is again a separate string instance, so that
            // only the type and count vary between calls.
            UserProfileSetConstraints Profile(int type, int count) => new UserProfileSetConstraints
            {
                ApplicationIDWrap = new ForeignKeyData<string> { KeyValue = "app" },
                TypeIDWrap = new ForeignKeyData<int> { KeyValue = type },
                UserIDWrap = new ForeignKeyData<string> { KeyValue = new string("u9".ToCharArray()) },
                ItemCount = count
            };
            // Key order is ApplicationID, TypeID, UserID: "app_" + "3_" + "u9_".
            Assert.Equal("app_3_u9_", Profile(3, 1).CacheKey);
            // Differing ItemCount (1 against 7) still matches; differing TypeID (3 against 4) does
            // not.
            Assert.True(Profile(3, 1).IsTheSameAs(Profile(3, 7)));
            Assert.False(Profile(3, 1).IsTheSameAs(Profile(4, 1)));
        }

        [Fact]
        public void DataContractRoundTripKeepsChildSetsAndResults()
        {
            // The child has ID 0 and ParentID 7, and both delay-loaded fields are set through
            // tracking, so their flags are set before serialization.
            var child = Tracked(NewRole(0, "child", "a", 7), "about", "Child");
            var parent = NewRole(7, "parent", "a", null);
            parent.IsPersisted = true;
            parent.UpdateIndex = 4;
            // The child set travels inside the parent's ChangedRoles.
            parent.ChangedRoles = new[] { child };

            var back = RoundTrip(parent);
            // A null ParentID, IsPersisted and UpdateIndex all survive serialization.
            Assert.Equal(new object[] { 7, "parent", "a", null, true, 4 }, new object[] { back.ID, back.RoleName, back.ApplicationID, back.ParentID, back.IsPersisted, back.UpdateIndex });
            var c = Assert.Single(back.ChangedRoles);
            // The child's modified and loaded flags survive the round trip, and IsPersisted stays
            // false.
            Assert.Equal(new object[] { "child", 7, "about", true, true, "Child", true, false },
                new object[] { c.RoleName, c.ParentID, c.Description, c.IsDescriptionModified, c.IsDescriptionLoaded, c.DisplayName, c.IsDisplayNameModified, c.IsPersisted });

            // One added result and one no-op conflict, so both result lists are exercised.
            var results = new ChangeOpResults<UserProfileUpdateResult>
            {
                ChangedEntities = new[] { new UserProfileUpdateResult { OpStatus = OperationStatus.ItemAdded, UpdatedItem = new UserProfile { ID = 5, PropName = "p", UserID = "u", BinaryValue = new byte[] { 9, 8 }, IsBinaryValueLoaded = true } } },
                ConflictEntities = new[] { new UserProfileUpdateResult { OpStatus = OperationStatus.ItemNoOp, ConflictItem = new UserProfile { ID = 6, PropName = "q", UserID = "u" } } }
            };
            var r = RoundTrip(results);
            var changed = Assert.Single(r.ChangedEntities);
            Assert.Equal(OperationStatus.ItemAdded, changed.OpStatus);
            // The profile ID is a long, so the expected object array uses 5L; a boxed int 5 would
            // not equal a boxed long 5.
            Assert.Equal(new object[] { 5L, "p", "u", true }, new object[] { changed.UpdatedItem.ID, changed.UpdatedItem.PropName, changed.UpdatedItem.UserID, changed.UpdatedItem.IsBinaryValueLoaded });
            Assert.Equal(new byte[] { 9, 8 }, changed.UpdatedItem.BinaryValue);
            var conflict = Assert.Single(r.ConflictEntities);
            Assert.Equal(new object[] { OperationStatus.ItemNoOp, 6L, "q" }, new object[] { conflict.OpStatus, conflict.ConflictItem.ID, conflict.ConflictItem.PropName });
        }
    }
}
