/*
 * Carries the outcome of one EventStackFrame update: integer status codes for the operation and
 * for related operations, the item after the update, and a conflicting item.
 */
#pragma warning disable 1591
namespace GarreLix.RDB.Data.AspNetMember {
	using System;
	using System.Runtime.Serialization;

	[Serializable]
    [DataContract]
	public class EventStackFrameUpdateResult : IUpdateResult
	{
		[DataMember]
        public int OpStatus { get { return _opStatus; } set { _opStatus = value; } }
        private int _opStatus = 0;
		[DataMember]
        public int RelatedOpStatus { get { return _relatedOpStatus; } set { _relatedOpStatus = value; } }
        private int _relatedOpStatus = 0;
        
		[DataMember]
		public EventStackFrame UpdatedItem { get; set; }

		[DataMember]
		public EventStackFrame ConflictItem { get; set; }

        public string EntityInfo
        {
            get
            {
                // A missing updated item gives the text "NULL"; otherwise the result is the item's
                // multi-line ToString output.
                if (UpdatedItem == null) return "NULL";
                return UpdatedItem.ToString();
            }
        }
    } //end of class EventStackFrameUpdateResult
}
#pragma warning restore 1591
