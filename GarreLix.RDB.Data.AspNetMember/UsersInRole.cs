/*
 * Represents one user-to-role link keyed by a role id and a user id, with references to the linked
 * Role and User loaded through delegates. Binary serialization goes through JSON: GetObjectData
 * writes a shallow copy as a byte array under "data", and the serialization constructor reads it
 * back and merges it into the new instance. Flags track persistence, changes, deletion and
 * auto-updating. The distinct string is built from the distinct strings of the referenced user and
 * role.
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
	public class UsersInRole : IDbEntity
	{
        #region Private Variables

        private bool _isPersisted = false;

	    private bool _startAutoUpdating = false;
	    public bool IsOperationHandled = false;

        private int _updateIndex = -1;
        private string _distinctString = null;

        private bool _isEntityChanged = true;
        private bool _isDeleted = false;
        #endregion

        private int _RoleID = 0;
        private String _UserID = null;

        #region Relations
        /// <summary>
        /// Each reference has two loaders: the Auto delegate is run by the property getter when the
        /// field is empty, and the DelLoad delegate only by the explicit Load method.
        /// </summary>
        private Role _RoleRef = null;
        public Func<Role> DelLoadRoleRef = null;
        public Func<Role> AutoLoadRoleRef = null;

        private User _UserRef = null;
        public Func<User> DelLoadUserRef = null;
        public Func<User> AutoLoadUserRef = null;

        #endregion

        public UsersInRole() : base()
        {
        }

        /// <summary>
        /// IsPersisted is cleared before merging because MergeChanges copies nothing when the
        /// target is already persisted. The merge then takes IsPersisted, RoleID and UserID from
        /// the deserialized object.
        /// </summary>
        public UsersInRole(SerializationInfo info, StreamingContext context)
        {
            DataContractJsonSerializer dataSer = new DataContractJsonSerializer(typeof(UsersInRole));
            MemoryStream ms = new MemoryStream();
            byte[] bytes = (byte[])info.GetValue("data", typeof(byte[]));
            ms.Write(bytes, 0, bytes.Length);
            ms.Position = 0;
            UsersInRole temp = dataSer.ReadObject(ms) as UsersInRole;

            IsPersisted = false;
            StartAutoUpdating = false;
            MergeChanges(temp, this);
            StartAutoUpdating = true;
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            DataContractJsonSerializer dataSer = new DataContractJsonSerializer(typeof(UsersInRole));
            MemoryStream ms = new MemoryStream();
            // The serialized copy has IsEntityChanged false and carries a precomputed
            // DistinctString.
            dataSer.WriteObject(ms, this.ShallowCopy(false, false, false));
            info.AddValue("data", ms.ToArray(), typeof(byte[]));
        }

        #region Properties

        [Key]
        [Editable(false)]
		[DataMember(IsRequired = true)]
		public int RoleID
	    {
		    get
		    {
		    	 return _RoleID;
		    }

		    set
		    {
				if(_RoleID == value) return;
		    	_RoleID = value;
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

        #endregion

        #region Relational Properties

		/// <summary>
		/// Reading RoleRef may run AutoLoadRoleRef. A null result is not kept, so the loader runs
		/// again on the next read.
		/// </summary>
		[DataMember()]
        public Role RoleRef
        {
            get
            {
                if (_RoleRef == null && AutoLoadRoleRef != null)
                    _RoleRef = AutoLoadRoleRef();
                return _RoleRef ;
            }
            set
            {
              _RoleRef = value;
            }
        }

        /// <summary>
        /// Does nothing when the reference is already present or when no DelLoadRoleRef delegate is
        /// set.
        /// </summary>
        public void LoadRoleRef()
        {
			if (_RoleRef != null) return;
			if (DelLoadRoleRef != null)
				_RoleRef = DelLoadRoleRef();
		}

		/// <summary>
		/// Reading UserRef may run AutoLoadUserRef. A null result is not kept, so the loader runs
		/// again on the next read.
		/// </summary>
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
        /// Joins the two keys with a colon. For example, RoleID 3 and UserID "abc" give "3:abc",
        /// and a null UserID gives "3:".
        /// </summary>
        public String CacheKey
        {
                get
                {
                    return this.RoleID + ":" + this.UserID ;
                }
        }

        /// <summary>
        /// Two links match when both RoleID and UserID are equal; a null other never matches.
        /// </summary>
        public bool IsEntityIdentical(UsersInRole other)
        {
        	if (other == null) return false;
        	if(this.RoleID != other.RoleID) return false;
        	if(this.UserID != other.UserID) return false;
        	return true;
        }

	    /// <summary>
	    /// Applies the same key comparison as IsEntityIdentical.
	    /// </summary>
	    public bool IsEntityTheSame(UsersInRole other)
	    {
	    	if (other == null) return false;
	    	return this.RoleID == other.RoleID &&
	    	       this.UserID == other.UserID;
	    }

       /// <summary>
       /// Copies only when the target is not yet persisted, so a persisted entity is never
       /// overwritten from another instance.
       /// </summary>
       public static void MergeChanges(UsersInRole from, UsersInRole to)
        {
            if(to.IsPersisted) return;

			to.IsPersisted = from.IsPersisted;
			to.RoleID = from.RoleID;
			to.UserID = from.UserID;
	    }

        public void UpdateChanges(UsersInRole newdata)
        {
            int updateCount = 0;

            IsEntityChanged = updateCount > 0;
        }

        /// <summary>
        /// Replaces a null UserID with an empty string. Auto-updating is switched off during the
        /// change and switched on again afterwards.
        /// </summary>
        public void NormalizeValues()
        {
            StartAutoUpdating = false;
            if (UserID == null) UserID = "";
            StartAutoUpdating = true;
        }

        #region IDbEntity Members

         IDbEntity IDbEntity.ShallowCopy(bool preserveState)
        {
            return this.ShallowCopy(false, preserveState,false);
        }

        /// <summary>
        /// The copy gets the keys, the persistence flag and a freshly computed DistinctString,
        /// which may run this instance's DelLoad delegates. IsEntityChanged is copied only when
        /// preserveState is true; otherwise it is false.
        /// </summary>
        public UsersInRole ShallowCopy(bool allData = false, bool preserveState = false, bool checkLoadState = false)
        {
            UsersInRole temp = new UsersInRole();
            temp.StartAutoUpdating = false;

			temp.RoleID = this.RoleID;
			temp.UserID = this.UserID;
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
		/// Computed on first read and then kept. Later changes to the keys or references do not
		/// alter it until the field is set again, for example to null.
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
		    /// Loads both references through their DelLoad delegates, then formats the user's text,
		    /// " in ", and the role's text. A missing reference contributes an empty string, so
		    /// with neither loaded the result is " in ".
		    /// </summary>
		    private String GetDistinctString(bool ShowPathInfo)
		    {
			    this.LoadUserRef();
                this.LoadRoleRef();
		    	return string.Format("{0} in {1}",
		    				UserRef != null ? UserRef.DistinctString : "",
		    				RoleRef != null ? RoleRef.DistinctString : ""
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
        /// Produces a multi-line dump of both key fields, each marked as a natural id.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("\r\n----===== [[UsersInRole]] =====----\r\n");
            sb.Append("  RoleID = " + RoleID);
            sb.Append(" (natural id)");
            sb.Append("\r\n  UserID = '" + UserID + "'");
            sb.Append(" (natural id)");
            sb.Append("\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// Lists both keys one per line, for example "RoleID = 3\r\nUserID = abc". Trim drops the
        /// final line break.
        /// </summary>
        public string SignatureString
        {
            get
            {
                string res = "";
                res += "RoleID = " + RoleID + "\r\n";
                res += "UserID = " + UserID + "\r\n";

                return res.Trim();
            }
        }
        #endregion
    }

}
