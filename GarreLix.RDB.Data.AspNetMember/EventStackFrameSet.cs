using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace GarreLix.RDB.Data.AspNetMember
{
    // ---------------------------------
    // EventStackFrame dynamic page set. Note this dynamic page set construct is stateless.
    //
    // All information (as shared values between client <=> server) are:
    //      - BookMarkingConstraints: What's the matter condition
    //      - BookMarkingBlockSize: How many entities in a page.
    // ---------------------------------
    // ======================================
    // Chapter 3. Set and Constraint. 
    // ======================================
    [Serializable()]
    [DataContract()]
    public class EventStackFrameSetConstraints
    {
        /// <summary>
        /// Private field to store key value for this constraint
        /// set. This field is saved/restored by CacheKey
        /// Property.
        /// </summary>
        private string _cacheKey = null;
        public string CacheKey
        {
            get
            {
                // Built once and then reused, so a later change to EventIDWrap does not change the
                // key. A null EventIDWrap gives just the trailing underscore.
                if (_cacheKey == null)
                    _cacheKey = ( EventIDWrap == null ? "" : EventIDWrap.CacheKey )+ "_" ;
                return _cacheKey;
            }
        }

        private ForeignKeyData<string> _eventIDWrap;
        [DataMember()]
        public ForeignKeyData<string> EventIDWrap { get => _eventIDWrap; set => _eventIDWrap = value; }

        private int _itemCount;
        [DataMember()]
        public int ItemCount { get => _itemCount; set => _itemCount = value; }

        public bool IsTheSameAs(EventStackFrameSetConstraints constraints)
        {
            // Only the key values are compared and ItemCount is ignored. The argument and both
            // EventIDWrap values must be non-null, or this throws.
            return EventIDWrap.KeyValue == constraints.EventIDWrap.KeyValue;
        }
    }


    [Serializable()]
    [DataContract()]
    public class EventStackFrameSetConstraintsColl
    {
        private long _allCounts;
        [DataMember()]
        public long AllCounts { get => _allCounts; set => _allCounts = value; }

        private string _nextPageId;
        [DataMember()]
        public string NextPageId { get => _nextPageId; set => _nextPageId = value; }

        private EventStackFrameSetConstraints[] _availableOnes;
        [DataMember()]
        public EventStackFrameSetConstraints[] AvailableOnes { get => _availableOnes; set => _availableOnes = value; }
    }

    // ---------------------------------
    // EventStackFrame dynamic page set. Note this dynamic page set construct is stateless.
    //
    // All information (as shared values between client <=> server) are:
    //      - BookMarkingConstraints: What's the matter condition
    //      - BookMarkingBlockSize: How many entities in a page.
    // Actual set of data are one block of the Pages.
    // The page block are inluded in EventStackFramePageBlock. The calee will be responsible
    // in constructing the loading instruction by using the following chain:
    //  
    //  A. Create
    //      1. EventStackFrameSet
    //      2. EventStackFramePageBlock
    //      3. EventStackFramePage
    // ---------------------------------
    [Serializable()]
    [DataContract()]
    public class EventStackFrameSet
    {
        /// <summary>
        /// DataContractSerializer runs neither this constructor nor the field initializers, so
        /// these defaults only hold for sets created locally. On a received set NameSpace is null,
        /// because it is not a DataMember.
        /// </summary>
        public EventStackFrameSet()
        {
            NameSpace = "dbo";
            Name = "EventStackFrames Table";
            EntityName = "EventStackFrame";
            _pages = new List<EventStackFramePage>();
        }

        /// <summary>
        /// How many entities in a page.
        /// </summary> 
        private int _pageSize = 15;
        /// <summary>
        /// With the defaults one block covers 15 × 10 = 150 entities.
        /// </summary>
        [DataMember()]
        public int PageSize_
        {
            get { return _pageSize; }
            set { _pageSize = value; }
        }

        /// <summary>
        /// How many pages are included in a block within
        /// the dynamic set.
        /// </summary>
        private int _pageBlockSize = 10;
        [DataMember()]
        public int PageBlockSize
        {
            get { return _pageBlockSize; }
            set { _pageBlockSize = value; }
        }

        private string _nameSpace;
        public string NameSpace {
            get => _nameSpace;
            set => _nameSpace = value;
        }

        private string _setKindName;
        [DataMember()]
        public string SetKindName {
            get => _setKindName;
            set => _setKindName = value;
        }

        private string _name;
        [DataMember()]
        public string Name { get => _name; set => _name = value; }

        private string _entityName;
        [DataMember()]
        public string EntityName { get => _entityName; set => _entityName = value; }

        private bool _doesSetExist = false;
        [DataMember()]
        public bool DoesSetExist
        {
            get { return _doesSetExist; }
            set { _doesSetExist = value; }
        }

        private bool _syncTimeStampFieldExist = false;
        [DataMember()]
        public bool HasSyncTimeStampField
        {
            get { return _syncTimeStampFieldExist; }
            set { _syncTimeStampFieldExist = value; }
        }

        private long _entityCount = 0;
        [DataMember()]
        public long EntityCount
        {
            get { return _entityCount; }
            set { _entityCount = value; }
        }

        private string _setFilter;
        [DataMember()]
        public string SetFilter {
            get => _setFilter;
            set => _setFilter = value;
        }

        private List<QToken> _sorters;
        /// <summary>
        /// For sorting dynamic new page sets.
        /// </summary>
        [DataMember()]

        public List<QToken> Sorters { get => _sorters; set => _sorters = value; }

        private List<EventStackFramePage> _pages;
        [DataMember()]
        public List<EventStackFramePage> Pages
        {
            get { return _pages; }
            set { _pages = value; }
        }

        /// <summary>
        /// Unlike Pages, this list is not created by the constructor and stays null until assigned.
        /// </summary>
        private List<EventStackFramePage> _pagesWindow;
        [DataMember()]
        public List<EventStackFramePage> PagesWindow
        {
            get { return _pagesWindow; }
            set { _pagesWindow = value; }
        }

        public string CacheKey
        {
            get
            {
                // Sorters and constraint values are not part of this key, so sets that differ only
                // there share one key. With the default sizes and no filter the key is "15.10.".
                return this.PageSize_ + "." +
                        this.PageBlockSize + "." +
                        ( this.SetFilter == null? "" : this.SetFilter );
            }
        }
    }


    [Serializable()]
    [DataContract()]
    public class EventStackFramePageBlock
    {
        private long _totalEntities = 0;
        [DataMember()]
        public long TotalEntities
        {
            get { return _totalEntities; }
            set { _totalEntities = value; }
        }

        private long _totalPages = 0;
        [DataMember()]
        public long TotalPages
        {
            get { return _totalPages; }
            set { _totalPages = value; }
        }

        private int _blockCount = 0;
        [DataMember()]
        public int BlockCount
        {
            get { return _blockCount; }
            set { _blockCount = value; }
        }

        private bool _isLastBlock;
        [DataMember()]
        public bool IsLastBlock {
            get => _isLastBlock;
            set => _isLastBlock = value;
        }

        private EventStackFramePage[] _pages;
        [DataMember()]
        public EventStackFramePage[] Pages {
            get => _pages;
            set => _pages = value;
        }
    }

    [Serializable()]
    [DataContract()]
    public class EventStackFramePage
    {
        /// <summary>
        /// There is no parameterless constructor. Deserialization does not call this one, so a
        /// received page gets Index_ only from the data.
        /// </summary>
        public EventStackFramePage( int idx )
        {
            _index = idx;
        }

        private int _index = 0;
        [DataMember()]
        public int Index_
        {
            get { return _index; }
            set { _index = value; }
        }

        [DataMember()]
        public string PageNumber {
            // Index_ is zero based and this value is one based, so index 0 shows as "1". The empty
            // setter lets the member be deserialized and drops whatever value arrives.
            get { return ( Index_ + 1 ).ToString(); }
            set{}
        }

        private EventStackFrame _firstItem;
        [DataMember()]
        public EventStackFrame FirstItem {
            get => _firstItem;
            set => _firstItem = value;
        }

        private EventStackFrame _lastItem;
        [DataMember()]
        public EventStackFrame LastItem {
            get => _lastItem;
            set => _lastItem = value;
        }

        private bool _isLastPage;
        [DataMember()]
        public bool IsLastPage { get => _isLastPage; set => _isLastPage = value; }


        /// <summary>
        /// Not a DataMember, so the items themselves never cross the wire. A page travels with only
        /// its index, its FirstItem/LastItem bounds and its last-page flag.
        /// </summary>
        private List<EventStackFrame> _items;
        public List<EventStackFrame> Items {
            get => _items;
            set => _items = value;
        }
    }
}
