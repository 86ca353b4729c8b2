/*
 * An entity whose only data field is the integer key ID, plus flags that track its persistence
 * state (persisted, changed, deleted, update index). Its identity, cache key, signature, distinct
 * string and text form all come from ID alone. A custom serialization pair carries it as JSON
 * bytes: GetObjectData writes a ShallowCopy under the name "data", and the (SerializationInfo,
 * StreamingContext) constructor reads those bytes back and passes them through MergeChanges.
 * StartAutoUpdating is switched off while a copy or merge fills in fields and switched back on
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;

namespace GarreLix.RDB.Data.AspNetMember
{
	[Serializable, DataContract]
	public class UserProfileType : IDbEntity
	{
        /// <summary>
        /// The key as decimal text, for example ID 42 gives "42".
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
        [DataMember]
        public int UpdateIndex
        {
            get { return _updateIndex; }
            set { _updateIndex = value; }
        }

        public string SignatureString
        {
            get
            {
                // For ID 7 this builds "ID = 7\r\n", and Trim removes the trailing line break to
                // give "ID = 7".
                string signature = "";
                signature += "ID = " + ID + "\r\n";

                return signature.Trim();
            }
        }



        /// <summary>
        /// Computed on the first read while null and then kept, so a later change to ID does not
        /// refresh it unless null is assigned first; the setter lets a copy or deserialization
        /// supply the value directly.
        /// </summary>
        string _distinctString = null;
        [DataMember]
        public string DistinctString
        {
            get
            {
                if (_distinctString == null)
                    _distinctString = GetDistinctString(true);
                return _distinctString;
            }
            set { _distinctString = value; }
        }

        /// <summary>
        /// For ID 5 this returns "ID = 5", whatever the flag's value.
        /// </summary>
        private string GetDistinctString(bool ShowPathInfo)
        {
            return string.Format("ID = {0}", ID);
        }

        /// <summary>
        /// Starts true, so a new instance counts as changed until ShallowCopy without preserveState
        /// or UpdateChanges clears it.
        /// </summary>
        bool _isEntityChanged = true;
        [DataMember]
        public bool IsEntityChanged
        {
            get { return _isEntityChanged; }
            set { _isEntityChanged = value; }
        }

        bool _isDeleted = false;
        [DataMember]
        public bool IsDeleted
        {
            get { return _isDeleted; }
            set { _isDeleted = value; }
        }

        /// <summary>
        /// A plain public field without DataMember, so the JSON round trip does not carry it.
        /// </summary>
        public bool IsOperationHandled = false;

		#endregion


        public UserProfileType()
        {
        }

        /// <summary>
        /// Deserializes the "data" bytes into a temporary instance and copies its ID and
        /// IsPersisted into this one.
        /// </summary>
        public UserProfileType(SerializationInfo info, StreamingContext context)
        {
            using (System.IO.MemoryStream mStream = new System.IO.MemoryStream())
            {
                System.Runtime.Serialization.Json.DataContractJsonSerializer dcSer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(UserProfileType));

                byte[] data = (byte[])info.GetValue("data", typeof(byte[]));

                mStream.Write(data, 0, data.Length);
                mStream.Position = 0;

                UserProfileType rsShallow = dcSer.ReadObject(mStream) as UserProfileType;

                // MergeChanges returns at once when the target is persisted, so clearing the flag
                // first makes the merge actually copy.
                IsPersisted = false;
                StartAutoUpdating = false;
                UserProfileType.MergeChanges(rsShallow, this);
                StartAutoUpdating = true;
            }
        }

        /// <summary>
        /// Stores a JSON image of ShallowCopy() under "data", the name the constructor above reads.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            using (System.IO.MemoryStream mStream = new System.IO.MemoryStream())
            {
                System.Runtime.Serialization.Json.DataContractJsonSerializer dcSer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(UserProfileType));
                // The copy is written rather than this instance, so the payload has
                // IsEntityChanged false and carries none of this instance's UserProfiles or
                // ChangedUserProfiles.
                dcSer.WriteObject(mStream, ShallowCopy());
                info.AddValue("data", mStream.ToArray(), typeof(byte[]));
            }
        }
		#region Fields


        private int _ID = 0;

        [DataMember(IsRequired=false), System.ComponentModel.DataAnnotations.Key]
        [System.ComponentModel.DataAnnotations.Editable(false)]
        public int ID
        {
            get { return _ID; }
            // Assigns only on a real change; no other state is updated here.
            set { if(_ID != value) { _ID = value; } }
        }

        private UserProfileSet _UserProfiles = null;

        [DataMember]
        public UserProfileSet UserProfiles
        {
            // Lazily creates an empty set, so the getter never returns null; assigning null makes
            // the next read build a fresh empty set.
            get { if(_UserProfiles == null) _UserProfiles = new UserProfileSet(); return _UserProfiles; }
            set { _UserProfiles = value; }
        }

        /// <summary>
        /// Not a data member; the filter's ChainTrans reads this member by name as the collection
        /// it tests with Any.
        /// </summary>
        public IEnumerable<UserProfile> UserProfileEnum { get; set; }

        [DataMember]
        public UserProfile[] ChangedUserProfiles { get; set; }
		#endregion
        #region Utility Functions

        public bool IsEntityIdentical(UserProfileType other)
        {
            // Both this and IsEntityTheSame compare ID only, so they give the same result, and
            // false for null.
            if(other == null) return false;
            if(this.ID != other.ID) return false;
            return true;
        }

        public bool IsEntityTheSame(UserProfileType other)
        {
            if(other == null) return false;
            return this.ID == other.ID;
        }

        public static void MergeChanges(UserProfileType from, UserProfileType to)
        {
            // Does nothing when the target is already persisted; otherwise copies only IsPersisted
            // and ID.
            if(to.IsPersisted) return;

            to.IsPersisted = from.IsPersisted;

            to.ID = from.ID;
        }

        public void UpdateChanges(UserProfileType newdata)
        {
            // The counter is never incremented, so this always sets IsEntityChanged to false and
            // reads nothing from newdata.
            int updateCount = 0;
            IsEntityChanged = updateCount > 0;
        }

        public void NormalizeValues()
        {
            StartAutoUpdating = true;
        }

        IDbEntity IDbEntity.ShallowCopy(bool preserveState)
        {
            // Passes allData false and forwards preserveState.
            return this.ShallowCopy(false, preserveState);
        }

        /// <summary>
        /// Copies ID and IsPersisted and recomputes DistinctString from ID; IsDeleted and
        /// UpdateIndex keep their defaults (false and -1) in the copy.
        /// </summary>
        public UserProfileType ShallowCopy(bool allData = false, bool preserveState = false, bool checkLoadState = false)
        {
            var itemCopy = new UserProfileType();
            itemCopy.StartAutoUpdating = false;

            itemCopy.ID = this.ID;

            itemCopy.DistinctString = GetDistinctString(true);
            itemCopy.IsPersisted = IsPersisted;
            // Without preserveState the copy is marked unchanged even when this instance is
            // changed.
            if(preserveState)
                itemCopy.IsEntityChanged = IsEntityChanged;
            else
                itemCopy.IsEntityChanged = false;
            itemCopy.StartAutoUpdating = true;
            return itemCopy;
        }

        public override string ToString()
        {
		    StringBuilder sbi = new StringBuilder();

            // For ID 3 the result is a header line naming UserProfileType, then "  ID = 3", then a
            // line break.
            sbi.Append("\r\n----===== [[" + typeof(UserProfileType).Name + "]] =====----\r\n");

            sbi.Append("  ID = " + ID);

            sbi.Append("\r\n");
            return sbi.ToString();
        }

        #endregion
	}
}
