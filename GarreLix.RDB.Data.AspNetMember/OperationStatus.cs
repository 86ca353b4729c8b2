using System;

namespace GarreLix.RDB.Data.AspNetMember
{
    // One status bit field, the int OpStatus / RelatedOpStatus of the update results and the
    // status of OnEntityUpdated, written under several names:
    // 0x0001 inserted, 0x0002 updated, 0x0004 existing item not overwritten, 0x0008 key replaced
    // by the stored one, 0x0020 foreign key target missing, 0x0080 foreign key replaced because
    // the parent was inserted, 0x0100 deleted, 0x0400 matched with nothing to merge, 0x0800
    // aborted because a related save failed, 0x1000 related save aborted.
    // The names used with (int) casts are enums; the others are int constants.

    [Flags]
    public enum EntityStatus
    {
        New = 0x0001,
        Updated = 0x0002,
        Deleted = 0x0100
    }

    public static class OpStatus
    {
        public const int Inserted = 0x0001;
        public const int Updated = 0x0002;
        public const int Ignored = 0x0004;
        public const int FrienldyError = 0x0004;
        public const int PrimaryKeyUpdated = 0x0008;
        public const int NotAuthorized = 0x0020;
        public const int ForeignKeyUpdated = 0x0080;
        public const int Deleted = 0x0100;
        public const int UnChanged = 0x0400;
        public const int ConstraintsConflicted = 0x0800;
        public const int Errors = 0x1000;
        /// <summary>
        /// The bit that evicts the cached item after a save, the updated bit.
        /// </summary>
        public const int TypeChanged = 0x0002;
    }

    public static class DbOperationFlag
    {
        public const int Insert = 0x0001;
        public const int Update = 0x0002;
        public const int Existed = 0x0004;
        public const int AbortedOnConflict = 0x0004;
        public const int ShouldUpdate = 0x0008;
        public const int IgnoredOnInvalidConstr = 0x0020;
        public const int AbortedOnUnresolvedDependences = 0x0020;
        public const int DefKeyValUpdated = 0x0080;
        public const int Remove = 0x0100;
        public const int NoActionNeeded = 0x0400;
        public const int AbortedOpError = 0x0800;
        public const int RelatedOpAbort = 0x1000;
    }

    public static class OperationStatus
    {
        public const int ItemAdded = 0x0001;
        /// <summary>
        /// Tested on a parent's result to report DownstreamItemChanged, so it is the inserted bit.
        /// </summary>
        public const int ItemChanged = 0x0001;
        public const int ItemUpdated = 0x0002;
        public const int ItemNoOp = 0x0004;
        public const int ItemSkipped = 0x0008;
        public const int ItemInvalide = 0x0020;
        public const int DownstreamItemChanged = 0x0080;
        public const int ItemRemoved = 0x0100;
        public const int ItemNotChanged = 0x0400;
        public const int DownstreamUpdateCancelled = 0x0800;
        public const int CascadeUpdateCancelled = 0x1000;
    }

    public static class ChangeOperation
    {
        public const int NewItemAdded = 0x0001;
        public const int DataUpdated = 0x0002;
    }

    [Flags]
    public enum ChangeOpStatus
    {
        New = 0x0001
    }

    [Flags]
    public enum UpdateOpStatus
    {
        /// <summary>
        /// The bit that evicts the cached item after a save, the updated bit.
        /// </summary>
        NewDelete = 0x0002
    }

    public static class DBOperationStatus
    {
        /// <summary>
        /// The bit that evicts the cached item after a save, the updated bit.
        /// </summary>
        public const int NonConflictingChange = 0x0002;
    }
}
