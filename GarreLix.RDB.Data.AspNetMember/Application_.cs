/*
 * Holds one application record with an ID, a Name and an editable DisplayName, plus lazily created
 * sets of related event logs, roles, user-app members and user profiles, and tracks which values
 * changed. Change tracking hinges on StartAutoUpdating: while it is true, assigning a different
 * DisplayName raises IsDisplayNameModified, and while it is false (during copying and merging)
 * assignments leave the flag alone. MergeChanges, UpdateChanges and NormalizeValues move or derive
 * these flags between instances. ShallowCopy builds a detached copy whose flags are kept or
 * cleared. Serialization goes through DataContractJsonSerializer: GetObjectData stores a JSON
 * image of a shallow copy under "data", and the serialization constructor reads it back and merges
 * it into the new instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using System.ComponentModel.DataAnnotations;

namespace GarreLix.RDB.Data.AspNetMember {

	[Serializable]
	[DataContract()]
	public class Application_ : IDbEntity {

		public bool IsOperationHandled = false;

		#region Initialization & Metadata

		[DataMember]
		public bool IsPersisted {
			get { return _isPersisted; }
			set { _isPersisted = value; }
		}

		public bool StartAutoUpdating {
			get { return _startAutoUpdating; }
			set { _startAutoUpdating = value; }
		}

		[DataMember]
		public int UpdateIndex {
			get { return _updateIndex; }
			set { _updateIndex = value; }
		}

		/// <summary>
		/// The key is the ID itself, so it is null until ID is assigned, and two instances with the
		/// same ID share one key.
		/// </summary>
		public string CacheKey {
			get {
				return ID;
			}
		}

		/// <summary>
		/// Lists Name, and DisplayName only when it is flagged modified. For example, Name "app1"
		/// with a modified DisplayName "App One" gives "Name = app1\r\nModified [DisplayName] = App
		/// One". Trim drops the trailing line break.
		/// </summary>
		public string SignatureString {
			get {
				string p = "";
				p += "Name = " + Name + "\r\n";
				if(IsDisplayNameModified) p += "Modified [DisplayName] = " + DisplayName + "\r\n";
				return p.Trim();
			}
		}

		/// <summary>
		/// Computed once on first read, then cached. A later change to Name does not refresh the
		/// cached text. The setter can override it, and being a DataMember it travels through JSON
		/// serialization.
		/// </summary>
		[DataMember]
		public string DistinctString {
			get {
				if(_distinctString == null)
					_distinctString = GetDistinctString(true);
				return _distinctString;
			}
			set {
				_distinctString = value;
			}
		}

		/// <summary>
		/// The argument has no effect on the result. Name " app " gives "app", and a null Name
		/// gives an empty string.
		/// </summary>
		private string GetDistinctString(bool ShowPathInfo) {
			return (this.Name ?? "").Trim();
		}

		[DataMember]
		public bool IsEntityChanged {
			get { return _isEntityChanged; }
			set { _isEntityChanged = value; }
		}

		[DataMember]
		public bool IsDeleted {
			get { return _isDeleted; }
			set { _isDeleted = value; }
		}

		private bool _isPersisted = false;
		private bool _startAutoUpdating = false;
		private int _updateIndex = -1;
		private string _distinctString = null;
		private bool _isEntityChanged = true;
		private bool _isDeleted = false;

		#endregion

		#region Serializer

		/// <summary>
		/// Leaves StartAutoUpdating false, so DisplayName assignments on a freshly built instance
		/// are not flagged as modified until a caller turns it on.
		/// </summary>
		public Application_() {

		}

		/// <summary>
		/// Rebuilds the instance from the JSON bytes stored under "data" by GetObjectData. It then
		/// copies them in through MergeChanges rather than assigning fields one by one.
		/// </summary>
		public Application_ (	SerializationInfo info, StreamingContext context) {

  			DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Application_));
  			MemoryStream ms = new MemoryStream();
  			byte[] data = (byte[])info.GetValue("data", typeof(byte[]));
  			ms.Write(data, 0, data.Length);
  			ms.Position = 0;
  			Application_ t = ser.ReadObject(ms) as Application_;
  			// IsPersisted is cleared so MergeChanges takes its full-copy branch. StartAutoUpdating
  			// is off so copying DisplayName does not raise the flag, which is copied explicitly
  			// instead.
  			IsPersisted = false; StartAutoUpdating = false;
        	MergeChanges(t, this);
        	StartAutoUpdating = true;
		}

		/// <summary>
		/// Serializes ShallowCopy() with preserveState false, so the payload has
		/// IsDisplayNameModified and IsEntityChanged cleared but keeps IsPersisted. Related sets
		/// and Changed arrays are not copied, so the payload carries none of their items.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context) {

			DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Application_));
			MemoryStream ms = new MemoryStream();
			ser.WriteObject(ms, ShallowCopy());
			info.AddValue("data", ms.ToArray(), typeof(byte[]));
		}

		#endregion

		#region Fields

		string _ID = null;


		[DataMember(IsRequired=true)]
		[Editable(false)]
		[Key]
		public string ID {
			get {
				return _ID;
			}
			set {
				if (_ID != value) {
					_ID = value;
				}

			}
		}


		string _Name = null;


		[DataMember(IsRequired=true)]
		[Required]
		[Editable(false)]
		[Key]
		public string Name {
			get {
				return _Name;
			}
			set {
				if (_Name != value) {
					_Name = value;
				}

			}
		}


		string _DisplayName = null;
		bool _isDisplayNameModified = false;

		[DataMember(IsRequired=false)]
		[Editable(true)]
		public string DisplayName
		{
			get
			{
				return _DisplayName;
			}
			set
			{
				// The flag is raised only on a real change and only while StartAutoUpdating is on.
				// Assigning "X" twice flags once, and assigning while auto-updating is off leaves
				// the flag as it was.
				if (_DisplayName != value)
				{
					_DisplayName = value;
					if(StartAutoUpdating) IsDisplayNameModified = true;
				}

			}

		}
		[DataMember]
		public bool IsDisplayNameModified
		{
			get
			{
				return _isDisplayNameModified;
			}
			set
			{
				_isDisplayNameModified = value;
			}

		}

		#endregion

		#region Relations


		/// <summary>
		/// Each relation getter creates an empty set on first read, so it never returns null.
		/// Assigning null makes the next read create a fresh empty set.
		/// </summary>
		EventLogSet _EventLogs = null;
		[DataMember]
		public EventLogSet EventLogs
		{
			get
			{
				if(_EventLogs == null)
					_EventLogs = new EventLogSet();
				return _EventLogs;
			}
			set
			{
				_EventLogs = value;
			}
		}

		/// <summary>
		/// The Enum holders carry no DataMember and are not serialized, unlike the sets and the
		/// Changed arrays.
		/// </summary>
		IEnumerable<EventLog> _EventLogEnum;
		public IEnumerable<EventLog> EventLogEnum { get => _EventLogEnum; set => _EventLogEnum = value; }


		EventLog[] _ChangedEventLogs;
		[DataMember]
		public EventLog[] ChangedEventLogs { get => _ChangedEventLogs; set => _ChangedEventLogs = value; }


		RoleSet _Roles = null;
		[DataMember]
		public RoleSet Roles
		{
			get
			{
				if(_Roles == null)
					_Roles = new RoleSet();
				return _Roles;
			}
			set
			{
				_Roles = value;
			}
		}

		IEnumerable<Role> _RoleEnum;
		public IEnumerable<Role> RoleEnum { get => _RoleEnum; set => _RoleEnum = value; }


		Role[] _ChangedRoles;
		[DataMember]
		public Role[] ChangedRoles { get => _ChangedRoles; set => _ChangedRoles = value; }


		UserAppMemberSet _UserAppMembers = null;
		[DataMember]
		public UserAppMemberSet UserAppMembers
		{
			get
			{
				if(_UserAppMembers == null)
					_UserAppMembers = new UserAppMemberSet();
				return _UserAppMembers;
			}
			set
			{
				_UserAppMembers = value;
			}
		}

		IEnumerable<UserAppMember> _UserAppMemberEnum;
		public IEnumerable<UserAppMember> UserAppMemberEnum { get => _UserAppMemberEnum; set => _UserAppMemberEnum = value; }


		UserAppMember[] _ChangedUserAppMembers;
		[DataMember]
		public UserAppMember[] ChangedUserAppMembers { get => _ChangedUserAppMembers; set => _ChangedUserAppMembers = value; }


		UserProfileSet _UserProfiles = null;
		[DataMember]
		public UserProfileSet UserProfiles
		{
			get
			{
				if(_UserProfiles == null)
					_UserProfiles = new UserProfileSet();
				return _UserProfiles;
			}
			set
			{
				_UserProfiles = value;
			}
		}

		IEnumerable<UserProfile> _UserProfileEnum;
		public IEnumerable<UserProfile> UserProfileEnum { get => _UserProfileEnum; set => _UserProfileEnum = value; }


		UserProfile[] _ChangedUserProfiles;
		[DataMember]
		public UserProfile[] ChangedUserProfiles { get => _ChangedUserProfiles; set => _ChangedUserProfiles = value; }


		#endregion

		/// <summary>
		/// Matches on ID alone, using ordinal string comparison. Two instances whose IDs are both
		/// null count as identical.
		/// </summary>
		public bool IsEntityIdentical(Application_ other) {

			if (other == null)
				return false;

			if (this.ID != other.ID)
				return false;

			return true;
		}

		/// <summary>
		/// Matches on Name alone, the natural key, so records with different IDs but equal Names
		/// compare as the same.
		/// </summary>
		public bool IsEntityTheSame(Application_ other) {

			if (other == null)
				return false;

			if ((this.Name != other.Name))
				return false;

			return true;
		}


		#region Individual Merge

		/// <summary>
		/// If to is persisted, only a modification made in from that to has not made itself is
		/// carried over, so local edits win. For example, from has DisplayName "B" modified and to
		/// has none, so to takes "B". If both are modified, to keeps its own. If to is not
		/// persisted, every value and flag, IsPersisted included, is overwritten from from.
		/// </summary>
		public static void MergeChanges(Application_ from, Application_ to) {

			if(to.IsPersisted) {
				if(from.IsDisplayNameModified && !to.IsDisplayNameModified) {
					to.DisplayName = from.DisplayName;
					to.IsDisplayNameModified = true;
				}
			} else {
				to.IsPersisted = from.IsPersisted;

				to.ID = from.ID;
				to.Name = from.Name;
				to.DisplayName = from.DisplayName;
				to.IsDisplayNameModified = from.IsDisplayNameModified;
			}

		}
		#endregion

		/// <summary>
		/// Only DisplayName is compared. newdata must not be null.
		/// </summary>
		public void UpdateChanges(Application_ newdata)
		{
			int changeCount = 0;

			if(this.DisplayName != newdata.DisplayName) {
				this.DisplayName = newdata.DisplayName;
				this.IsDisplayNameModified = true;
				changeCount ++;
			}

			// Overwrites rather than accumulates: a call that finds no difference sets
			// IsEntityChanged to false even if it was true before.
			IsEntityChanged = changeCount > 0;
		}

		/// <summary>
		/// Replaces a null Name with an empty string and marks the entity changed if DisplayName is
		/// flagged. Auto-updating is switched off for the duration and is always left on
		/// afterwards, whatever it was before.
		/// </summary>
		public void NormalizeValues()
		{
			StartAutoUpdating = false;

			if(this.Name == null) this.Name = "";
			if(!IsEntityChanged) IsEntityChanged = IsDisplayNameModified;
			StartAutoUpdating = true;
		}

		IDbEntity IDbEntity.ShallowCopy(bool preserveState) {
			return ShallowCopy(false, preserveState);
		}

		/// <summary>
		/// Auto-updating stays off while values are copied, so the DisplayName assignment does not
		/// raise the flag. The flag is then set from this instance or cleared according to
		/// preserveState. Relation sets are not copied, and the copy ends with StartAutoUpdating
		/// on.
		/// </summary>
		public Application_ ShallowCopy(bool allData = false, bool preserveState = false, bool checkLoadState = false) {
			Application_ t = new Application_();
			t.StartAutoUpdating = false;

			t.ID = this.ID;
			t.Name = this.Name;
			t.DisplayName = this.DisplayName;
			if(preserveState) t.IsDisplayNameModified = this.IsDisplayNameModified;
			else t.IsDisplayNameModified = false;
			// Recomputed from Name rather than taken from this instance's cache, so a value
			// assigned through the DistinctString setter does not carry over.
			t.DistinctString = GetDistinctString(true);

			t.IsPersisted = this.IsPersisted;
			if(preserveState) t.IsEntityChanged = this.IsEntityChanged;
			else t.IsEntityChanged = false;
			t.StartAutoUpdating = true;

			return t;

		}

		/// <summary>
		/// For example, ID "1", Name "a" and an unflagged null DisplayName render as the header
		/// line, then "ID = '1'", "Name = 'a' (natural id)" and "DisplayName = 'null' (unchanged)",
		/// each on its own line.
		/// </summary>
		public override string ToString() {
			StringBuilder p = new StringBuilder();
			p.Append("\r\n----===== [[Application_]] =====----\r\n  ID = '" + this.ID  + "'\r\n" +
				"  Name = '" + this.Name  + "'"); p.Append(" (natural id)");
			p.Append("\r\n  DisplayName = '" + (this.DisplayName != null ? this.DisplayName : "null") + "'");
			if(IsDisplayNameModified) p.Append(" (modified)"); else p.Append(" (unchanged)");
			p.Append("\r\n");
			return p.ToString();
		}
	}
}
