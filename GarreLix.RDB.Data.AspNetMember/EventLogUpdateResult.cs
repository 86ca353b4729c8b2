/*
 * Carries the result of updating one EventLog across a data contract: two integer status codes,
 * the updated item, a conflicting item, and a text summary of the updated item.
 */
using System;
using System.Runtime.Serialization;

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// Update result for the single entity.
    /// </summary>
    [Serializable]
    [DataContract]
    public class EventLogUpdateResult : IUpdateResult
    {
        /// <summary>
        /// Both status codes start at zero until a caller sets them.
        /// </summary>
        private int _opStatus = 0;
        [DataMember()]
        public int OpStatus
        {
            get { return _opStatus; }
            set { _opStatus = value; }
        }

        private int _relatedOpStatus = 0;
        [DataMember()]
        public int RelatedOpStatus
        {
            get { return _relatedOpStatus; }
            set { _relatedOpStatus = value; }
        }

        private EventLog _updatedItem;
        [DataMember()]
        public EventLog UpdatedItem { get => _updatedItem; set => _updatedItem = value; }

        private EventLog _conflictItem;
        [DataMember()]
        public EventLog ConflictItem { get => _conflictItem; set => _conflictItem = value; }

        /// <summary>
        /// EntityInfo has no DataMember attribute, so it stays out of the serialized contract.
        /// </summary>
        public string EntityInfo
        {
            // Returns the literal "NULL" when no updated item is set.
            get { return (UpdatedItem == null)? "NULL" : UpdatedItem.ToString(); }
        }
    }
}
