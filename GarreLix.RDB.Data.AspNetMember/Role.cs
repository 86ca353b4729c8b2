using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;

namespace GarreLix.RDB.Data.AspNetMember
{
	[Serializable, DataContract]
	public class Role : IDbEntity
	{


        /// <summary>
        /// The cache key is the numeric ID only, so every unsaved role still at ID 0 shares the
        /// same key.
        /// </summary>
        public string CacheKey { get { return ID.ToString(); } }
        #region Persitance Info

        bool _isPersisted = false;
        [DataMember]
        public bool IsPersisted
        {
            get { return _isPersisted; }
            set { _isPersisted = value; }
        }

        bool _startAutoUpdating = false;
        public bool StartAutoUpdating
        {
            get { return _startAutoUpdating; }
            set { _startAutoUpdating = value; }
        }


        int _updateIndex = -1;
        /// <summary>
        /// شماره شاخص ساده برای یک آیتم، بنا به دلایل پردازشی در سمت مشتری می تواند به کار آید
        /// </summary>
        [DataMember]
        public int UpdateIndex
        {
            get { return _updateIndex; }
            set { _updateIndex = value; }
        }

        /// <summary>
        /// تهیه خلاصه‌ای از همه تغییرات دیتابیسی در سیگنچر مربوط به این آیتم
        /// </summary>
        public string SignatureString
        {
            get
            {
                string signature = "";
                // The three key fields are always listed; the editable fields are listed only when
                // flagged as modified.
                signature += "RoleName = " + RoleName + "\r\n";
                signature += "ApplicationID = " + ApplicationID + "\r\n";
                signature += "ParentID = " + ParentID + "\r\n";
                if(IsDescriptionModified)
                    signature += "Modified [Description] = " + Description + "\r\n";
                if(IsDisplayNameModified)
                    signature += "Modified [DisplayName] = " + DisplayName + "\r\n";

                return signature.Trim();
            }
        }



        string _distinctString = null;
        /// <summary>
        /// یک چکیده از نگاشت-دیتابیسی این آیتم بدست می دهد
        /// </summary>
        [DataMember]
        public string DistinctString
        {
            get
            {
                // The string is built once and cached; later changes to RoleName, the parent or
                // the application do not refresh it unless null is assigned first.
                if (_distinctString == null)
                    _distinctString = GetDistinctString(true);
                return _distinctString;
            }
            set { _distinctString = value; }
        }

        private string GetDistinctString(bool ShowPathInfo)
        {
            LoadUpperRef();
            LoadApplication_Ref();
            // With a parent, this gives "Parent>Child in App" followed by the parent's own
            // application text; at the root the leading ">" is trimmed away, leaving "Child in
            // App".
            string result = string.Format("{0}>{1} in {2}",
                (UpperRef != null && ShowPathInfo) ? UpperRef.GetFullEntityPath(">") : "",
                RoleName.Trim(),
                Application_Ref != null ? Application_Ref.DistinctString : "");
            // Only '>' is trimmed, so a separator passed to GetFullEntityPath that differs from it
            // is not removed here.
            result = result.Trim(">".ToCharArray());
            return result;
        }

        /// <summary>
        /// Builds the path from the root down, one GetDistinctString(false) per ancestor joined by
        /// sep; for a parent P above child C this gives "P in App" + sep + "C in App". The walk
        /// ends only when a parent with no ParentID is reached, so a cycle in ParentID values would
        /// never end.
        /// </summary>
        public string GetFullEntityPath(string sep)
        {
			//نام از آیتم-فعلی
			string fullPath = GetDistinctString(false);

			LoadUpperRef();
			// Ancestors above the first come through the UpperRef getter, which uses
			// AutoLoadUpperRef, not DelLoadUpperRef.
			for(var iter = UpperRef; iter != null; iter = iter.UpperRef)
			{
                // نام را می سازد
                fullPath = iter.GetDistinctString(false) + sep + fullPath.TrimStart(sep.ToCharArray());
			}
			return fullPath;
        }

        bool _isEntityChanged = true;
        /// <summary>
        /// وضعیت نشان داده که آیا آیتم تغییر کرده است
        /// Represents app decided entity changed status
        /// </summary>
        [DataMember]
        public bool IsEntityChanged
        {
            get { return _isEntityChanged; }
            set { _isEntityChanged = value; }
        }

        bool _isDeleted = false;
        /// <summary>
        /// Represents entity is deleted in database or not
        /// </summary>
        [DataMember]
        public bool IsDeleted
        {
            get { return _isDeleted; }
            set { _isDeleted = value; }
        }

        /// <summary>
        /// This flag can be uses for segregation propagation and acceptance of specific item
        /// </summary>
        public bool IsOperationHandled = false;

		#endregion


        public Role()
        {
        }

        /// <summary>
        /// Deserialization Constructor
        /// سازنده موقع دسترلایز شدن مقدار دهی اولیه در شروع
        /// </summary>
        public Role(SerializationInfo info, StreamingContext context)
        {
            // The stored payload is the JSON form of ShallowCopy() written by GetObjectData under
            // the key "data"; both sides must use the same key and serializer.
            using (System.IO.MemoryStream mStream = new System.IO.MemoryStream())
            {
                System.Runtime.Serialization.Json.DataContractJsonSerializer dcSer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(Role));

                byte[] data = (byte[])info.GetValue("data", typeof(byte[]));

                mStream.Write(data, 0, data.Length);
                mStream.Position = 0;

                Role rsShallow = dcSer.ReadObject(mStream) as Role;

                // IsPersisted is forced to false so MergeChanges takes its full-copy branch and
                // copies every field, including IsPersisted itself, from the decoded object.
                IsPersisted = false;
                // Auto-updating stays off during the merge so the setters do not mark Description
                // or DisplayName as modified; the modified flags are copied from the decoded
                // object instead.
                StartAutoUpdating = false;
                Role.MergeChanges(rsShallow, this);
                StartAutoUpdating = true;
            }
        }

        /// <summary>
        /// Serialization Function 
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            using (System.IO.MemoryStream mStream = new System.IO.MemoryStream())
            {
                System.Runtime.Serialization.Json.DataContractJsonSerializer dcSer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(Role));
                // Only a shallow copy is written, with allData and preserveState both false, so
                // Description, the modified flags, IsEntityChanged, child sets and references do
                // not travel through this path and come back in their default state.
                dcSer.WriteObject(mStream, ShallowCopy());
                info.AddValue("data", mStream.ToArray(), typeof(byte[]));
            }
        }
		#region Fields


        private int _ID = 0;
		
        /// <summary>
        /// کلید سیستمی نقش ها
        /// Locale-Specific Caption: 
        /// </summary>
        [DataMember(IsRequired=false), System.ComponentModel.DataAnnotations.Key]
        [System.ComponentModel.DataAnnotations.Editable(false)]
        public int ID
        {
            get { return _ID; }
            set { if(_ID != value) { _ID = value; } }
        }

        private string _RoleName = null;
		
        /// <summary>
        /// نام لازم و یکتا برای نقش
        /// Locale-Specific Caption: 
        /// </summary>
        [DataMember(IsRequired=true), System.ComponentModel.DataAnnotations.Key]
        [System.ComponentModel.DataAnnotations.Required, System.ComponentModel.DataAnnotations.StringLength(80)]
        [System.ComponentModel.DataAnnotations.Editable(false)]
        public string RoleName
        {
            get { return _RoleName; }
            set { if(_RoleName != value) {  _RoleName = value; } }
        }

        private string _Description = null;
        private bool _isDescriptionModified = false;
		
        /// <summary>
        /// Required: false; توضیح متنی برای این نقش
        /// Locale-Specific Caption: 
        /// Max-Length: 256;
        /// </summary>
        [DataMember(IsRequired=false)]
        [System.ComponentModel.DataAnnotations.StringLength(256)]
        [System.ComponentModel.DataAnnotations.Editable(true)]
        public string Description
        {
            get { return _Description; }
            set {
                if(_Description != value) {
                    _Description = value;
                    // Changes made while StartAutoUpdating is false, as during construction or
                    // copying, are not tracked.
                    if(StartAutoUpdating) IsDescriptionModified = true;
                    // Assigning null with tracking on marks Description as not loaded.
                    if(StartAutoUpdating) IsDescriptionLoaded = (value != null);
                }
            }
        }

        [DataMember]
        public bool IsDescriptionModified
        {
            get { return _isDescriptionModified; }
            set { _isDescriptionModified = value; }
        }

        private bool _isDescriptionLoaded = false;
        /// <summary>
        /// Pull-State of Description
        /// </summary>
        [DataMember]
        public bool IsDescriptionLoaded
        {
            get { return _isDescriptionLoaded; }
            set { _isDescriptionLoaded = value; }
        }


        private string _DisplayName = null;
        private bool _isDisplayNameModified = false;
		
        /// <summary>
        /// Required: false; نام نمایشی دستهایی از کاربران
        /// Locale-Specific Caption: 
        /// Max-Length: 128;
        /// </summary>
        [DataMember(IsRequired=false)]
        [System.ComponentModel.DataAnnotations.StringLength(128)]
        [System.ComponentModel.DataAnnotations.Editable(true)]
        public string DisplayName
        {
            get { return _DisplayName; }
            set {
                if(_DisplayName != value) {
                    _DisplayName = value;
                    if(StartAutoUpdating) IsDisplayNameModified = true;
                }
            }
        }

        [DataMember]
        public bool IsDisplayNameModified
        {
            get { return _isDisplayNameModified; }
            set { _isDisplayNameModified = value; }
        }


        private string _ApplicationID = null;
		
        /// <summary>
        /// کلید برنامه-کاربردی
        /// Locale-Specific Caption: 
        /// </summary>
        [DataMember(IsRequired=true), System.ComponentModel.DataAnnotations.Key]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Editable(false)]
        public string ApplicationID
        {
            get { return _ApplicationID; }
            set { if(_ApplicationID != value) {  _ApplicationID = value; } }
        }

        private Nullable<int> _ParentID = null;
		
        /// <summary>
        /// Required: false; از کجا زائیده شده است w.r.t. Role.ID
        /// Locale-Specific Caption: 
        /// </summary>
        [DataMember(IsRequired=false), System.ComponentModel.DataAnnotations.Key]
        [System.ComponentModel.DataAnnotations.Editable(false)]
        public Nullable<int> ParentID
        {
            get { return _ParentID; }
            set { if(_ParentID != value) { _ParentID = value; } }
        }
		
        /// <summary>
        /// رفرنس مرجعی یگانه مربوط به: برنامه
        /// Referential Entity associated with [ApplicationID]
        /// </summary>
        private Application_ _Application_Ref = null;
        [DataMember]
        public Application_ Application_Ref
        {
            get {
                // AutoLoadApplication_Ref runs on first read only while the field is still null,
                // so a loader that returns null is called again on every read.
                if(_Application_Ref == null && AutoLoadApplication_Ref != null)
                    _Application_Ref = AutoLoadApplication_Ref();
                return _Application_Ref; 
            }
            set { _Application_Ref = value; }
        }
        
        /// <summary>
        /// Uses DelLoadApplication_Ref, a separate delegate from the one the getter uses, and does
        /// nothing when a reference is already held.
        /// </summary>
        public void LoadApplication_Ref()
        {
            if(_Application_Ref != null) return;
            if(DelLoadApplication_Ref != null)
                _Application_Ref = DelLoadApplication_Ref();
        }

        public Func<Application_> DelLoadApplication_Ref = null;
        public Func<Application_> AutoLoadApplication_Ref = null;
        

        private Role _UpperRef = null;
        public Func<Role> DelLoadUpperRef = null;
        public Func<Role> AutoLoadUpperRef = null;
		
        /// <summary>
        /// Parent role entity associated with [ParentID]
        /// </summary>
        [DataMember]
        public Role UpperRef
        {
            get {
                // Without a ParentID this returns null even when a parent object was assigned.
                if(ParentID.HasValue == false) return null;
                if(_UpperRef == null && AutoLoadUpperRef != null)
                    _UpperRef = AutoLoadUpperRef();
                return _UpperRef; 
            }
            set { _UpperRef = value; }
        }

        /// <summary>
        /// Loads the parent role when it is not loaded yet
        /// </summary>
        public void LoadUpperRef()
        {
            if(ParentID.HasValue && _UpperRef == null)
            {
                if(DelLoadUpperRef != null)
                    _UpperRef = DelLoadUpperRef();
            }
        }

        private RoleSet _Roles = null;
		
        /// <summary>
        /// مجموعه زیرمجموعه ها
        /// </summary>
        [DataMember]
        public RoleSet Roles
        {
            // Never returns null; the first read creates an empty set, which then serializes as an
            // empty set rather than null.
            get { if(_Roles == null) _Roles = new RoleSet(); return _Roles; }
            set { _Roles = value; }
        }

        public IEnumerable<Role> RoleEnum { get; set; }

        [DataMember]
        public Role[] ChangedRoles { get; set; }

        private UsersInRoleSet _UsersInRoles = null;

        [DataMember]
        public UsersInRoleSet UsersInRoles
        {
            get { if(_UsersInRoles == null) _UsersInRoles = new UsersInRoleSet(); return _UsersInRoles; }
            set { _UsersInRoles = value; }
        }

        public IEnumerable<UsersInRole> UsersInRoleEnum { get; set; }

        [DataMember]
        public UsersInRole[] ChangedUsersInRoles { get; set; }
		#endregion
        #region Utility Functions

        /// <summary>
        /// Identity check
        /// Checks if this instance has the same ID as the other item
        /// </summary>
        public bool IsEntityIdentical(Role other)
        {
            if(other == null) return false;
            if(this.ID != other.ID) return false;
            return true;
        }

        /// <summary>
        /// Criteria-matching check
        /// Checks if this instance is criteria-matching the other item
        /// تشابه معیار را چک می کند
        /// </summary>
        public bool IsEntityTheSame(Role other)
        {
            // Two roles match when they share the natural key of name, application and parent,
            // whatever their IDs.
            if(other == null) return false;
            //check Distinct Constraint No:  from 1
            if((this.RoleName == other.RoleName) &&
                (this.ApplicationID == other.ApplicationID) &&
                (this.ParentID == other.ParentID)
            ) { return true; }
        
            return false;
        }

        /// <summary>
        /// ادغام تغییرات
        /// Merges instance values from the input item values
        /// </summary>
        public static void MergeChanges(Role from, Role to)
        {
            // For an item already persisted, only edits the target has not made itself are taken
            // from the source, so local changes win over incoming ones; a non-persisted target is
            // overwritten field by field.
            if(to.IsPersisted)
            {
                //Description
                if(from.IsDescriptionModified && !to.IsDescriptionModified)
                {
                    // The setter only flags the change when StartAutoUpdating is on, so the flag
                    // is set explicitly right after.
                    to.Description = from.Description;
                    to.IsDescriptionModified = true;
                }
        
                //DisplayName
                if(from.IsDisplayNameModified && !to.IsDisplayNameModified)
                {
                    to.DisplayName = from.DisplayName;
                    to.IsDisplayNameModified = true;
                }
        
            }
            else
            {
                //IsPersisted
                to.IsPersisted = from.IsPersisted;

                //ID
                to.ID = from.ID;

                //RoleName
                to.RoleName = from.RoleName;

                //Description
                to.Description = from.Description;
                // The flags are copied after the values because a Description or DisplayName
                // setter running with auto-updating on would otherwise leave them set to true.
                to.IsDescriptionModified = from.IsDescriptionModified;

                //DisplayName
                to.DisplayName = from.DisplayName;
                to.IsDisplayNameModified = from.IsDisplayNameModified;

                //ApplicationID
                to.ApplicationID = from.ApplicationID;

                //ParentID
                to.ParentID = from.ParentID;
            }
        }

        /// <summary>
        /// Merges instance values from server item to the input server values
        /// </summary>
        public void UpdateChanges(Role newdata)
        {
            // Each changed field is flagged as modified whatever StartAutoUpdating holds;
            // IsEntityChanged is recomputed, so a call with identical values clears it.
            int updateCount = 0;
            //Description
            if(this.Description != newdata.Description)
            {
                this.Description = newdata.Description;
                IsDescriptionModified = true;
                updateCount++;
        
            } 
            //DisplayName
            if(this.DisplayName != newdata.DisplayName)
            {
                this.DisplayName = newdata.DisplayName;
                IsDisplayNameModified = true;
                updateCount++;
        
            } 
            IsEntityChanged = updateCount > 0;
        }

        /// <summary>
        /// Normalize Values
        /// اصلاح مقادیر
        /// </summary>
        public void NormalizeValues()
        {
            // Auto-updating is switched off so the empty-string defaults below never count as user
            // edits, and switched back on at the end.
            StartAutoUpdating = false;

            //RoleName
            if(RoleName == null)
                RoleName = "";

            //ApplicationID
            if(ApplicationID == null)
                ApplicationID = "";


            //IsEntityChanged
            if(!IsEntityChanged)
                IsEntityChanged = (IsDescriptionModified ||
                    IsDisplayNameModified);

            // A modified Description is treated as loaded, so a copy made with checkLoadState
            // keeps it.
            if(IsDescriptionModified && !IsDescriptionLoaded)
                IsDescriptionLoaded = true;
        
            StartAutoUpdating = true;
        }

        /// <summary>
        /// Through the interface the copy never includes Description, because allData is always
        /// false.
        /// </summary>
        IDbEntity IDbEntity.ShallowCopy(bool preserveState)
        {
            return this.ShallowCopy(false, preserveState);
        }

        /// <summary>
        /// Performs a shallow copy the item and its attributes
        /// </summary>
        public Role ShallowCopy(bool allData = false, bool preserveState = false, bool checkLoadState = false)
        {
            var itemCopy = new Role();
            // With auto-updating off, the setters below only copy values and raise no modified
            // flags, so the flags end up exactly as chosen by preserveState.
            itemCopy.StartAutoUpdating = false;

            //ID
            itemCopy.ID = this.ID;

            //RoleName
            itemCopy.RoleName = this.RoleName;

            //DisplayName
            itemCopy.DisplayName = this.DisplayName;
            if(preserveState)
                itemCopy.IsDisplayNameModified = this.IsDisplayNameModified;
            else
                itemCopy.IsDisplayNameModified = false;

            //ApplicationID
            itemCopy.ApplicationID = this.ApplicationID;

            //ParentID
            itemCopy.ParentID = this.ParentID;


            if(allData)
            {
                //Description
                if(!checkLoadState || this.IsDescriptionLoaded)
                    itemCopy.Description = this.Description;
                if(preserveState)
                    itemCopy.IsDescriptionModified = this.IsDescriptionModified;
                else
                    itemCopy.IsDescriptionModified = false;
                itemCopy.IsDescriptionLoaded = this.IsDescriptionLoaded;
            }


            //IsPersisted
            itemCopy.DistinctString = GetDistinctString(true);
            itemCopy.IsPersisted = IsPersisted;
            if(preserveState)
                itemCopy.IsEntityChanged = IsEntityChanged;
            else
                itemCopy.IsEntityChanged = false;
            itemCopy.StartAutoUpdating = true;
            return itemCopy;
        }

        /// <summary>
        /// Helper function for debug and reporting purpose
        /// Shows current items statuses and attribute values in a string
        /// </summary>
        public override string ToString()
        {
		    StringBuilder sbi = new StringBuilder();

            sbi.Append("\r\n----===== [["+ typeof(Role).Name +"]] =====----\r\n");

            //ID
            sbi.Append("  ID = " + ID);

            //RoleName
            sbi.Append("\r\n  RoleName = '" + RoleName + "'");
            //Key
            sbi.Append(" (natural id)");

            //DisplayName
            sbi.Append("\r\n  DisplayName = '" + (DisplayName != null ? DisplayName : "null") + "'");
            //Modified-State
            if(this.IsDisplayNameModified) sbi.Append(" (modified)");
            else sbi.Append(" (unchanged)");

            //ApplicationID
            sbi.Append("\r\n  ApplicationID = '" + ApplicationID + "'");
            //Key
            sbi.Append(" (natural id)");

            //ParentID
            sbi.Append("\r\n  ParentID = " + (ParentID != null ? ParentID.Value.ToString() : "null"));
            //Key
            sbi.Append(" (natural id)");

            sbi.Append("\r\n");
            return sbi.ToString();
        }

        #endregion
	}

    [Serializable, DataContract]
    public class RoleUpdateResult : IUpdateResult
    {
        /// <summary>
        /// Set OpStatus
        /// Read OpStatus
        /// </summary>
        [DataMember]
        public int OpStatus
        {
            get { return _opStatus; }
            set { _opStatus = value; }
        }
        int _opStatus = 0;



        /// <summary>
        /// Set RelatedOpStatus
        /// Read RelatedOpStatus
        /// </summary>
        [DataMember]
        public int RelatedOpStatus
        {
            get { return _relatedOpStatus; }
            set { _relatedOpStatus = value; }
        }
        int _relatedOpStatus = 0;

        /// <summary>
        /// used for serialization
        /// </summary>
        [DataMember]
        public Role UpdatedItem { get; set; }

			/// <summary>
			/// Conflict Item
			/// </summary>
			[DataMember]
			public Role ConflictItem { get; set; }

        public string EntityInfo
        {
            get
            {
                return UpdatedItem == null ? "NULL" : UpdatedItem.ToString();
            }
        }
    }


    [Serializable, DataContract]
	public class UserAppMemberSetConstraints
	{
		public string CacheKey
		{ 
			get {
                // Built once and cached; changing either wrap after the first read leaves the key
                // stale. Missing wraps give empty parts, for example "_" + "_" when both are null.
                if(_cacheKey == null)
                    _cacheKey = 
                        ((ApplicationIDWrap != null) ? ApplicationIDWrap.CacheKey : "") + "_" +
                        ((UserIDWrap != null) ? UserIDWrap.CacheKey : "") + "_"
                        ;
				return _cacheKey; }
		}
        private string _cacheKey = null;
        /// <summary>
        /// Represents the ApplicationID
        /// </summary>
        [DataMember]
		public ForeignKeyData<System.String> ApplicationIDWrap { get; set; }
        /// <summary>
        /// Represents the UserID
        /// </summary>
        [DataMember]
		public ForeignKeyData<System.String> UserIDWrap { get; set; }
        /// <summary>
        /// Represents the item count in the set of this constraint
        /// </summary>
        [DataMember]
        public int ItemCount { get; set; }

        public bool IsTheSameAs(UserAppMemberSetConstraints constraints)
        {
            
            // Both wraps must be non-null on both sides; a null wrap throws here.
            return 
                (ApplicationIDWrap.KeyValue == constraints.ApplicationIDWrap.KeyValue) &&
                (UserIDWrap.KeyValue == constraints.UserIDWrap.KeyValue);
        }
    }

    [Serializable, DataContract]
    public class UserAppMemberSetConstraintsColl
    {
        [DataMember]
        public long AllCounts { get; set; }
        [DataMember]
        public string NextPageId { get; set; }
        [DataMember]
        public UserAppMemberSetConstraints[] AvailableOnes { get; set; }
    }

    [Serializable, DataContract]
	public class UserAppMemberSet
	{
        /// <summary>
        /// represents the selection scope
        /// </summary>
		public string NameSpace { get; set; }
		[DataMember]
		public string SetKindName { get; set; }
		[DataMember]
		public string Name { get; set; }
		[DataMember]
		public string[] MemberStatusValues
		{
			get
			{
                // The list is filled on first read and the setter throws input away, so a
                // deserialized or assigned value is replaced by these five statuses.
                if(_MemberStatusValues == null)
                {
                    _MemberStatusValues = new string[]
                    {
                        "OK",    //Okay
                        "Cancelled",    //Cancelled
                        "LockedOut",    //LockedOut
                        "LoginFrozen",    //LoginFrozen
                        "Expired"    //Expired
                    };
                }
				return _MemberStatusValues;
			}
			set {}
		}
		string[] _MemberStatusValues = null;
        [DataMember]
        public string EntityName { get; set; }

        /// <summary>
        /// Represents page size in user interface
        /// </summary>
        [DataMember]
        public int PageSize_
        {
            get { return _pageSize; }
            set { _pageSize = value; }
        }
        int _pageSize = 15;

        /// <summary>
        /// Represents page-block size in user interface
        /// </summary>
        [DataMember]
        public int PageBlockSize
        {
            get { return _pageBlockSize; }
            set { _pageBlockSize = value; }
        }
        int _pageBlockSize = 10;


        /// <summary>
        /// Represents whether the current set is still exist according to latest refresh
        /// </summary>
        [DataMember]
        public bool DoesSetExist
        {
            get { return _doesSetExist; }
            set { _doesSetExist = value; }
        }
        bool _doesSetExist = false;

        /// <summary>
        /// Represents whether the database table on which the current set is based has a specific 
        /// synchronization metadata column, which is TIMESTAMP (or ROWVERSION as MSSQL names that way) here
        /// </summary>
        [DataMember]
        public bool HasSyncTimeStampField
        {
            get { return _syncTimeStampFieldExist; }
            set { _syncTimeStampFieldExist = value; }
        }
        bool _syncTimeStampFieldExist = false;
            
        /// <summary>
        /// Represents whether count of entities associated with current set
        /// </summary>
        [DataMember]
        public long EntityCount
        {
            get { return _entityCount; }
            set { _entityCount = value; }
        }
		long _entityCount = 0;

		[DataMember]
		public string SetFilter { get; set; }


        [DataMember]
        public List<QToken> Sorters { get; set; }

        /// <summary>
        /// paging information of this set
        /// </summary>
        [DataMember]
        public List<UserAppMemberPage> Pages 
        {
            get { return _pages; }
            set { _pages = value; }
        }
        List<UserAppMemberPage> _pages = null;
        /// <summary>
        /// Represents filtered pages in the context of page-block technique
        /// </summary>
        [DataMember]
        public List<UserAppMemberPage> PagesWindow {
            get { return _pagesWindow; }
            set { _pagesWindow = value; }
        }
        private List<UserAppMemberPage> _pagesWindow = null;

        /// <summary>
        /// This key can be used to cache compiled PagesWindow for specific
        /// pagination settings and filters in this set
        /// </summary>
        public string CacheKey { get { return PageSize_ + "." + PageBlockSize + "." + ((SetFilter == null) ? "" : SetFilter); } }

		public UserAppMemberSet()
		{
            NameSpace = "dbo";
			Name = "UserAppMembers Table";
			EntityName = "UserAppMember";

			_pages = new List<UserAppMemberPage>();
		}
	}

    [Serializable, DataContract]
    public class UserAppMemberPageBlock
    {
        private long _totalEntities = 0;
        /// <summary>
        /// Total count of entities
        /// </summary>
        [DataMember]
        public long TotalEntities
        {
            get { return _totalEntities; }
            set { _totalEntities = value; }
        }

        private long _totalPages = 0;
        /// <summary>
        /// Total pages
        /// </summary>
        [DataMember]
        public long TotalPages
        {
            get { return _totalPages; }
            set { _totalPages = value; }
        }

        private int _blockCount = 0;
        /// <summary>
        /// Represents block count of set
        /// </summary>
        [DataMember]
        public int BlockCount
        {
            get { return _blockCount; }
            set { _blockCount = value; }
        }

        /// <summary>
        /// Represents that this PageBlock is the last one
        /// </summary>
        [DataMember]
        public bool IsLastBlock { get; set; }

        [DataMember]
        public UserAppMemberPage[] Pages { get; set; }
    }

    [Serializable, DataContract]
    public class UserAppMemberPage
    {
        private int _index = 0;
        /// <summary>
        /// Represents Index of page
        /// </summary>
        [DataMember]
        public int Index_
        {
            get { return _index; }
            set { _index = value; }
        }
        /// <summary>
        /// بیانگر شماره صفحه به صورت مدیریت شده
        /// </summary>
        [DataMember]
        public string PageNumber
        {
            // The page number is one-based and derived from Index_; any assigned value is ignored.
            get { return (Index_ + 1).ToString(); }
            set { }
        }
        /// <summary>
        /// Represents first item of the current page
        /// </summary>
        [DataMember]
        public UserAppMember FirstItem { get; set; }

        /// <summary>
        /// Represents last item of the current page
        /// </summary>
        [DataMember]
        public UserAppMember LastItem { get; set; }

        /// <summary>
        /// Represents that this Page is the last one
        /// </summary>
        [DataMember]
        public bool IsLastPage { get; set; }

        public List<UserAppMember> Items { get; set; }

        /// <summary>
        /// There is no parameterless constructor, so the DataContract serializer creates instances
        /// without running this one.
        /// </summary>
        public UserAppMemberPage(int idx)
        {
            _index = idx;
        }
    }

}
