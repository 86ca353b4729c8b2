/*
 * Defines the data-contract model for event location rows keyed by EventID: a paged set
 * description, page blocks, pages that hold items, the entity itself and an update result wrapper.
 * The set and block types only carry paging metadata, and pages keep an index plus their boundary
 * items, with the full item list outside the contract. The entity compares, caches and signs
 * itself by EventID alone, copies its scalar columns through ShallowCopy and MergeChanges, and
 * fetches its EventLog reference lazily through delegates that callers supply. Binary
 * serialization goes through a JSON payload: GetObjectData writes a shallow copy, and the
 * serialization constructor reads it back and merges it into the new instance.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// Describes a paged query over the event location table rather than holding rows: paging
    /// sizes, filter and sorters travel with it, and Pages holds each page's boundary items.
    /// </summary>
    [Serializable]
    [DataContract]
    public class EventLocationSet
    {
        /// <summary>
        /// The defaults 15 and 10 apply only to instances built with new; data-contract
        /// deserialization runs no constructors or field initializers, so a deserialized set takes
        /// these values from the payload.
        /// </summary>
        private int _pageSize = 15;
        private int _pageBlockSize = 10;
        private bool _doesSetExist = false;

        private bool _syncTimeStampFieldExist = false;
        private long _entityCount = 0;

        public  EventLocationSet()
        {
            NameSpace = "dbo";
            Name = "EventLocations Table";
            EntityName = "EventLocation";
            // Pages starts as an empty list, while PagesWindow and Sorters stay null until they
            // are assigned.
            _pages = new List<EventLocationPage>();
        }

        [DataMember]
        public int PageSize_
        {
            get { return _pageSize; }
            set { this._pageSize = value; }
        }

        [DataMember]
        public int PageBlockSize
        {
            get { return _pageBlockSize; }
            set { this._pageBlockSize = value; }
        }

        /// <summary>
        /// NameSpace is not a data member, so it does not survive a trip through the data-contract
        /// serializer.
        /// </summary>
        public string NameSpace { get; set; }

        [DataMember]
        public string SetKindName { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string EntityName { get; set; }

        [DataMember]
        public bool DoesSetExist
        {
            get { return _doesSetExist; }
            set { this._doesSetExist = value; }
        }

        [DataMember]
        public bool HasSyncTimeStampField
        {
            get { return _syncTimeStampFieldExist; }
            set { this._syncTimeStampFieldExist = value; }
        }


        [DataMember]
        public long EntityCount
        {
            get { return _entityCount; }
            set { this._entityCount = value; }
        }


        [DataMember]
        public string SetFilter { get; set; }

        [DataMember]
        public List<QToken> Sorters { get; set; }

        [DataMember]
        public List<EventLocationPage> Pages
        {
            get { return _pages; }
            set { this._pages = value; }
        }

        [DataMember]
        public List<EventLocationPage> PagesWindow
        {
            get { return _pagesWindow; }
            set { this._pagesWindow = value; }
        }

        /// <summary>
        /// Joins page size, block size and filter with dots, so the default sizes with no filter
        /// give "15.10." and a filter of "x" gives "15.10.x". Sorters are not part of the key, so
        /// sets that differ only in sort order share it.
        /// </summary>
        public string CacheKey
        {
            get
            {
                return "" + PageSize_ + "." + PageBlockSize + "." + (SetFilter == null ? "" : SetFilter);
            }
        }

        private List<EventLocationPage> _pages;
        private List<EventLocationPage> _pagesWindow;

    }//end EventLocationSet

    /// <summary>
    /// Carries totals for one block of pages: entities and pages overall, how many pages the block
    /// holds, and whether it is the final block.
    /// </summary>
    [Serializable]
    [DataContract]
    public class EventLocationPageBlock
    {
        private bool _isLastBlock;
        private long _totalEntities = 0;
        private long _totalPages = 0;
        private int _blockCount = 0;

        public EventLocationPageBlock()
        {
        }

        [DataMember]
        public long TotalEntities
        {
            get { return _totalEntities; }
            set { this._totalEntities = value; }
        }

        [DataMember]
        public long TotalPages
        {
            get { return _totalPages; }
            set { this._totalPages = value; }
        }
        [DataMember]
        public int BlockCount
        {
            get { return _blockCount; }
            set { this._blockCount = value; }
        }

        [DataMember]
        public bool IsLastBlock { get { return this._isLastBlock; } set { this._isLastBlock = value; } }

        [DataMember]
        public EventLocationPage[] Pages { get; set; }

    }//end EventLocationPageBlock

    [Serializable]
    [DataContract]
    public class EventLocationPage
	{
        private int _index = 0;

        public EventLocationPage(int idx)
        {
            _index = idx;
        }

        [DataMember]
        public int Index_
        {
            get { return _index; }
            set { this._index = value; }
        }

        /// <summary>
        /// One-based label derived from Index_, so index 0 reads "1". The setter discards its
        /// value, which keeps the label tied to Index_ after deserialization.
        /// </summary>
        [DataMember]
        public string PageNumber
        {
            get { return (Index_ + 1).ToString(); }
            set { }
        }

        [DataMember]
        public EventLocation FirstItem { get; set; }

        [DataMember]
        public EventLocation LastItem { get; set; }

        [DataMember]
        public bool IsLastPage { get; set; }

        /// <summary>
        /// Items is not a data member, so only the index, FirstItem, LastItem and IsLastPage cross
        /// a data-contract boundary.
        /// </summary>
        public List<EventLocation> Items { get; set; }
    }

    [Serializable]
    [DataContract]
    public class EventLocation : IDbEntity
    {
        public bool IsOperationHandled = false;

        /// <summary>
        /// The cache key is the EventID itself, so it is null while EventID is unset.
        /// </summary>
        public string CacheKey
        {
            get { return EventID; }
        }

        private bool _isPersisted = false;
        private bool _startAutoUpdating = false;
        private int _updateIndex = -1;
        private string _distinctString = null;
        /// <summary>
        /// Starts true, so a freshly built entity counts as changed. ShallowCopy resets the flag on
        /// copies unless preserveState is passed.
        /// </summary>
        private bool _isEntityChanged = true;
        private bool _isDeleted = false;

        [DataMember]
        public bool IsPersisted
        {
            get { return _isPersisted; }
            set { this._isPersisted = value; }
        }

        public bool StartAutoUpdating
        {
            get { return _startAutoUpdating; }
            set { this._startAutoUpdating = value; }
        }

        [DataMember]
        public int UpdateIndex
        {
            get { return _updateIndex; }
            set { this._updateIndex = value; }
        }

        /// <summary>
        /// Only EventID goes into the signature. A null EventID yields "EventID = \r\n", which Trim
        /// turns into "EventID =".
        /// </summary>
        public string SignatureString
        {
            get
            {
                string _sig_ = "";
                _sig_ += "EventID = " + EventID + "\r\n";
                
                return _sig_.Trim();
            }
        }


        /// <summary>
        /// Computed on first read from GetDistinctString and kept from then on. Only the setter
        /// replaces the cached value, for example ShallowCopy assigning it directly.
        /// </summary>
        [DataMember]
        public string DistinctString 
        {
            get
            {
                if (_distinctString == null)
                    _distinctString = GetDistinctString(true);
                return _distinctString;
            }
            set
            {
                this._distinctString = value;
            }
        }

        /// <summary>
        /// The ShowPathInfo argument is not used. A null EventID is treated as empty.
        /// </summary>
        private string GetDistinctString(bool ShowPathInfo)
        {
            // EventID " A1 " becomes "EventID = A1", and a null EventID becomes "EventID = ".
            return String.Format("EventID = {0}",
                    (EventID ?? "").Trim()
                    );
        }

        [DataMember]
        public bool IsEntityChanged
        {
            get { return _isEntityChanged; }
            set { this._isEntityChanged = value; }
        }

        [DataMember]
        public bool IsDeleted
        {
            get { return _isDeleted; }
            set { this._isDeleted = value; }
        }

        private string _EventID = null;
        private string _ClassName_ = null;
        private string _MethodName_ = null;
        private string _FileName_ = null;
        private string _FullInfo = null;
        private string _LineNumber = null;

        public EventLocation()
        {
        }

        /// <summary>
        /// Rebuilds the entity from the JSON bytes stored under "data" by GetObjectData. It
        /// deserializes them into a temporary instance and copies the columns onto this one. The
        /// "data" entry must exist, because its length is read without a check.
        /// </summary>
        public EventLocation(SerializationInfo info, StreamingContext context)
        {

            DataContractJsonSerializer _serializer_ = new DataContractJsonSerializer(typeof(EventLocation));
            MemoryStream _stream_ = new MemoryStream();

            byte[] _data_ = (byte[])info.GetValue("data", typeof(byte[]));
            _stream_.Write(_data_, 0, _data_.Length);
            _stream_.Position = 0;

            EventLocation _obj_ = _serializer_.ReadObject(_stream_) as EventLocation;

            IsPersisted = false;
            StartAutoUpdating = false;
            // IsPersisted was cleared just before this call, so MergeChanges does not return
            // early. Afterwards this instance takes its persisted flag from the payload.
            MergeChanges(_obj_, this);
            StartAutoUpdating = true;
            
        }

        /// <summary>
        /// Stores the entity as one byte array under "data", holding the JSON form of a shallow
        /// copy. The serialization constructor expects exactly this layout.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            
            DataContractJsonSerializer _serializer_ = new DataContractJsonSerializer(typeof(EventLocation));
            MemoryStream _stream_ = new MemoryStream();

            // The copy carries the six columns, IsPersisted and DistinctString. Its
            // IsEntityChanged is false because preserveState defaults to false, so the flag does
            // not survive this round trip.
            _serializer_.WriteObject(_stream_, this.ShallowCopy());
            info.AddValue("data", _stream_.ToArray(), typeof(byte[]));
            
            
        }

        //==================================================================

        [DataMember(IsRequired = true)]
        [Key]
        [Editable(false)]
        public string EventID { 
            
            get
            {
                return _EventID;
            }
            set 
            {
                // Setters assign only when the value differs and do nothing else, so writing a
                // property does not touch IsEntityChanged.
                if (_EventID != value)
                {
                    _EventID = value;                     
                }
            } 
        }
        
        //==================================================================

        [DataMember(IsRequired = true)]
        [Required]
        [StringLength(150)]
        [Editable(false)]
        public string ClassName_ { 
            
            get
            {
                return _ClassName_;
            }
            set 
            {
                if (_ClassName_ != value)
                {
                    _ClassName_ = value;                     
                }
            } 
        }
        
        //==================================================================

        [DataMember(IsRequired = true)]
        [Required]
        [StringLength(70)]
        [Editable(false)]
        public string MethodName_ { 
            get
            {
                return _MethodName_;
            }
            set 
            {
                if (_MethodName_ != value)
                {
                    _MethodName_ = value;                     
                }
            } 
        }
        
        //==================================================================

        [DataMember(IsRequired = false)]
        [StringLength(220)]
        [Editable(false)]
        public string FileName_ { 
            get
            {
                return _FileName_;
            }
            set 
            {
                if (_FileName_ != value)
                {
                    _FileName_ = value;                     
                }
            } 
        }
        
        //==================================================================

        [DataMember(IsRequired = false)]
        [StringLength(1500)]
        [Editable(false)]
        public string FullInfo { 
            get
            {
                return _FullInfo;
            }
            set 
            {
                if (_FullInfo != value)
                {
                    _FullInfo = value;                     
                }
            } 
        }
        
        //==================================================================

        [DataMember(IsRequired = false)]
        [StringLength(50)]
        [Editable(false)]
        public string LineNumber { 
            get
            {
                return _LineNumber;
            }
            set 
            {
                if (_LineNumber != value)
                {
                    _LineNumber = value;                     
                }
            } 
        }

        /// <summary>
        /// There are two loaders. The property getter uses AutoLoadEventLogRef lazily, while
        /// DelLoadEventLogRef is used only when LoadEventLogRef is called explicitly.
        /// </summary>
        private EventLog _EventLogRef = null;
        public Func<EventLog> DelLoadEventLogRef = null;
        public Func<EventLog> AutoLoadEventLogRef = null;

        [DataMember]
        public EventLog EventLogRef
        {
            // If the loader returns null, the field stays null and the next read calls the loader
            // again.
            get
            {
                if (_EventLogRef == null && AutoLoadEventLogRef != null)
                    _EventLogRef = AutoLoadEventLogRef();

                return _EventLogRef;
            }
            set
            {
                _EventLogRef = value;
            }
        }

        /// <summary>
        /// Does nothing once a reference is present, whether it was assigned, auto-loaded or loaded
        /// here. It also does nothing when no delegate is set.
        /// </summary>
        public void LoadEventLogRef()
        {

            if (_EventLogRef != null)
                return;

            if (DelLoadEventLogRef != null)
                _EventLogRef = DelLoadEventLogRef();
        }

        private EventStackFrameSet _EventStackFrames = null;

        [DataMember]
        public EventStackFrameSet EventStackFrames
        {
            // Creates an empty set on first read, so the getter never returns null and serializing
            // always writes a set.
            get
            {
                if (_EventStackFrames == null)
                    _EventStackFrames = new EventStackFrameSet();

                return _EventStackFrames;
            }
            set
            {
                _EventStackFrames = value;
            }
        }

        public IEnumerable<EventStackFrame> EventStackFrameEnum { get; set; }

        [DataMember]
        public EventStackFrame[] ChangedEventStackFrames { get; set; }




        /// <summary>
        /// Like IsEntityTheSame, this compares only EventID, using ordinal, case-sensitive string
        /// equality. "A1" and "a1" differ, and two entities with null EventIDs count as identical.
        /// </summary>
        public bool IsEntityIdentical(EventLocation other)
        {

            if (other == null)
                return false;

            if (EventID != other.EventID)
                return false;
            
            return true;
        }

        public bool IsEntityTheSame(EventLocation other)
        {

            if (other == null)
                return false;

            return EventID == other.EventID;
        }
        

        /// <summary>
        /// Copies IsPersisted and the six columns from one entity to another, but only while the
        /// target is not persisted; a persisted target is left untouched. IsDeleted,
        /// IsEntityChanged, DistinctString and the references are not copied. The target is read
        /// first, so both arguments must be non-null.
        /// </summary>
        public static void MergeChanges(EventLocation from, EventLocation to)
        {
            if (to.IsPersisted) return;

            to.IsPersisted = from.IsPersisted;
            
            to.EventID = from.EventID;
            
            to.ClassName_ = from.ClassName_;
            
            to.MethodName_ = from.MethodName_;
            
            to.FileName_ = from.FileName_;
            
            to.FullInfo = from.FullInfo;
            
            to.LineNumber = from.LineNumber;
            
        }

        public void UpdateChanges(EventLocation newdata)
        {

            int _changesCount_ = 0;

            IsEntityChanged = _changesCount_ > 0;
        }

        /// <summary>
        /// Replaces null ClassName_ and MethodName_, the two Required columns, with empty strings,
        /// while the other columns may stay null. StartAutoUpdating ends true whatever it was
        /// before the call.
        /// </summary>
        public void NormalizeValues()
        {

            StartAutoUpdating = false;

            if (ClassName_ == null)
                ClassName_ = "";

            if (MethodName_ == null)
                MethodName_ = "";

            StartAutoUpdating = true;
        }


        #region "ShallowCopy"

        /// <summary>
        /// The interface form fixes allData to false and leaves checkLoadState at its default.
        /// </summary>
        IDbEntity IDbEntity.ShallowCopy(bool preserveState)
        {
            return ShallowCopy(false, preserveState);
        }

        /// <summary>
        /// Returns a new instance holding the six columns and IsPersisted. EventLogRef, its
        /// loaders, stack frames, IsDeleted and UpdateIndex keep their defaults in the copy.
        /// </summary>
        public EventLocation ShallowCopy(bool allData = false, bool preserveState = false, bool checkLoadState = false)
        {
            EventLocation _copy_ = new EventLocation();

            _copy_.StartAutoUpdating = false;

            _copy_.EventID = this.EventID;
            _copy_.ClassName_ = this.ClassName_;
            _copy_.MethodName_ = this.MethodName_;
            _copy_.FileName_ = this.FileName_;
            _copy_.FullInfo = this.FullInfo;
            _copy_.LineNumber = this.LineNumber;


            // The distinct string is computed from this instance's EventID and stored, so the copy
            // does not compute it lazily.
            _copy_.DistinctString = GetDistinctString(true);
            _copy_.IsPersisted = this.IsPersisted;
            if (preserveState)
                _copy_.IsEntityChanged = this.IsEntityChanged;
            else
                _copy_.IsEntityChanged = false;

            _copy_.StartAutoUpdating = true;

            return _copy_;
        }

        #endregion //"ShallowCopy"

        #region "ToString methods"

        /// <summary>
        /// FileName_, FullInfo and LineNumber print the literal text null when unset, but
        /// ClassName_ and MethodName_ print as empty quotes when null.
        /// </summary>
        public override string ToString()
        {
            StringBuilder _sb_ = new StringBuilder();

            _sb_.Append("\r\n----===== [[EventLocation]] =====----\r\n  EventID = '" + this.EventID + "'");
            _sb_.Append(" (natural id)");
            
            _sb_.Append("\r\n  ClassName_ = '" + this.ClassName_ +
                "'\r\n  MethodName_ = '" + this.MethodName_ +
                "'\r\n  FileName_ = '" + (this.FileName_ != null ? this.FileName_ : "null") +
                "'\r\n  FullInfo = '" + (this.FullInfo != null ? this.FullInfo : "null") +
                "'\r\n  LineNumber = '" + (this.LineNumber != null ? this.LineNumber : "null") +
                "'\r\n");
            
            

            return _sb_.ToString();
        }

        #endregion //"ToString methods"       
    
    }//end EventLocation



    /// <summary>
    /// Wraps the outcome of an update: two status codes, the resulting item and an optional
    /// conflicting item.
    /// </summary>
    [DataContract]
    [Serializable]
    public class EventLocationUpdateResult : IUpdateResult
    {
        private int _opStatus = 0;
        private int _relatedOpStatus = 0;

        public EventLocationUpdateResult()
        {
        }

        [DataMember]
        public int OpStatus
        {
            get { return _opStatus; }
            set { this._opStatus = value; }
        }

        [DataMember]
        public int RelatedOpStatus
        {
            get { return _relatedOpStatus; }
            set { this._relatedOpStatus = value; }
        }

        [DataMember]
        public EventLocation UpdatedItem { get; set; }

        [DataMember]
        public EventLocation ConflictItem { get; set; }

        /// <summary>
        /// Gives "NULL" when no updated item is set, otherwise that item's multi-line ToString
        /// text.
        /// </summary>
        public string EntityInfo { get { return (UpdatedItem == null ? "NULL" : UpdatedItem.ToString()); } }

    }//end class EventLocationUpdateResult
    
}//end namespace
