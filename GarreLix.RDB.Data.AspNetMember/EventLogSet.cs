/*
 * Models a paged query over the event log table in the same shape as the event location set. The
 * set carries paging sizes, filter, sort tokens and page lists, a block sums up totals for a run
 * of pages, and each page keeps a zero-based index with its first and last items. The set also
 * exposes a fixed list of event level names. These types only hold data, and no method here fills
 * pages or counts.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace GarreLix.RDB.Data.AspNetMember
{
    [Serializable]
    [DataContract]
    public class EventLogSet
    {
        /// <summary>
        /// The defaults 15 and 10 hold only for instances built with new; data-contract
        /// deserialization skips constructors and initializers, so deserialized sets take these
        /// values from the payload.
        /// </summary>
        private int _pageSize = 15;
        private int _pageBlockSize = 10;
        private bool _doesSetExist = false;

        private bool _syncTimeStampFieldExist = false;
        private long _entityCount = 0;

        public  EventLogSet()
        {
            NameSpace = "dbo";
            Name = "EventLogs Table";
            EntityName = "EventLog";
            _pages = new List<EventLogPage>();
        }

        /// <summary>
        /// Filled on first read with seven level names, from OFF to ALL. The empty setter drops
        /// incoming values, so even a deserialized set reports this built-in list.
        /// </summary>
        [DataMember]
        public string[] EventLevelValues
        {
            get
            {
                if (_EventLevelValues == null)
                    _EventLevelValues = new string[] { "OFF", "FATAL", "ERROR", "WARN", "INFO", "DEBUG", "ALL" };

                return _EventLevelValues;
            }
            set { }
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
        /// Not a data member, so NameSpace is lost through the data-contract serializer.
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
        public List<EventLogPage> Pages
        {
            get { return _pages; }
            set { this._pages = value; }
        }

        [DataMember]
        public List<EventLogPage> PagesWindow
        {
            get { return _pagesWindow; }
            set { this._pagesWindow = value; }
        }

        /// <summary>
        /// With sizes 15 and 10 and no filter the key is "15.10."; sorters do not take part in the
        /// key.
        /// </summary>
        public string CacheKey
        {
            get
            {
                return "" + PageSize_ + "." + PageBlockSize + "." + (SetFilter == null ? "" : SetFilter);
            }
        }

        private string[] _EventLevelValues = null;
        private List<EventLogPage> _pages;
        private List<EventLogPage> _pagesWindow;
    }//end EventLogSet

    [Serializable]
    [DataContract]
    public class EventLogPageBlock
    {
        private bool _isLastBlock;
        private long _totalEntities = 0;
        private long _totalPages = 0;
        private int _blockCount = 0;

        public EventLogPageBlock()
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
        public EventLogPage[] Pages { get; set; }

    }//end EventLogPageBlock

    [Serializable]
    [DataContract]
    public class EventLogPage
    {
        private int _index = 0;

        public EventLogPage(int idx)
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
        /// One-based label from Index_, so index 2 reads "3". The setter ignores input, so the
        /// label always follows Index_.
        /// </summary>
        [DataMember]
        public string PageNumber
        {
            get { return (Index_ + 1).ToString(); }
            set { }
        }

        [DataMember]
        public EventLog FirstItem { get; set; }

        [DataMember]
        public EventLog LastItem { get; set; }

        [DataMember]
        public bool IsLastPage { get; set; }

        /// <summary>
        /// Items is not a data member; only the index, boundary items and IsLastPage are serialized
        /// by contract.
        /// </summary>
        public List<EventLog> Items { get; set; }
    }

}//end namespace
