/*
 * Holds one user profile row: a surrogate ID, the natural key PropName plus UserID, ApplicationID,
 * TypeID, and two value columns, BinaryValue and StringValue, each tracked by a modified flag and
 * a loaded flag. While StartAutoUpdating is on, assigning a value column raises its flags;
 * ShallowCopy, NormalizeValues and the serialization constructor switch it off while they copy, so
 * that they set the flags themselves. Related Application_, UserProfileType and User objects are
 * fetched lazily through injected delegates. GetObjectData and the matching constructor round-trip
 * the profile as JSON bytes under the key "data", written from a ShallowCopy and read back through
 * MergeChanges.
 */
using System;
using System.Text;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization.Json;
using System.IO;

namespace GarreLix.RDB.Data.AspNetMember
{
    [Serializable]
	[DataContract()]
	public class UserProfile : IDbEntity
	{
        #region Private Variables

        private bool _isPersisted = false;

	    /// <summary>
	    /// Starts false and the parameterless constructor leaves it so: on a fresh instance the
	    /// value setters touch no flags until StartAutoUpdating is set. ShallowCopy,
	    /// NormalizeValues and the serialization constructor each turn it on at their end.
	    /// </summary>
	    private bool _startAutoUpdating = false;
	    public bool IsOperationHandled = false;

        private int _updateIndex = -1;
        private string _distinctString = null;

        /// <summary>
        /// Starts true, so a newly constructed profile counts as changed; ShallowCopy without
        /// preserveState and UpdateChanges with no differences set it false.
        /// </summary>
        private bool _isEntityChanged = true;
        private bool _isDeleted = false;
        #endregion

        private long _ID = 0;
        private String _PropName = null;
        private String _ApplicationID = null;
        private int _TypeID = 0;
        private String _UserID = null;
        private byte[] _BinaryValue = null;
        /// <summary>
        /// The modified flag is what MergeChanges and SignatureString consult; the loaded flag
        /// decides whether ShallowCopy with checkLoadState copies the value.
        /// </summary>
        private bool _isBinaryValueModified = false;
        private bool _isBinaryValueLoaded = false;
        private String _StringValue = null;
        private bool _isStringValueModified = false;
        private bool _isStringValueLoaded = false;

        #region Relations
        private Application_ _Application_Ref = null;
        /// <summary>
        /// Two loaders per relation: the AutoLoad delegate is called by the property getter while
        /// the cached reference is null, and the DelLoad delegate is called only by the matching
        /// Load method. Either may be left null, and then the reference stays whatever was
        /// assigned.
        /// </summary>
        public Func<Application_> DelLoadApplication_Ref = null;
        public Func<Application_> AutoLoadApplication_Ref = null;

        private UserProfileType _UserProfileTypeRef = null;
        public Func<UserProfileType> DelLoadUserProfileTypeRef = null;
        public Func<UserProfileType> AutoLoadUserProfileTypeRef = null;

        private User _UserRef = null;
        public Func<User> DelLoadUserRef = null;
        public Func<User> AutoLoadUserRef = null;

        #endregion

        public UserProfile() : base()
        {
        }

        /// <summary>
        /// Rebuilds the profile from the JSON bytes that GetObjectData stored under "data".
        /// IsPersisted is forced false first, so MergeChanges takes its replace branch and copies
        /// every column and flag from the decoded copy, including its IsPersisted. Auto-updating
        /// stays off during the merge so the value setters raise no flags of their own.
        /// </summary>
        public UserProfile(SerializationInfo info, StreamingContext context)
        {
            DataContractJsonSerializer dataSer = new DataContractJsonSerializer(typeof(UserProfile));
            MemoryStream ms = new MemoryStream();
            byte[] bytes = (byte[])info.GetValue("data", typeof(byte[]));
            ms.Write(bytes, 0, bytes.Length);
            ms.Position = 0;
            UserProfile temp = dataSer.ReadObject(ms) as UserProfile;

            IsPersisted = false;
            StartAutoUpdating = false;
            MergeChanges(temp, this);
            StartAutoUpdating = true;
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            DataContractJsonSerializer dataSer = new DataContractJsonSerializer(typeof(UserProfile));
            MemoryStream ms = new MemoryStream();
            // The payload is a ShallowCopy with allData false: BinaryValue, StringValue and their
            // flags are not written, the modified state and IsEntityChanged are cleared, and
            // relation references are not carried; DistinctString and IsPersisted are.
            dataSer.WriteObject(ms, this.ShallowCopy(false, false, false));
            info.AddValue("data", ms.ToArray(), typeof(byte[]));
        }

        #region Properties

        [Key]
        [Editable(false)]
		[DataMember(IsRequired = false)]
		public long ID
	    {
		    get
		    {
		    	 return _ID;
		    }

		    set
		    {
				if(_ID == value) return;
		    	_ID = value;
		    }
	    }

        [Key]
        [Required]
        [Editable(false)]
		[DataMember(IsRequired = true)]
		public String PropName
	    {
		    get
		    {
		    	 return _PropName;
		    }

		    set
		    {
				if(_PropName == value) return;
		    	_PropName = value;
		    }
	    }

        [Editable(false)]
		[DataMember(IsRequired = false)]
		public String ApplicationID
	    {
		    get
		    {
		    	 return _ApplicationID;
		    }

		    set
		    {
				if(_ApplicationID == value) return;
		    	_ApplicationID = value;
		    }
	    }

        [Editable(false)]
		[DataMember(IsRequired = true)]
		public int TypeID
	    {
		    get
		    {
		    	 return _TypeID;
		    }

		    set
		    {
				if(_TypeID == value) return;
		    	_TypeID = value;
		    }
	    }

        [Key]
        [Required]
        [Editable(false)]
		[DataMember(IsRequired = true)]
		public String UserID
	    {
		    get
		    {
		    	 return _UserID;
		    }

		    set
		    {
				if(_UserID == value) return;
		    	_UserID = value;
		    }
	    }

        [Editable(true)]
		[DataMember(IsRequired = false)]
		public byte[] BinaryValue
	    {
		    get
		    {
		    	 return _BinaryValue;
		    }

		    set
		    {
				// Arrays compare by reference, so assigning a new array with identical bytes still
				// counts as a change and raises the flags.
				if(_BinaryValue == value) return;
		    	_BinaryValue = value;
			    if(StartAutoUpdating) IsBinaryValueModified = true;
                // The loaded flag follows nullness: assigning null while auto-updating marks the
                // column modified but not loaded.
                if(StartAutoUpdating) IsBinaryValueLoaded = !(value == null);
		    }
	    }
		[DataMember()]
        public bool IsBinaryValueModified
	    {
		    get
		    {
		    	 return _isBinaryValueModified;
		    }

		    set
		    {
		    	 _isBinaryValueModified = value;
		    }
	    }
		[DataMember()]
        public bool IsBinaryValueLoaded
	    {
		    get
		    {
		    	 return _isBinaryValueLoaded;
		    }

		    set
		    {
		    	 _isBinaryValueLoaded = value;
		    }
	    }

        [Editable(true)]
		[DataMember(IsRequired = false)]
		public String StringValue
	    {
		    get
		    {
		    	 return _StringValue;
		    }

		    set
		    {
				// Unlike BinaryValue, strings compare by content, so reassigning equal text leaves
				// both flags untouched.
				if(_StringValue == value) return;
		    	_StringValue = value;
			    if(StartAutoUpdating) IsStringValueModified = true;
                if(StartAutoUpdating) IsStringValueLoaded = !(value == null);
		    }
	    }
		[DataMember()]
        public bool IsStringValueModified
	    {
		    get
		    {
		    	 return _isStringValueModified;
		    }

		    set
		    {
		    	 _isStringValueModified = value;
		    }
	    }
		[DataMember()]
        public bool IsStringValueLoaded
	    {
		    get
		    {
		    	 return _isStringValueLoaded;
		    }

		    set
		    {
		    	 _isStringValueLoaded = value;
		    }
	    }

        #endregion

        #region Relational Properties

		[DataMember()]
        public Application_ Application_Ref
        {
            get
            {
                // While the cached reference is null, every read calls the auto-loader again, so a
                // loader that returns null is retried on each access.
                if (_Application_Ref == null && AutoLoadApplication_Ref != null)
                    _Application_Ref = AutoLoadApplication_Ref();
                return _Application_Ref ;
            }
            set
            {
              _Application_Ref = value;
            }
        }

        public void LoadApplication_Ref()
        {
			// Returns at once if any reference is cached, even one assigned directly; otherwise it
			// uses DelLoadApplication_Ref rather than the auto-loader.
			if (_Application_Ref != null) return;
			if (DelLoadApplication_Ref != null)
				_Application_Ref = DelLoadApplication_Ref();
		}

		[DataMember()]
        public UserProfileType UserProfileTypeRef
        {
            get
            {
                // Same lazy pattern as Application_Ref, with the user-profile-type loader.
                if (_UserProfileTypeRef == null && AutoLoadUserProfileTypeRef != null)
                    _UserProfileTypeRef = AutoLoadUserProfileTypeRef();
                return _UserProfileTypeRef ;
            }
            set
            {
              _UserProfileTypeRef = value;
            }
        }

        public void LoadUserProfileTypeRef()
        {
			if (_UserProfileTypeRef != null) return;
			if (DelLoadUserProfileTypeRef != null)
				_UserProfileTypeRef = DelLoadUserProfileTypeRef();
		}

		[DataMember()]
        public User UserRef
        {
            get
            {
                if (_UserRef == null && AutoLoadUserRef != null)
                    _UserRef = AutoLoadUserRef();
                return _UserRef ;
            }
            set
            {
              _UserRef = value;
            }
        }

        public void LoadUserRef()
        {
			// Same as LoadApplication_Ref; GetDistinctString calls this before reading UserRef.
			if (_UserRef != null) return;
			if (DelLoadUserRef != null)
				_UserRef = DelLoadUserRef();
		}

        #endregion

        public String CacheKey
        {
                get
                {
                    // Keyed by the surrogate ID only, so all profiles that still have ID 0 produce
                    // the same key "0".
                    return this.ID.ToString();
                }
        }

        public bool IsEntityIdentical(UserProfile other)
        {
        	if (other == null) return false;
        	// Identity rests on ID alone; PropName and UserID are not compared here.
        	if(this.ID != other.ID) return false;
        	return true;
        }

	    public bool IsEntityTheSame(UserProfile other)
	    {
	    	if (other == null) return false;
	    	// Compares the natural key pair, the two columns ToString tags as natural id, and
	    	// ignores ID and ApplicationID.
	    	return this.PropName == other.PropName &&
	    	       this.UserID == other.UserID;
	    }

       /// <summary>
       /// Both arguments are dereferenced without checks; the target's IsPersisted alone chooses
       /// between updating and replacing.
       /// </summary>
       public static void MergeChanges(UserProfile from, UserProfile to)
        {

            // With a persisted target, a value column is taken only if the source modified it and
            // the target has not, so edits already on the target win. Example: from has
            // StringValue "a" modified and to has "b" modified, so to keeps "b"; if to's flag were
            // false, it would take "a" and set its flag.
            if(to.IsPersisted){ // update
            	 if(from.IsBinaryValueModified && !to.IsBinaryValueModified){
                    to.BinaryValue = from.BinaryValue;
                    to.IsBinaryValueModified = true;
                }
            	 if(from.IsStringValueModified && !to.IsStringValueModified){
                    to.StringValue = from.StringValue;
                    to.IsStringValueModified = true;
                }
	        }else{ // replace
					// With a target that is not persisted, every column and flag is overwritten
					// from the source. The explicit flag assignments after each value replace
					// whatever the setter raised if auto-updating was on.
					to.IsPersisted = from.IsPersisted;
					to.ID = from.ID;
					to.PropName = from.PropName;
					to.ApplicationID = from.ApplicationID;
					to.TypeID = from.TypeID;
					to.UserID = from.UserID;
					to.BinaryValue = from.BinaryValue;
					to.IsBinaryValueModified = from.IsBinaryValueModified;
					to.IsBinaryValueLoaded = from.IsBinaryValueLoaded;
					to.StringValue = from.StringValue;
					to.IsStringValueModified = from.IsStringValueModified;
					to.IsStringValueLoaded = from.IsStringValueLoaded;
			}

	    }

        public void UpdateChanges(UserProfile newdata)
        {
            int updateCount = 0;
	    	// Only the two value columns are compared; the keys of newdata are ignored.
	    	// BinaryValue is compared by reference, so an array with equal content still counts as
	    	// an update.
	    	if(BinaryValue != newdata.BinaryValue){
                BinaryValue = newdata.BinaryValue;
                IsBinaryValueModified = true;
                updateCount++;
            }
	    	if(StringValue != newdata.StringValue){
                StringValue = newdata.StringValue;
                IsStringValueModified = true;
                updateCount++;
            }

            // Overwrites any earlier state: with no differences IsEntityChanged becomes false,
            // even if it was true before.
            IsEntityChanged = updateCount > 0;
        }

        /// <summary>
        /// A value column that is modified or holds a value counts as loaded, so a new profile
        /// keeps it when it is stored through ShallowCopy with checkLoadState.
        /// </summary>
        public void NormalizeValues()
        {
            StartAutoUpdating = false;
            if (PropName == null) PropName = "";
            if (UserID == null) UserID = "";
    	    // A profile already marked changed stays so; otherwise it becomes changed when either
    	    // value column is flagged modified.
    	    if (!IsEntityChanged) IsEntityChanged = IsBinaryValueModified || IsStringValueModified;
    	    if ((IsBinaryValueModified || BinaryValue != null) && !IsBinaryValueLoaded)
		        IsBinaryValueLoaded = true;
    	    if ((IsStringValueModified || StringValue != null) && !IsStringValueLoaded)
		        IsStringValueLoaded = true;

            // Auto-updating is left on afterwards, whatever its state was on entry.
            StartAutoUpdating = true;
        }

        #region IDbEntity Members

         IDbEntity IDbEntity.ShallowCopy(bool preserveState)
        {
            // Through the interface a copy never carries the value columns, because allData and
            // checkLoadState are false; only preserveState is passed on.
            return this.ShallowCopy(false, preserveState,false);
        }

        public UserProfile ShallowCopy(bool allData = false, bool preserveState = false, bool checkLoadState = false)
        {
            UserProfile temp = new UserProfile();
            // Switched off so that copying values through the setters marks nothing; the flags are
            // then set explicitly.
            temp.StartAutoUpdating = false;

			temp.ID = this.ID;
			temp.PropName = this.PropName;
			temp.ApplicationID = this.ApplicationID;
			temp.TypeID = this.TypeID;
			temp.UserID = this.UserID;
			if(allData){
				// With checkLoadState, a value not marked loaded is left null in the copy,
				// although the loaded flag itself is still copied unchanged.
				if (!checkLoadState || IsBinaryValueLoaded)
					temp.BinaryValue = this.BinaryValue;
				if (preserveState) temp.IsBinaryValueModified = this.IsBinaryValueModified;
				else temp.IsBinaryValueModified = false;
				temp.IsBinaryValueLoaded = this.IsBinaryValueLoaded;
				if (!checkLoadState || IsStringValueLoaded)
					temp.StringValue = this.StringValue;
				if (preserveState) temp.IsStringValueModified = this.IsStringValueModified;
				else temp.IsStringValueModified = false;
				temp.IsStringValueLoaded = this.IsStringValueLoaded;
			}
            // Recomputed from this instance rather than read from its cache, which calls
            // LoadUserRef and may invoke the user loader delegates. Relation references,
            // delegates, IsDeleted and UpdateIndex are not copied, so they keep their defaults
            // (false and -1 for the last two).
            temp.DistinctString = this.GetDistinctString(true);

            temp.IsPersisted = this.IsPersisted;
            // Without preserveState the copy reports itself unchanged, in line with the modified
            // flags reset above.
            if (preserveState) temp.IsEntityChanged = this.IsEntityChanged;
            else temp.IsEntityChanged = false;
            temp.StartAutoUpdating = true;
            return temp;
        }

		[DataMember()]
		    public bool IsEntityChanged
	    {
		    get
		    {
		    	 return _isEntityChanged;
		    }

		    set
		    {
		    	 _isEntityChanged = value;
		    }
	    }

        [DataMember()]
        public bool IsDeleted
        {
            get { return _isDeleted; }
            set { _isDeleted = value; }
        }

		[DataMember()]
		    public String DistinctString {
		    get
		    {
				// Computed on first read and then cached: later changes to PropName or UserRef are
				// not reflected. Assigning null makes the next read recompute it.
				if(_distinctString == null) _distinctString = GetDistinctString(true);
				return _distinctString;
		    }
		    set
		    {
		    	 _distinctString = value;
		    }
	    }

		    private String GetDistinctString(bool ShowPathInfo)
		    {
			    // LoadUserRef tries DelLoadUserRef, and the UserRef getter may then fall back to
			    // AutoLoadUserRef. Example: PropName "Theme" with a user whose DistinctString is
			    // "X" gives "Theme of X"; with no user it gives "Theme of ".
			    this.LoadUserRef();
		    	return string.Format("{0} of {1}",
		    				PropName,
		    				UserRef != null ? UserRef.DistinctString : ""
		    				);
		    }

        public bool StartAutoUpdating
	    {
		    get
		    {
		    	 return _startAutoUpdating;
		    }

		    set
		    {
		    	 _startAutoUpdating = value;
		    }
	    }

		[DataMember()]
        public bool IsPersisted
	    {
		    get
		    {
		    	 return _isPersisted;
		    }

		    set
		    {
		    	 _isPersisted = value;
		    }
	    }

        [DataMember()]
        public int UpdateIndex
	    {
		    get
		    {
		    	 return _updateIndex;
		    }

		    set
		    {
		    	 _updateIndex = value;
		    }
	    }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Only ApplicationID prints "null" when missing; a null PropName or UserID shows as
            // empty quotes, because string concatenation treats null as empty.
            sb.Append("\r\n----===== [[UserProfile]] =====----\r\n");
            sb.Append("  ID = " + ID);
            sb.Append("\r\n  PropName = '" + PropName + "'");
            sb.Append(" (natural id)");
            sb.Append("\r\n  ApplicationID = '" + (ApplicationID != null ? ApplicationID : "null") + "'");
            sb.Append("\r\n  TypeID = " + TypeID);
            sb.Append("\r\n  UserID = '" + UserID + "'");
            sb.Append(" (natural id)");
            sb.Append("\r\n");
            return sb.ToString();
        }

        public string SignatureString
        {
            get
            {
                string res = "";
                res += "PropName = " + PropName + "\r\n";
                res += "UserID = " + UserID + "\r\n";
                // Concatenating a byte array adds its type name, System.Byte[], not its contents,
                // so this line only shows that the column was modified.
                if (IsBinaryValueModified ) res += "Modified [BinaryValue] = " + BinaryValue + "\r\n";
                if (IsStringValueModified ) res += "Modified [StringValue] = " + StringValue + "\r\n";

                // Trim drops the trailing line break left by the last line appended.
                return res.Trim();
            }
        }
        #endregion
    }

}
