/*
 * Holds one membership row keyed by an application ID and a user ID, with an optional comment, two
 * nullable dates and a status string, and tracks for each field whether its value has changed.
 * Setters raise the matching Modified flag only while StartAutoUpdating is true, so loaders and
 * copy routines switch it off, assign values, then switch it back on. MergeChanges, UpdateChanges
 * and NormalizeValues combine or recompute these flags before a save. ShallowCopy produces the
 * trimmed copy that binary serialization writes as JSON. The two related entities load lazily
 * through caller-supplied delegates and feed DistinctString.
 */
using System;
using System.Text;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization.Json;
using System.IO;



#region user code on aspnet_member.UserAppMember
#region HTMLCode About aspnet_member.UserAppMember
#endregion
#region CSCode About aspnet_member.UserAppMember
#endregion
#region File aspnet_member.UserAppMember.cs
namespace GarreLix.RDB.Data.AspNetMember
{
    [Serializable]
	[DataContract()]
	public class UserAppMember : IDbEntity
	{
        #region Private Variables


        /// <summary>
        /// Decides which branch MergeChanges takes, and is copied by ShallowCopy and by the replace
        /// branch of MergeChanges.
        /// </summary>
        private bool _isPersisted = false;

	    /// <summary>
	    /// Off by default, so a freshly constructed entity flags no setter assignment as a
	    /// modification until StartAutoUpdating is set to true.
	    /// </summary>
	    private bool _startAutoUpdating = false;
	    public bool IsOperationHandled = false;

        private int _updateIndex = -1;
        /// <summary>
        /// Caches the text built by GetDistinctString; null means it is rebuilt on the next
        /// DistinctString read.
        /// </summary>
        private string _distinctString = null;

        /// <summary>
        /// Starts true, so a new entity counts as changed until ShallowCopy, UpdateChanges or a
        /// caller resets it.
        /// </summary>
        private bool _isEntityChanged = true;
        private bool _isDeleted = false;        // Is entity deleted?
        #endregion

        private String _ApplicationID = null;        
        private String _UserID = null;
        private String _Comment = null;
        private bool _isCommentModified = false;
        /// <summary>
        /// Set when Comment receives a non-null value under auto-updating; ShallowCopy with
        /// checkLoadState copies the comment only when this is true.
        /// </summary>
        private bool _isCommentLoaded = false;        
        private DateTime? _LastActivityDate = null;
        private bool _isLastActivityDateModified = false;        
        private DateTime? _LastStatusChange = null;
        private bool _isLastStatusChangeModified = false;        
        private String _MemberStatus = null;
        private bool _isMemberStatusModified = false;        

        #region Relations
        private Application_ _Application_Ref = null;
        /// <summary>
        /// DelLoadApplication_Ref is used only by LoadApplication_Ref, while
        /// AutoLoadApplication_Ref is called by the Application_Ref getter; either runs only while
        /// the cached reference is null. The User pair below works the same way.
        /// </summary>
        public Func<Application_> DelLoadApplication_Ref = null;
        public Func<Application_> AutoLoadApplication_Ref = null;

        private User _UserRef = null;
        public Func<User> DelLoadUserRef = null;
        public Func<User> AutoLoadUserRef = null;

        #endregion




	         public UserAppMember() : base()
        {
        }



         /// <summary>
         /// Restores an entity from the byte array that GetObjectData stored under "data": the
         /// bytes are read back as JSON into a temporary instance, whose values are then copied
         /// onto this one.
         /// </summary>
         public UserAppMember(SerializationInfo info, StreamingContext context)
        {
            DataContractJsonSerializer dataSer = new DataContractJsonSerializer(typeof(UserAppMember));
            MemoryStream ms = new MemoryStream();
            byte[] bytes = (byte[])info.GetValue("data", typeof(byte[]));
            ms.Write(bytes, 0, bytes.Length);
            ms.Position = 0;
            UserAppMember temp = dataSer.ReadObject(ms) as UserAppMember;

            // With IsPersisted false, MergeChanges takes its replace branch and copies every field
            // and flag from the temporary instance, including its IsPersisted value. Auto-updating
            // stays off meanwhile, so the copied values do not raise Modified flags.
            IsPersisted = false;
            StartAutoUpdating = false;
            MergeChanges(temp, this);
            StartAutoUpdating = true;
        }


        /// <summary>
        /// Writes a ShallowCopy with allData and preserveState false, so the stored JSON has no
        /// Comment and all Modified flags and IsEntityChanged are false; IsPersisted and
        /// DistinctString are carried over.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            DataContractJsonSerializer dataSer = new DataContractJsonSerializer(typeof(UserAppMember));
            MemoryStream ms = new MemoryStream();
            dataSer.WriteObject(ms, this.ShallowCopy(false, false, false));
            info.AddValue("data", ms.ToArray(), typeof(byte[]));
        }



        

                #region Validation Functions
        #endregion

                #region Properties

                [Key]
        [Editable(false)]
		[DataMember(IsRequired = true)]
		public String ApplicationID
	    {
		    get
		    {
		    	 return _ApplicationID;
		    }

		    set
		    {
				// Assigning the current value returns early; the key setters never touch Modified
				// flags.
				if(_ApplicationID == value) return;
		    	_ApplicationID = value;

		    }
	    }

                [Key]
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
		public String Comment
	    {
		    get
		    {
		    	 return _Comment;
		    }

		    set
		    {
				// An equal value returns early, so reassigning the same comment leaves both flags
				// as they were. Otherwise, while auto-updating, the comment is marked modified and
				// counted as loaded only if the new value is not null.
				if(_Comment == value) return;
		    	_Comment = value;
			    if(StartAutoUpdating) IsCommentModified = true;
                if(StartAutoUpdating) IsCommentLoaded = !(value == null);

		    }
	    }
		/// <summary>
		/// Read by MergeChanges, UpdateChanges, NormalizeValues and SignatureString; ShallowCopy
		/// clears it unless preserveState is true.
		/// </summary>
		[DataMember()]
        public bool IsCommentModified
	    {
		    get
		    {
		    	 return _isCommentModified;
		    }

		    set
		    {
		    	 _isCommentModified = value;
		    }
	    }
		[DataMember()]
        public bool IsCommentLoaded
	    {
		    get
		    {
		    	 return _isCommentLoaded;
		    }

		    set
		    {
		    	 _isCommentLoaded = value;
		    }
	    }


                [Editable(true)]
		[DataMember(IsRequired = false)]
		public DateTime? LastActivityDate
	    {
		    get
		    {
		    	 return _LastActivityDate;
		    }

		    set
		    {
				// Nullable comparison: null equals null and a value never equals null, so clearing
				// a set date still marks it modified.
				if (_LastActivityDate == value) return;
		    	_LastActivityDate = value;
			    if(StartAutoUpdating) IsLastActivityDateModified = true;

		    }
	    }
		[DataMember()]
        public bool IsLastActivityDateModified
	    {
		    get
		    {
		    	 return _isLastActivityDateModified;
		    }

		    set
		    {
		    	 _isLastActivityDateModified = value;
		    }
	    }

                [Editable(true)]
		[DataMember(IsRequired = false)]
		public DateTime? LastStatusChange
	    {
		    get
		    {
		    	 return _LastStatusChange;
		    }

		    set
		    {
				if (_LastStatusChange == value) return;
		    	_LastStatusChange = value;
			    if(StartAutoUpdating) IsLastStatusChangeModified = true;

		    }
	    }
		[DataMember()]
        public bool IsLastStatusChangeModified
	    {
		    get
		    {
		    	 return _isLastStatusChangeModified;
		    }

		    set
		    {
		    	 _isLastStatusChangeModified = value;
		    }
	    }

                /// <summary>
                /// StringLength(50) is only an annotation; the setter itself accepts a string of
                /// any length.
                /// </summary>
                [Editable(true)]
                [StringLength(50)]
                [DataMember(IsRequired = false)]
		public String MemberStatus
	    {
		    get
		    {
		    	 return _MemberStatus;
		    }

		    set
		    {
				if(_MemberStatus == value) return;
		    	_MemberStatus = value;
			    if(StartAutoUpdating) IsMemberStatusModified = true;

		    }
	    }
		[DataMember()]
        public bool IsMemberStatusModified
	    {
		    get
		    {
		    	 return _isMemberStatusModified;
		    }

		    set
		    {
		    	 _isMemberStatusModified = value;
		    }
	    }


        #endregion




        #region Relational Properties





		/// <summary>
		/// Lazy: the first read while the field is null calls AutoLoadApplication_Ref and caches
		/// its result. If the delegate returns null, it is called again on the next read.
		/// </summary>
		[DataMember()]
        public Application_ Application_Ref
        {
            get 
            {
                if (_Application_Ref == null && AutoLoadApplication_Ref != null)
                    _Application_Ref = AutoLoadApplication_Ref();
                return _Application_Ref ;
            }
            set
            {
              _Application_Ref = value;
            }
        }

        /// <summary>
        /// Does nothing when the reference is already set or no DelLoadApplication_Ref delegate is
        /// assigned.
        /// </summary>
        public void LoadApplication_Ref()
        {
			if (_Application_Ref != null) return;
			if (DelLoadApplication_Ref != null)
				_Application_Ref = DelLoadApplication_Ref();	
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
			if (_UserRef != null) return;
			if (DelLoadUserRef != null)
				_UserRef = DelLoadUserRef();	
		}



        #endregion





        /// <summary>
        /// Joins the two keys with a colon, e.g. ApplicationID "app1" and UserID "u7" give
        /// "app1:u7"; a null key contributes an empty string.
        /// </summary>
        public String CacheKey
        {
                get
                {
                    return this.ApplicationID + ":" + this.UserID ; 
                }
        }

        /// <summary>
        /// Compares only the two key fields; IsEntityTheSame below returns the same result for
        /// every input.
        /// </summary>
        public bool IsEntityIdentical(UserAppMember other)
        {
        	if (other == null) return false;
        	if(this.ApplicationID != other.ApplicationID) return false;
        	if(this.UserID != other.UserID) return false;
        	return true;
        }

	    public bool IsEntityTheSame(UserAppMember other)
	    {
	    	if (other == null) return false;
	    	return 
	    												this.ApplicationID == other.ApplicationID && 
	    												this.UserID == other.UserID ;
	    }


       /// <summary>
       /// If the target is already persisted, copies only fields that are modified in from and not
       /// yet modified in to, so the target's own pending edits win and its keys are left alone.
       /// Otherwise the target is overwritten field by field, including keys, IsPersisted and
       /// Modified flags. IsCommentLoaded, IsEntityChanged and the relations are not copied
       /// directly.
       /// </summary>
       public static void MergeChanges(UserAppMember from, UserAppMember to)
        {

            if(to.IsPersisted){ // update
            	 if(from.IsCommentModified && !to.IsCommentModified){
                    to.Comment = from.Comment;
                    to.IsCommentModified = true;
                }
            	 if(from.IsLastActivityDateModified && !to.IsLastActivityDateModified){
                    to.LastActivityDate = from.LastActivityDate;
                    to.IsLastActivityDateModified = true;
                }
            	 if(from.IsLastStatusChangeModified && !to.IsLastStatusChangeModified){
                    to.LastStatusChange = from.LastStatusChange;
                    to.IsLastStatusChangeModified = true;
                }
            	 if(from.IsMemberStatusModified && !to.IsMemberStatusModified){
                    to.MemberStatus = from.MemberStatus;
                    to.IsMemberStatusModified = true;
                }
	        }else{ // replace
					to.IsPersisted = from.IsPersisted;
					to.ApplicationID = from.ApplicationID;
					to.UserID = from.UserID;
					to.Comment = from.Comment;
					to.IsCommentModified = from.IsCommentModified;
					to.LastActivityDate = from.LastActivityDate;
					to.IsLastActivityDateModified = from.IsLastActivityDateModified;
					to.LastStatusChange = from.LastStatusChange;
					to.IsLastStatusChangeModified = from.IsLastStatusChangeModified;
					to.MemberStatus = from.MemberStatus;
					to.IsMemberStatusModified = from.IsMemberStatusModified;

			}

	    }

        /// <summary>
        /// Copies each non-key field that differs from newdata and flags it modified, then sets
        /// IsEntityChanged from the count. If only MemberStatus differs, updateCount is 1 and
        /// IsEntityChanged becomes true; if nothing differs it becomes false, even if it was true
        /// before.
        /// </summary>
        public void UpdateChanges(UserAppMember newdata)
        {
            int updateCount = 0;
	    	if(Comment != newdata.Comment){
                Comment = newdata.Comment;
                IsCommentModified = true;
                    updateCount++;
                }
	    	if (LastActivityDate != newdata.LastActivityDate) {
                LastActivityDate = newdata.LastActivityDate;
                IsLastActivityDateModified = true;
                    updateCount++;
                }
	    	if (LastStatusChange != newdata.LastStatusChange) {
                LastStatusChange = newdata.LastStatusChange;
                IsLastStatusChangeModified = true;
                    updateCount++;
                }
	    	if(MemberStatus != newdata.MemberStatus){
                MemberStatus = newdata.MemberStatus;
                IsMemberStatusModified = true;
                    updateCount++;
                }

            IsEntityChanged = 
										updateCount > 0;
        }

        // NOTE: This function is usefull for making entity ready to save
        // Because there is no setter call when model is returned from query
        // must call this to update Flag Properties to be ready for save
        public void NormalizeValues()
        {
            // Auto-updating is off while the flags are adjusted and is switched back on at the
            // end, whatever its earlier state.
            StartAutoUpdating = false;
    	     // When the entity is not already marked changed, IsEntityChanged becomes true if any
    	     // of the four Modified flags is set; a modified comment is also counted as loaded.
    	     if (!IsEntityChanged) IsEntityChanged = !(!IsCommentModified && !IsLastActivityDateModified && !IsLastStatusChangeModified) || IsMemberStatusModified;        	     if(IsCommentModified && !IsCommentLoaded) 
		        IsCommentLoaded = true;

            StartAutoUpdating = true;
            
        }

        #region IDbEntity Members

         /// <summary>
         /// The interface copy never includes Comment and never checks load state; only
         /// preserveState is passed through.
         /// </summary>
         IDbEntity IDbEntity.ShallowCopy(bool preserveState)
        {
            return this.ShallowCopy(false, preserveState,false);
        }

        /// <summary>
        /// Copies the keys and the three non-comment fields; Comment and its load flag are copied
        /// only when allData is true, and with checkLoadState only if the comment was loaded.
        /// Modified flags and IsEntityChanged are kept when preserveState is true and cleared
        /// otherwise, while IsPersisted is always kept. Relations are not copied.
        /// </summary>
        public UserAppMember ShallowCopy(bool allData = false, bool preserveState = false, bool checkLoadState = false)
        {
            UserAppMember temp = new UserAppMember();
            // Auto-updating is off so that the assignments below do not set Modified flags on
            // their own.
            temp.StartAutoUpdating = false;

			temp.ApplicationID = this.ApplicationID;
			temp.UserID = this.UserID;
			temp.LastActivityDate = this.LastActivityDate;
			if (preserveState) temp.IsLastActivityDateModified = this.IsLastActivityDateModified;
			else temp.IsLastActivityDateModified = false;	
			temp.LastStatusChange = this.LastStatusChange;
			if (preserveState) temp.IsLastStatusChangeModified = this.IsLastStatusChangeModified;
			else temp.IsLastStatusChangeModified = false;	
			temp.MemberStatus = this.MemberStatus;
			if (preserveState) temp.IsMemberStatusModified = this.IsMemberStatusModified;
			else temp.IsMemberStatusModified = false;	if(allData){
					if (!checkLoadState || IsCommentLoaded)  
						temp.Comment = this.Comment;
					if (preserveState) temp.IsCommentModified = this.IsCommentModified;
					else temp.IsCommentModified = false;	
					temp.IsCommentLoaded = this.IsCommentLoaded;
					}
            // Building the source's distinct text may run the load delegates on this instance; the
            // result is stored on the copy.
            temp.DistinctString = this.GetDistinctString(true);

            temp.IsPersisted = this.IsPersisted;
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

		/// <summary>
		/// Built lazily on first read and cached; assigning null forces a rebuild on the next read.
		/// </summary>
		[DataMember()]
		    public String DistinctString {
		    get
		    {
				if(_distinctString == null) _distinctString = GetDistinctString(true);
				return _distinctString;
		    }
		    set
		    {
		    	 _distinctString = value;
		    }
	    }

		    /// <summary>
		    /// Runs the Del loaders first, then reads the references through their getters, which
		    /// may also call the AutoLoad delegates. A user text "U" and an application text "A"
		    /// give "U in A"; with neither reference available the result is " in ".
		    /// </summary>
		    private String GetDistinctString(bool ShowPathInfo)		    {
			this.LoadUserRef();
              this.LoadApplication_Ref();
		    	return string.Format("{0} in {1}",
		    				UserRef != null ? UserRef.DistinctString : "",
		    				Application_Ref != null ? Application_Ref.DistinctString : ""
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

        /// <summary>
        /// Lists the keys and the three non-comment fields with their modified or unchanged state;
        /// Comment is not shown. Dates use DateTime.ToString, so their format follows the current
        /// culture.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("\r\n----===== [[UserAppMember]] =====----\r\n");
            sb.Append("  ApplicationID = '" + ApplicationID + "'");
            sb.Append(" (natural id)");
            sb.Append("\r\n  UserID = '" + UserID + "'");
            sb.Append(" (natural id)");
            sb.Append("\r\n  LastActivityDate = " + (LastActivityDate.HasValue ? LastActivityDate.Value.ToString() : "null"));
            if (IsLastActivityDateModified) sb.Append(" (modified)");
            else sb.Append(" (unchanged)");
            sb.Append("\r\n  LastStatusChange = " + (LastStatusChange.HasValue ? LastStatusChange.Value.ToString() : "null"));
            if (IsLastStatusChangeModified) sb.Append(" (modified)");
            else sb.Append(" (unchanged)");
            sb.Append("\r\n  MemberStatus = '" + (MemberStatus != null ? MemberStatus : "null") + "'");
            if (IsMemberStatusModified) sb.Append(" (modified)");
            else sb.Append(" (unchanged)");
            sb.Append("\r\n");
            return sb.ToString();
        }
    /// <summary>
    /// Lists both keys, then one line for each modified field in the order Comment,
    /// LastActivityDate, LastStatusChange, MemberStatus; Trim removes the final line break.
    /// </summary>
    public string SignatureString
        {
            get
            {
                string res = "";
                res += "ApplicationID = " + ApplicationID + "\r\n";
                res += "UserID = " + UserID + "\r\n";
                if (IsCommentModified ) res += "Modified [Comment] = " + Comment + "\r\n";
                if (IsLastActivityDateModified ) res += "Modified [LastActivityDate] = " + LastActivityDate + "\r\n";
                if (IsLastStatusChangeModified ) res += "Modified [LastStatusChange] = " + LastStatusChange + "\r\n";
                if (IsMemberStatusModified ) res += "Modified [MemberStatus] = " + MemberStatus + "\r\n";

                return res.Trim();
            }
        }
        #endregion
    }

}
#endregion

#line hidden
#line default
// ADD USER CODE END
#endregion
