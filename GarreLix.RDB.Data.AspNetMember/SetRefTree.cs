using System;
using System.Runtime.Serialization;


namespace GarreLix.RDB.Data.AspNetMember
{
	/// <summary>
	/// NOTICE OF USING T4 TEMPLATE:
	/// *** DO NOT CHANGE IT ***
	/// Otherwise, all your modifications will be overwritten when you reload it.
	/// </summary>
	public class SetRefTree
	{
		private System.Collections.Generic.List<SetRefInfo> m_refRoots;
		private SetRefInfo m_currentRef;
		private bool m_uniqueRequired;
		public SetRefInfo CurrentRef { get { return m_currentRef; } set { m_currentRef = value; } }
		public bool UniqueRequired { get { return m_uniqueRequired; } set { m_uniqueRequired = value; } }
		/// <summary>
		/// Created on first access, so callers never get null; IsNonEmpty creates it too.
		/// </summary>
		public System.Collections.Generic.List<SetRefInfo> RefRoots { get { if (m_refRoots == null) m_refRoots = new System.Collections.Generic.List<SetRefInfo>(); return m_refRoots; } }
		public bool IsNonEmpty()
		{
			return RefRoots.Count > 0;
		}
	}
	/// <summary>
	/// SetRefInfo can be viewed from 2 perspectives:
	/// 1. it represents a real 1:N or 1:1 relationship: via
	/// 	SetRef -> a corresponding set (many) and
	/// 	ParentRef -> a parent ref (one)
	/// 2. it represents a joint constraint for another ref;
	/// 	in another words, it is another ref's parent;
	/// On a leaf SetRefInfo node, you can get its set variable, that is refereced
	/// by a client. And all its parent refs and the furthest ancester-npde's
	/// IsUniqueRequired tells the server whether the leaf npde's referred set
	/// need be created or not.
	/// </summary>
	public class SetRefInfo
	{
		private string m_jointSetPath_;
		private string m_jointSetName_;
		private string[] m_jointKeys_;
		private string m_currSetPath_;
		private string m_currSetName_;
		private string[] m_currKeys_;
		private string m_memberRef;
		System.WeakReference _parentRef = null;
		System.Collections.Generic.List<SetRefInfo> _childRefs = null;
		private System.Collections.Generic.Dictionary<string, string> m_memberAttribs;
		private IJointSet m_setRef;
		public string JointSetPath_ { get { return m_jointSetPath_; } set { m_jointSetPath_ = value; } }
		public string JointSetName_ { get { return m_jointSetName_; } set { m_jointSetName_ = value; } }
		public string[] JointKeys_ { get { return m_jointKeys_; } set { m_jointKeys_ = value; } }
		public string CurrSetPath_ { get { return m_currSetPath_; } set { m_currSetPath_ = value; } }
		public string CurrSetName_ { get { return m_currSetName_; } set { m_currSetName_ = value; } }
		public string[] CurrKeys_ { get { return m_currKeys_; } set { m_currKeys_ = value; } }
		public string MemberRef { get { return m_memberRef; } set { m_memberRef = value; } }
		public System.Collections.Generic.Dictionary<string, string> MemberAttribs { get { return m_memberAttribs; } set { m_memberAttribs = value; } }
		public IJointSet SetRef { get { return m_setRef; } set { m_setRef = value; } }
		public SetRefInfo ParentRef
		{
			// The parent is held only weakly, so this returns null once nothing else keeps the
			// parent alive; path building and parent walks then stop at this node.
			get { return _parentRef == null ? null : _parentRef.Target as SetRefInfo; }
			set { _parentRef = value == null ? null : new System.WeakReference(value); }
		}
		/// <summary>
		/// Created on first access, so callers never get null.
		/// </summary>
		public System.Collections.Generic.List<SetRefInfo> ChildRefs { get { if (_childRefs == null) _childRefs = new System.Collections.Generic.List<SetRefInfo>(); return _childRefs; } }
		/// <summary>
		/// Builds the path root-first by walking parent links: a leaf "c" under "b" under root "a"
		/// gives "a_b_c". A null MemberRef adds an empty segment.
		/// </summary>
		public string GetRefPath(string sep = "_")
		{
			var refParent = this;
			var str = "";
			while (refParent != null)
			{
				// Each ancestor goes in front, so the root's MemberRef ends up first.
				if (refParent != this) str = refParent.MemberRef + sep + str;
				else str = refParent.MemberRef;
				refParent = refParent.ParentRef;
			}
			return str;
		}
	}
	/// <summary>
	/// NOTICE OF USING T4 TEMPLATE:
	/// *** DO NOT CHANGE IT ***
	/// Otherwise, all your modifications will be overwritten when you reload it.
	/// </summary>
	[Serializable]
	[DataContract]
	public class Application_Set
	{
		private int _pageSize = 15;
		private int _pageBlockSize = 10;
		private System.Collections.Generic.List<Application_Page> _pages;
		private System.Collections.Generic.List<Application_Page> _pagesWindow;
		private bool _doesSetExist = false;
		private bool _syncTimeStampFieldExist = false;
		private long _entityCount = 0;
		private string m_nameSpace;
		private string m_setKindName;
		private string m_name;
		private string m_entityName;
		private string m_setFilter;
		private System.Collections.Generic.List<QToken> m_sorters;
		[DataMember]
		public int PageSize_ { get { return _pageSize; } set { _pageSize = value; } }
		[DataMember]
		public int PageBlockSize { get { return _pageBlockSize; } set { _pageBlockSize = value; } }
		public string NameSpace { get { return m_nameSpace; } set { m_nameSpace = value; } }
		[DataMember]
		public string SetKindName { get { return m_setKindName; } set { m_setKindName = value; } }
		[DataMember]
		public string Name { get { return m_name; } set { m_name = value; } }
		[DataMember]
		public string EntityName { get { return m_entityName; } set { m_entityName = value; } }
		[DataMember]
		public bool DoesSetExist { get { return _doesSetExist; } set { _doesSetExist = value; } }
		[DataMember]
		public bool HasSyncTimeStampField { get { return _syncTimeStampFieldExist; } set { _syncTimeStampFieldExist = value; } }
		[DataMember]
		public long EntityCount { get { return _entityCount; } set { _entityCount = value; } }
		[DataMember]
		public string SetFilter { get { return m_setFilter; } set { m_setFilter = value; } }
		[DataMember]
		public System.Collections.Generic.List<QToken> Sorters { get { return m_sorters; } set { m_sorters = value; } }
		[DataMember]
		public System.Collections.Generic.List<Application_Page> Pages { get { return _pages; } set { _pages = value; } }
		[DataMember]
		public System.Collections.Generic.List<Application_Page> PagesWindow { get { return _pagesWindow; } set { _pagesWindow = value; } }
		/// <summary>
		/// Page size, block size and filter joined by dots: defaults with no filter give "15.10.".
		/// </summary>
		public string CacheKey { get { return PageSize_ + "." + PageBlockSize + "." + (SetFilter == null ? "" : SetFilter); } }
		/// <summary>
		/// DataContract deserialization does not run this constructor. NameSpace is not a data
		/// member, so it is null on the receiving side, not "dbo".
		/// </summary>
		public Application_Set()
		{
			NameSpace = "dbo";
			Name = "Applications Table";
			EntityName = "Application_";
			// Only Pages gets a list here; PagesWindow stays null until assigned.
			this._pages = new System.Collections.Generic.List<Application_Page>();
		}
	}

	/// <summary>
	/// NOTICE OF USING T4 TEMPLATE:
	/// *** DO NOT CHANGE IT ***
	/// Otherwise, all your modifications will be overwritten when you reload it.
	/// </summary>
	[Serializable]
	[DataContract]
	public class Application_PageBlock
	{
		private long _totalEntities = 0;
		private long _totalPages = 0;
		private int _blockCount = 0;
		private bool m_isLastBlock;
		private Application_Page[] m_pages;
		[DataMember]
		public long TotalEntities { get { return _totalEntities; } set { _totalEntities = value; } }
		[DataMember]
		public long TotalPages { get { return _totalPages; } set { _totalPages = value; } }
		[DataMember]
		public int BlockCount { get { return _blockCount; } set { _blockCount = value; } }
		[DataMember]
		public bool IsLastBlock { get { return m_isLastBlock; } set { m_isLastBlock = value; } }
		[DataMember]
		public Application_Page[] Pages { get { return m_pages; } set { m_pages = value; } }
	}

	/// <summary>
	/// NOTICE OF USING T4 TEMPLATE:
	/// *** DO NOT CHANGE IT ***
	/// Otherwise, all your modifications will be overwritten when you reload it.
	/// </summary>
	[Serializable]
	[DataContract]
	public class Application_Page
	{
		private int _index = 0;
		private Application_ m_firstItem;
		private Application_ m_lastItem;
		private bool m_isLastPage;
		private System.Collections.Generic.List<Application_> m_items;

		/// <summary>
		/// There is no parameterless constructor; DataContract deserialization does not need one.
		/// </summary>
		public Application_Page(int idx)
		{
			_index = idx;
		}

		[DataMember]
		public int Index_ { get { return _index; } set { _index = value; } }
		[DataMember]
		public string PageNumber { get { return (Index_ + 1).ToString(); } set { } }
		[DataMember]
		public Application_ FirstItem { get { return m_firstItem; } set { m_firstItem = value; } }
		[DataMember]
		public Application_ LastItem { get { return m_lastItem; } set { m_lastItem = value; } }
		[DataMember]
		public bool IsLastPage { get { return m_isLastPage; } set { m_isLastPage = value; } }
		/// <summary>
		/// Not a data member, so the items are not sent; only FirstItem and LastItem travel with
		/// the page.
		/// </summary>
		public System.Collections.Generic.List<Application_> Items { get { return m_items; } set { m_items = value; } }
	}

	/// <summary>
	/// NOTICE OF USING T4 TEMPLATE:
	/// *** DO NOT CHANGE IT ***
	/// Otherwise, all your modifications will be overwritten when you reload it.
	/// </summary>
	[Serializable]
	[DataContract]
	public class Application_UpdateResult : IUpdateResult
	{
		private int _opStatus = 0;
		private int _relatedOpStatus = 0;
		private Application_ m_updatedItem;
		private Application_ m_conflictItem;
		[DataMember]
		public int OpStatus { get { return _opStatus; } set { _opStatus = value; } }
		[DataMember]
		public int RelatedOpStatus { get { return _relatedOpStatus; } set { _relatedOpStatus = value; } }
		[DataMember]
		public Application_ UpdatedItem { get { return m_updatedItem; } set { m_updatedItem = value; } }
		[DataMember]
		public Application_ ConflictItem { get { return m_conflictItem; } set { m_conflictItem = value; } }
		/// <summary>
		/// Text for logging that reads "NULL" when there is no updated item.
		/// </summary>
		public string EntityInfo { get { return this.UpdatedItem == null ? "NULL" : this.UpdatedItem.ToString(); } }
	}

	/// <summary>
	/// NOTICE OF USING T4 TEMPLATE:
	/// *** DO NOT CHANGE IT ***
	/// Otherwise, all your modifications will be overwritten when you reload it.
	/// </summary>
	[Serializable]
	[DataContract]
	public class EventLocationSetConstraints
	{
		private string _cacheKey = null;
		/// <summary>
		/// Computed once and kept. Changing EventIDWrap later does not change the key. With no
		/// EventIDWrap the key is "_".
		/// </summary>
		public string CacheKey { get { if (_cacheKey == null) _cacheKey = (EventIDWrap != null ? EventIDWrap.CacheKey : "") + "_"; return _cacheKey; } }
		private AspNetMember.ForeignKeyData<string> m_EventIDWrap;
		[DataMember]
		public AspNetMember.ForeignKeyData<string> EventIDWrap { get { return m_EventIDWrap; } set { m_EventIDWrap = value; } }
		private int m_itemCount = 0;
		[DataMember]
		public int ItemCount { get { return m_itemCount; } set { m_itemCount = value; } }
		/// <summary>
		/// Requires EventIDWrap to be set on both this and the argument, and the argument itself to
		/// be non-null; otherwise it throws NullReferenceException.
		/// </summary>
		public bool IsTheSameAs(EventLocationSetConstraints constraints)
		{
			return this.EventIDWrap.KeyValue == constraints.EventIDWrap.KeyValue;
		}
	}

	/// <summary>
	/// NOTICE OF USING T4 TEMPLATE:
	/// *** DO NOT CHANGE IT ***
	/// Otherwise, all your modifications will be overwritten when you reload it.
	/// </summary>
	[Serializable]
	[DataContract]
	public class EventLocationSetConstraintsColl
	{
		private long m_allCounts;
		[DataMember]
		public long AllCounts { get { return m_allCounts; } set { m_allCounts = value; } }
		private string m_nextPageId;
		[DataMember]
		public string NextPageId { get { return m_nextPageId; } set { m_nextPageId = value; } }
		private EventLocationSetConstraints[] m_availableOnes;
		[DataMember]
		public EventLocationSetConstraints[] AvailableOnes { get { return m_availableOnes; } set { m_availableOnes = value; } }
	}
}
