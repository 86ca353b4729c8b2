/*
 * Holds one user row: its column values, a modified flag for each editable column, and three
 * related child sets. It keeps those flags consistent while the object is edited, copied, merged
 * and serialized. Each editable setter raises its flag only when the value actually changes and
 * StartAutoUpdating is on. ShallowCopy, NormalizeValues and the serialization constructor switch
 * tracking off while they assign and turn it back on when done. MergeChanges either overwrites a
 * non-persisted target wholesale or, for a persisted target, copies only the columns the source
 * flagged and the target has not. UpdateChanges diffs against another instance and derives
 * IsEntityChanged from the number of differing columns.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using System.ComponentModel.DataAnnotations;

namespace GarreLix.RDB.Data.AspNetMember {

	/// <summary>
	/// Tracking starts off, so a User built with new User() records no modified flags until
	/// StartAutoUpdating is set true. Instances returned by ShallowCopy and the serialization
	/// constructor come back with tracking on. IsEntityChanged starts true and IsPersisted false,
	/// so a freshly constructed instance counts as a new, changed record.
	/// </summary>
	[Serializable]
	[DataContract()]
	public class User : IDbEntity {

		/// <summary>
		/// Public field without DataMember, so JSON serialization drops it. Neither ShallowCopy nor
		/// MergeChanges copies it.
		/// </summary>
		public bool IsOperationHandled = false;

		#region Initialization & Metadata

		/// <summary>
		/// Selects the MergeChanges branch. When the target is persisted, only flagged columns flow
		/// in; otherwise every column is overwritten. ShallowCopy copies it whatever preserveState
		/// is.
		/// </summary>
		[DataMember]
		public bool IsPersisted {
			get { return _isPersisted; }
			set { _isPersisted = value; }
		}
		
		/// <summary>
		/// Gates the modified flags: every editable setter raises its flag only while this is true.
		/// It is not a DataMember, so it is never carried in the JSON payload.
		/// </summary>
		public bool StartAutoUpdating {
			get { return _startAutoUpdating; }
			set { _startAutoUpdating = value; }
		}
		
		/// <summary>
		/// Starts at -1 from the field initializer. ShallowCopy does not copy it, so a copy holds
		/// -1 again.
		/// </summary>
		[DataMember]
		public int UpdateIndex {
			get { return _updateIndex; }
			set { _updateIndex = value; }
		}

		/// <summary>
		/// Keyed on ID alone, so it is null until ID is assigned.
		/// </summary>
		public string CacheKey { 
			get {
				return ID;
			}
		}			
		
		public string SignatureString {
			get {
				string p = "";
				p += "Username = " + Username + "\r\n";
				if(IsPasswordModified) p += "Modified [Password] = " + Password + "\r\n";
				if(IsPasswordFormatModified) p += "Modified [PasswordFormat] = " + PasswordFormat + "\r\n";
				if(IsPasswordQuestionModified) p += "Modified [PasswordQuestion] = " + PasswordQuestion + "\r\n";
				if(IsPasswordAnswerModified) p += "Modified [PasswordAnswer] = " + PasswordAnswer + "\r\n";
				if(IsFirstNameModified) p += "Modified [FirstName] = " + FirstName + "\r\n";
				if(IsLastNameModified) p += "Modified [LastName] = " + LastName + "\r\n";
				if(IsIsAnonymousModified) p += "Modified [IsAnonymous] = " + IsAnonymous + "\r\n";
				if(IsIsApprovedModified) p += "Modified [IsApproved] = " + IsApproved + "\r\n";
				if(IsPasswordSaltModified) p += "Modified [PasswordSalt] = " + PasswordSalt + "\r\n";
				if(IsStatusModified) p += "Modified [Status] = " + Status + "\r\n";
				if(IsEmailModified) p += "Modified [Email] = " + Email + "\r\n";
				if(IsTimeZoneModified) p += "Modified [TimeZone] = " + TimeZone + "\r\n";
				if(IsFailedPasswordAnswerAttemptCountModified) p += "Modified [FailedPasswordAnswerAttemptCount] = " + FailedPasswordAnswerAttemptCount + "\r\n";
				if(IsFailedPasswordAnswerAttemptWindowStartModified) p += "Modified [FailedPasswordAnswerAttemptWindowStart] = " + FailedPasswordAnswerAttemptWindowStart + "\r\n";
				if(IsFailedPasswordAttemptCountModified) p += "Modified [FailedPasswordAttemptCount] = " + FailedPasswordAttemptCount + "\r\n";
				if(IsFailedPasswordAttemptWindowStartModified) p += "Modified [FailedPasswordAttemptWindowStart] = " + FailedPasswordAttemptWindowStart + "\r\n";
				if(IsLastLoginDateModified) p += "Modified [LastLoginDate] = " + LastLoginDate + "\r\n";
				if(IsLastPasswordChangedDateModified) p += "Modified [LastPasswordChangedDate] = " + LastPasswordChangedDate + "\r\n";
				// Trim drops the CRLF after the last line, and also any trailing whitespace of the
				// last value.
				return p.Trim();
			}
		}

		/// <summary>
		/// Cached lazily: the first read with a null backing field computes it from Username and
		/// Status. Later changes to those columns do not refresh it. Assigning null clears the
		/// cache so the next read recomputes it. As a DataMember, the cached text travels with the
		/// JSON.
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
		/// ShowPathInfo is not read. The format is "Username (Status)" with both values trimmed;
		/// for example "ann " and " active" give "ann (active)". A null value is treated as
		/// empty.
		/// </summary>
		private string GetDistinctString(bool ShowPathInfo) {
			return string.Format("{0} ({1})", (this.Username ?? "").Trim(), (this.Status ?? "").Trim());
		}		

		/// <summary>
		/// Starts true. UpdateChanges overwrites it with whether any column differed,
		/// NormalizeValues can only raise it, and ShallowCopy clears it unless preserveState is
		/// set.
		/// </summary>
		[DataMember]
		public bool IsEntityChanged {
			get { return _isEntityChanged; }
			set { _isEntityChanged = value; }
		}

		/// <summary>
		/// ShallowCopy and MergeChanges do not carry it, so a ShallowCopy result starts as false.
		/// </summary>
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
		/// Leaves tracking off. Callers that want setters to raise flags must set StartAutoUpdating
		/// afterwards.
		/// </summary>
		public User() {

		}							

		/// <summary>
		/// Rebuilds the instance from the JSON bytes that GetObjectData stored under the "data"
		/// key.
		/// </summary>
		public User (	SerializationInfo info, StreamingContext context) {   
  		
  			DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(User));
  			MemoryStream ms = new MemoryStream();  			
  			// The cast assumes the "data" entry holds a byte array, as GetObjectData writes it.
  			byte[] data = (byte[])info.GetValue("data", typeof(byte[]));
  			ms.Write(data, 0, data.Length);
  			// Rewinds to the start, because ReadObject reads from the current position and the
  			// write left it at the end.
  			ms.Position = 0;
  			// The data-contract serializer creates t without running its constructors or field
  			// initializers, so t's values come only from the payload.
  			User t = ser.ReadObject(ms) as User;
  			// Clearing IsPersisted forces MergeChanges into its full-copy branch. With tracking
  			// off, the copied values raise no flags; the flags themselves are copied from t one by
  			// one.
  			IsPersisted = false; StartAutoUpdating = false;			        	
        	MergeChanges(t, this);
        	// Tracking is switched on only after the merge, so later edits on the rebuilt instance
        	// are recorded but the merge itself is not.
        	StartAutoUpdating = true;
		}

		/// <summary>
		/// Serializes a ShallowCopy with default arguments rather than this instance. The payload
		/// therefore has every modified flag and IsEntityChanged false, carries none of this
		/// instance's related records, and holds a DistinctString freshly computed from Username
		/// and Status.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context) {		    			

			DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(User));
			MemoryStream ms = new MemoryStream();  			
			ser.WriteObject(ms, ShallowCopy());
			// ToArray returns all written bytes regardless of the stream position, so no rewind is
			// needed here.
			info.AddValue("data", ms.ToArray(), typeof(byte[]));
		}

		#endregion

		#region Fields

		string _ID = null; 		                               	


		/// <summary>
		/// IsRequired makes JSON deserialization fail when the payload has no ID member. ID has no
		/// modified flag: UpdateChanges never compares it, and MergeChanges copies it only into a
		/// non-persisted target.
		/// </summary>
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


		string _Username = null; 		                               	


		/// <summary>
		/// One of two properties marked Key. Like ID it carries no flag, so changes are not
		/// tracked, UpdateChanges skips it, and only a full-copy merge changes it. The length and
		/// Required attributes are metadata for validators; the setter itself accepts any length
		/// and null.
		/// </summary>
		[DataMember(IsRequired=true)]
		[Required]
		[Editable(false)]
		[StringLength(128)]
		[Key]
		public string Username {
			get {
				return _Username;
			}
			set {
				if (_Username != value) {
					_Username = value;				
				}
				
			}			
		}


		string _Password = null; 		                               	
		bool _isPasswordModified = false;

		/// <summary>
		/// Required, so NormalizeValues turns a null here into an empty string without raising the
		/// flag.
		/// </summary>
		[DataMember(IsRequired=true)]
		[Required]
		[Editable(true)]
		[StringLength(128)]
		public string Password
		{
			get
			{
				return _Password;
			}
			set
			{
				// String inequality is ordinal and case-sensitive, and null differs from empty.
				// Assigning "Abc" over "abc", or "" over null, raises IsPasswordModified when
				// tracking is on.
				if (_Password != value)
				{
					_Password = value;
					if(StartAutoUpdating) IsPasswordModified = true;								
				}
				
			}
			
		}
		/// <summary>
		/// Writing a flag directly bypasses the value comparison. MergeChanges, UpdateChanges and
		/// ShallowCopy all set flags this way, so a flag can be true while the value equals the
		/// stored one.
		/// </summary>
		[DataMember]
		public bool IsPasswordModified
		{
			get
			{
				return _isPasswordModified;
			}
			set
			{
				_isPasswordModified = value;
			}
			
		}


		string _PasswordFormat = null; 		                               	
		bool _isPasswordFormatModified = false;

		/// <summary>
		/// Required like Password: NormalizeValues replaces a null with "" while tracking is off.
		/// </summary>
		[DataMember(IsRequired=true)]
		[Required]
		[Editable(true)]
		[StringLength(50)]
		public string PasswordFormat
		{
			get
			{
				return _PasswordFormat;
			}
			set
			{
				if (_PasswordFormat != value)
				{
					_PasswordFormat = value;
					if(StartAutoUpdating) IsPasswordFormatModified = true;								
				}
				
			}
			
		}
		[DataMember]
		public bool IsPasswordFormatModified
		{
			get
			{
				return _isPasswordFormatModified;
			}
			set
			{
				_isPasswordFormatModified = value;
			}
			
		}


		string _PasswordQuestion = null; 		                               	
		bool _isPasswordQuestionModified = false;

		/// <summary>
		/// Optional: NormalizeValues leaves a null here as null, and ToString prints it as the word
		/// null.
		/// </summary>
		[DataMember(IsRequired=false)]
		[Editable(true)]
		[StringLength(128)]
		public string PasswordQuestion
		{
			get
			{
				return _PasswordQuestion;
			}
			set
			{
				if (_PasswordQuestion != value)
				{
					_PasswordQuestion = value;
					if(StartAutoUpdating) IsPasswordQuestionModified = true;								
				}
				
			}
			
		}
		[DataMember]
		public bool IsPasswordQuestionModified
		{
			get
			{
				return _isPasswordQuestionModified;
			}
			set
			{
				_isPasswordQuestionModified = value;
			}
			
		}


		string _PasswordAnswer = null; 		                               	
		bool _isPasswordAnswerModified = false;

		/// <summary>
		/// Optional, with the same tracking rule as the other strings: only a real change with
		/// tracking on raises IsPasswordAnswerModified.
		/// </summary>
		[DataMember(IsRequired=false)]
		[Editable(true)]
		[StringLength(128)]
		public string PasswordAnswer
		{
			get
			{
				return _PasswordAnswer;
			}
			set
			{
				if (_PasswordAnswer != value)
				{
					_PasswordAnswer = value;
					if(StartAutoUpdating) IsPasswordAnswerModified = true;								
				}
				
			}
			
		}
		[DataMember]
		public bool IsPasswordAnswerModified
		{
			get
			{
				return _isPasswordAnswerModified;
			}
			set
			{
				_isPasswordAnswerModified = value;
			}
			
		}


		string _FirstName = null; 		                               	
		bool _isFirstNameModified = false;

		/// <summary>
		/// Optional. The 100-character limit is only an attribute; the setter stores longer text as
		/// given.
		/// </summary>
		[DataMember(IsRequired=false)]
		[Editable(true)]
		[StringLength(100)]
		public string FirstName
		{
			get
			{
				return _FirstName;
			}
			set
			{
				if (_FirstName != value)
				{
					_FirstName = value;
					if(StartAutoUpdating) IsFirstNameModified = true;								
				}
				
			}
			
		}
		[DataMember]
		public bool IsFirstNameModified
		{
			get
			{
				return _isFirstNameModified;
			}
			set
			{
				_isFirstNameModified = value;
			}
			
		}


		string _LastName = null; 		                               	
		bool _isLastNameModified = false;

		[DataMember(IsRequired=false)]
		[Editable(true)]
		[StringLength(100)]
		public string LastName
		{
			get
			{
				return _LastName;
			}
			set
			{
				if (_LastName != value)
				{
					_LastName = value;
					if(StartAutoUpdating) IsLastNameModified = true;								
				}
				
			}
			
		}
		[DataMember]
		public bool IsLastNameModified
		{
			get
			{
				return _isLastNameModified;
			}
			set
			{
				_isLastNameModified = value;
			}
			
		}


		/// <summary>
		/// Starts at DateTime.MinValue and has no flag. UpdateChanges never compares it,
		/// MergeChanges copies it only into a non-persisted target, and ShallowCopy always copies
		/// it.
		/// </summary>
		DateTime _CreateOn = DateTime.MinValue; 		                               	


		[DataMember(IsRequired=true)]
		[Required]
		[Editable(false)]
		public DateTime CreateOn {
			get {
				return _CreateOn;
			}
			set {
				if (_CreateOn != value) {
					_CreateOn = value;				
				}
				
			}			
		}


		bool _IsAnonymous = false; 		                               	
		bool _isIsAnonymousModified = false;

		/// <summary>
		/// A bool compares by value, so assigning the current value, such as false over the default
		/// false, raises no flag.
		/// </summary>
		[DataMember(IsRequired=true)]
		[Required]
		[Editable(true)]
		public bool IsAnonymous
		{
			get
			{
				return _IsAnonymous;
			}
			set
			{
				if (_IsAnonymous != value)
				{
					_IsAnonymous = value;
					if(StartAutoUpdating) IsIsAnonymousModified = true;								
				}
				
			}
			
		}
		[DataMember]
		public bool IsIsAnonymousModified
		{
			get
			{
				return _isIsAnonymousModified;
			}
			set
			{
				_isIsAnonymousModified = value;
			}
			
		}


		bool _IsApproved = false; 		                               	
		bool _isIsApprovedModified = false;

		/// <summary>
		/// Same rule as IsAnonymous; a flip from false to true with tracking on raises
		/// IsIsApprovedModified.
		/// </summary>
		[DataMember(IsRequired=true)]
		[Required]
		[Editable(true)]
		public bool IsApproved
		{
			get
			{
				return _IsApproved;
			}
			set
			{
				if (_IsApproved != value)
				{
					_IsApproved = value;
					if(StartAutoUpdating) IsIsApprovedModified = true;								
				}
				
			}
			
		}
		[DataMember]
		public bool IsIsApprovedModified
		{
			get
			{
				return _isIsApprovedModified;
			}
			set
			{
				_isIsApprovedModified = value;
			}
			
		}


		string _PasswordSalt = null; 		                               	
		bool _isPasswordSaltModified = false;

		/// <summary>
		/// Required: NormalizeValues replaces a null with "" without flagging it. When flagged, its
		/// value is written out in SignatureString like every other column.
		/// </summary>
		[DataMember(IsRequired=true)]
		[Required]
		[Editable(true)]
		[StringLength(128)]
		public string PasswordSalt
		{
			get
			{
				return _PasswordSalt;
			}
			set
			{
				if (_PasswordSalt != value)
				{
					_PasswordSalt = value;
					if(StartAutoUpdating) IsPasswordSaltModified = true;								
				}
				
			}
			
		}
		[DataMember]
		public bool IsPasswordSaltModified
		{
			get
			{
				return _isPasswordSaltModified;
			}
			set
			{
				_isPasswordSaltModified = value;
			}
			
		}


		string _Status = null; 		                               	
		bool _isStatusModified = false;

		/// <summary>
		/// Feeds DistinctString, but assigning it does not refresh a DistinctString that has
		/// already been computed. Required, so NormalizeValues defaults a null to "".
		/// </summary>
		[DataMember(IsRequired=true)]
		[Required]
		[Editable(true)]
		[StringLength(70)]
		public string Status
		{
			get
			{
				return _Status;
			}
			set
			{
				if (_Status != value)
				{
					_Status = value;
					if(StartAutoUpdating) IsStatusModified = true;								
				}
				
			}
			
		}
		[DataMember]
		public bool IsStatusModified
		{
			get
			{
				return _isStatusModified;
			}
			set
			{
				_isStatusModified = value;
			}
			
		}


		string _Email = null; 		                               	
		bool _isEmailModified = false;

		/// <summary>
		/// Optional string; NormalizeValues keeps a null, and SignatureString prints a flagged null
		/// as an empty value.
		/// </summary>
		[DataMember(IsRequired=false)]
		[Editable(true)]
		[StringLength(128)]
		public string Email
		{
			get
			{
				return _Email;
			}
			set
			{
				if (_Email != value)
				{
					_Email = value;
					if(StartAutoUpdating) IsEmailModified = true;								
				}
				
			}
			
		}
		[DataMember]
		public bool IsEmailModified
		{
			get
			{
				return _isEmailModified;
			}
			set
			{
				_isEmailModified = value;
			}
			
		}


		int? _TimeZone = null; 		                               	
		bool _isTimeZoneModified = false;

		/// <summary>
		/// Nullable comparison treats null as distinct from every number. Going from null to 0
		/// counts as a change and raises the flag, while null to null does not.
		/// </summary>
		[DataMember(IsRequired=false)]
		[Editable(true)]
		public int? TimeZone
		{
			get
			{
				return _TimeZone;
			}
			set
			{
				if (_TimeZone != value)
				{
					_TimeZone = value;
					if(StartAutoUpdating) IsTimeZoneModified = true;								
				}
				
			}
			
		}
		[DataMember]
		public bool IsTimeZoneModified
		{
			get
			{
				return _isTimeZoneModified;
			}
			set
			{
				_isTimeZoneModified = value;
			}
			
		}


		int? _FailedPasswordAnswerAttemptCount = null; 		                               	
		bool _isFailedPasswordAnswerAttemptCountModified = false;

		/// <summary>
		/// No range is enforced here; negative counts and null are stored as given.
		/// </summary>
		[DataMember(IsRequired=false)]
		[Editable(true)]
		public int? FailedPasswordAnswerAttemptCount
		{
			get
			{
				return _FailedPasswordAnswerAttemptCount;
			}
			set
			{
				if (_FailedPasswordAnswerAttemptCount != value)
				{
					_FailedPasswordAnswerAttemptCount = value;
					if(StartAutoUpdating) IsFailedPasswordAnswerAttemptCountModified = true;								
				}
				
			}
			
		}
		[DataMember]
		public bool IsFailedPasswordAnswerAttemptCountModified
		{
			get
			{
				return _isFailedPasswordAnswerAttemptCountModified;
			}
			set
			{
				_isFailedPasswordAnswerAttemptCountModified = value;
			}
			
		}


		DateTime? _FailedPasswordAnswerAttemptWindowStart = null; 		                               	
		bool _isFailedPasswordAnswerAttemptWindowStartModified = false;

		/// <summary>
		/// Nullable DateTime equality compares ticks only and ignores Kind. Assigning the same
		/// clock reading tagged with a different Kind counts as equal, so the old value and its
		/// Kind stay and no flag is raised.
		/// </summary>
		[DataMember(IsRequired=false)]
		[Editable(true)]
		public DateTime? FailedPasswordAnswerAttemptWindowStart
		{
			get
			{
				return _FailedPasswordAnswerAttemptWindowStart;
			}
			set
			{
				if (_FailedPasswordAnswerAttemptWindowStart != value)
				{
					_FailedPasswordAnswerAttemptWindowStart = value;
					if(StartAutoUpdating) IsFailedPasswordAnswerAttemptWindowStartModified = true;								
				}
				
			}
			
		}
		[DataMember]
		public bool IsFailedPasswordAnswerAttemptWindowStartModified
		{
			get
			{
				return _isFailedPasswordAnswerAttemptWindowStartModified;
			}
			set
			{
				_isFailedPasswordAnswerAttemptWindowStartModified = value;
			}
			
		}


		int? _FailedPasswordAttemptCount = null; 		                               	
		bool _isFailedPasswordAttemptCountModified = false;

		/// <summary>
		/// Same nullable-int rule as TimeZone: null to 0 is a change, null to null is not.
		/// </summary>
		[DataMember(IsRequired=false)]
		[Editable(true)]
		public int? FailedPasswordAttemptCount
		{
			get
			{
				return _FailedPasswordAttemptCount;
			}
			set
			{
				if (_FailedPasswordAttemptCount != value)
				{
					_FailedPasswordAttemptCount = value;
					if(StartAutoUpdating) IsFailedPasswordAttemptCountModified = true;								
				}
				
			}
			
		}
		[DataMember]
		public bool IsFailedPasswordAttemptCountModified
		{
			get
			{
				return _isFailedPasswordAttemptCountModified;
			}
			set
			{
				_isFailedPasswordAttemptCountModified = value;
			}
			
		}


		DateTime? _FailedPasswordAttemptWindowStart = null; 		                               	
		bool _isFailedPasswordAttemptWindowStartModified = false;

		/// <summary>
		/// Same tick-only comparison as FailedPasswordAnswerAttemptWindowStart.
		/// </summary>
		[DataMember(IsRequired=false)]
		[Editable(true)]
		public DateTime? FailedPasswordAttemptWindowStart
		{
			get
			{
				return _FailedPasswordAttemptWindowStart;
			}
			set
			{
				if (_FailedPasswordAttemptWindowStart != value)
				{
					_FailedPasswordAttemptWindowStart = value;
					if(StartAutoUpdating) IsFailedPasswordAttemptWindowStartModified = true;								
				}
				
			}
			
		}
		[DataMember]
		public bool IsFailedPasswordAttemptWindowStartModified
		{
			get
			{
				return _isFailedPasswordAttemptWindowStartModified;
			}
			set
			{
				_isFailedPasswordAttemptWindowStartModified = value;
			}
			
		}


		DateTime? _LastLoginDate = null; 		                               	
		bool _isLastLoginDateModified = false;

		/// <summary>
		/// Optional date; a null here is printed as the word null by ToString and as nothing by
		/// SignatureString.
		/// </summary>
		[DataMember(IsRequired=false)]
		[Editable(true)]
		public DateTime? LastLoginDate
		{
			get
			{
				return _LastLoginDate;
			}
			set
			{
				if (_LastLoginDate != value)
				{
					_LastLoginDate = value;
					if(StartAutoUpdating) IsLastLoginDateModified = true;								
				}
				
			}
			
		}
		[DataMember]
		public bool IsLastLoginDateModified
		{
			get
			{
				return _isLastLoginDateModified;
			}
			set
			{
				_isLastLoginDateModified = value;
			}
			
		}


		DateTime? _LastPasswordChangedDate = null; 		                               	
		bool _isLastPasswordChangedDateModified = false;

		/// <summary>
		/// Same nullable DateTime rule as the other dates: only a change in ticks or between null
		/// and a value raises the flag.
		/// </summary>
		[DataMember(IsRequired=false)]
		[Editable(true)]
		public DateTime? LastPasswordChangedDate
		{
			get
			{
				return _LastPasswordChangedDate;
			}
			set
			{
				if (_LastPasswordChangedDate != value)
				{
					_LastPasswordChangedDate = value;
					if(StartAutoUpdating) IsLastPasswordChangedDateModified = true;								
				}
				
			}
			
		}
		[DataMember]
		public bool IsLastPasswordChangedDateModified
		{
			get
			{
				return _isLastPasswordChangedDateModified;
			}
			set
			{
				_isLastPasswordChangedDateModified = value;
			}
			
		}

		#endregion

		#region Relations
		
		
		/// <summary>
		/// The getter creates an empty set on first read, so it never returns null. Assigning null
		/// only makes the next read create a fresh empty set.
		/// </summary>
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
		
		/// <summary>
		/// Not a DataMember, so JSON serialization omits it, and it stays null until assigned.
		/// </summary>
		IEnumerable<UserAppMember> _UserAppMemberEnum;
		public IEnumerable<UserAppMember> UserAppMemberEnum { get => _UserAppMemberEnum; set => _UserAppMemberEnum = value; }

		
		/// <summary>
		/// Serialized with the entity but not copied by ShallowCopy or MergeChanges, so it is null
		/// on a copy.
		/// </summary>
		UserAppMember[] _ChangedUserAppMembers;
		[DataMember]
		public UserAppMember[] ChangedUserAppMembers { get => _ChangedUserAppMembers; set => _ChangedUserAppMembers = value; }

		
		/// <summary>
		/// Same lazy creation as UserAppMembers: reading it never yields null.
		/// </summary>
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

		
		/// <summary>
		/// Like ChangedUserAppMembers, it is serialized but not copied, and may be null.
		/// </summary>
		UserProfile[] _ChangedUserProfiles;
		[DataMember]
		public UserProfile[] ChangedUserProfiles { get => _ChangedUserProfiles; set => _ChangedUserProfiles = value; }

		
		/// <summary>
		/// Lazily created on first read like the other relation sets.
		/// </summary>
		UsersInRoleSet _UsersInRoles = null;		
		[DataMember]
		public UsersInRoleSet UsersInRoles
		{
			get
			{
				if(_UsersInRoles == null)
					_UsersInRoles = new UsersInRoleSet();
				return _UsersInRoles;
			}
			set
			{
				_UsersInRoles = value;
			}
		}
		
		IEnumerable<UsersInRole> _UsersInRoleEnum;
		public IEnumerable<UsersInRole> UsersInRoleEnum { get => _UsersInRoleEnum; set => _UsersInRoleEnum = value; }

		
		UsersInRole[] _ChangedUsersInRoles;
		[DataMember]
		public UsersInRole[] ChangedUsersInRoles { get => _ChangedUsersInRoles; set => _ChangedUsersInRoles = value; }

		
		#endregion

		/// <summary>
		/// Matches on ID with ordinal, case-sensitive string equality. Two instances whose IDs are
		/// both null count as identical; a null other gives false.
		/// </summary>
		public bool IsEntityIdentical(User other) {
	
			if (other == null)
				return false;
		
			if (this.ID != other.ID)
				return false;
			
			return true;
		}
		
		/// <summary>
		/// Matches on Username alone with the same ordinal rule, ignoring ID. A record with a
		/// different ID but the same Username still matches.
		/// </summary>
		public bool IsEntityTheSame(User other) {
		
			if (other == null)
				return false;
				
			if ((this.Username != other.Username))
				return false;
			
			return true;
		}				


		#region Individual Merge

		/// <summary>
		/// Both arguments must be non-null, since their properties are read without checks. The
		/// branch depends only on the target's IsPersisted.
		/// </summary>
		public static void MergeChanges(User from, User to) {                    

			// For a persisted target, the target's own pending edits win. If to has Email "a@x"
			// flagged and from has Email "b@x" flagged, to keeps "a@x". If only from has it
			// flagged, to takes "b@x" and becomes flagged.
			if(to.IsPersisted) {
				if(from.IsPasswordModified && !to.IsPasswordModified) {
					// Setting the flag after the assignment makes it true even when the target's
					// tracking is off or the values were already equal.
					to.Password = from.Password;
					to.IsPasswordModified = true;
				}				
				if(from.IsPasswordFormatModified && !to.IsPasswordFormatModified) {
					to.PasswordFormat = from.PasswordFormat;
					to.IsPasswordFormatModified = true;
				}				
				if(from.IsPasswordQuestionModified && !to.IsPasswordQuestionModified) {
					to.PasswordQuestion = from.PasswordQuestion;
					to.IsPasswordQuestionModified = true;
				}				
				if(from.IsPasswordAnswerModified && !to.IsPasswordAnswerModified) {
					to.PasswordAnswer = from.PasswordAnswer;
					to.IsPasswordAnswerModified = true;
				}				
				if(from.IsFirstNameModified && !to.IsFirstNameModified) {
					to.FirstName = from.FirstName;
					to.IsFirstNameModified = true;
				}				
				if(from.IsLastNameModified && !to.IsLastNameModified) {
					to.LastName = from.LastName;
					to.IsLastNameModified = true;
				}				
				if(from.IsIsAnonymousModified && !to.IsIsAnonymousModified) {
					to.IsAnonymous = from.IsAnonymous;
					to.IsIsAnonymousModified = true;
				}				
				if(from.IsIsApprovedModified && !to.IsIsApprovedModified) {
					to.IsApproved = from.IsApproved;
					to.IsIsApprovedModified = true;
				}				
				if(from.IsPasswordSaltModified && !to.IsPasswordSaltModified) {
					to.PasswordSalt = from.PasswordSalt;
					to.IsPasswordSaltModified = true;
				}				
				if(from.IsStatusModified && !to.IsStatusModified) {
					to.Status = from.Status;
					to.IsStatusModified = true;
				}				
				if(from.IsEmailModified && !to.IsEmailModified) {
					to.Email = from.Email;
					to.IsEmailModified = true;
				}				
				if(from.IsTimeZoneModified && !to.IsTimeZoneModified) {
					to.TimeZone = from.TimeZone;
					to.IsTimeZoneModified = true;
				}				
				if(from.IsFailedPasswordAnswerAttemptCountModified && !to.IsFailedPasswordAnswerAttemptCountModified) {
					to.FailedPasswordAnswerAttemptCount = from.FailedPasswordAnswerAttemptCount;
					to.IsFailedPasswordAnswerAttemptCountModified = true;
				}				
				if(from.IsFailedPasswordAnswerAttemptWindowStartModified && !to.IsFailedPasswordAnswerAttemptWindowStartModified) {
					to.FailedPasswordAnswerAttemptWindowStart = from.FailedPasswordAnswerAttemptWindowStart;
					to.IsFailedPasswordAnswerAttemptWindowStartModified = true;
				}				
				if(from.IsFailedPasswordAttemptCountModified && !to.IsFailedPasswordAttemptCountModified) {
					to.FailedPasswordAttemptCount = from.FailedPasswordAttemptCount;
					to.IsFailedPasswordAttemptCountModified = true;
				}				
				if(from.IsFailedPasswordAttemptWindowStartModified && !to.IsFailedPasswordAttemptWindowStartModified) {
					to.FailedPasswordAttemptWindowStart = from.FailedPasswordAttemptWindowStart;
					to.IsFailedPasswordAttemptWindowStartModified = true;
				}				
				if(from.IsLastLoginDateModified && !to.IsLastLoginDateModified) {
					to.LastLoginDate = from.LastLoginDate;
					to.IsLastLoginDateModified = true;
				}				
				if(from.IsLastPasswordChangedDateModified && !to.IsLastPasswordChangedDateModified) {
					to.LastPasswordChangedDate = from.LastPasswordChangedDate;
					to.IsLastPasswordChangedDateModified = true;
				}				
			} else {
				// For a non-persisted target, every column and flag is overwritten from the
				// source, including ID, Username and CreateOn. IsPersisted is copied first, but
				// the branch is already chosen, so the full copy still completes.
				to.IsPersisted = from.IsPersisted;            

				to.ID = from.ID;            
				to.Username = from.Username;            
				to.Password = from.Password;            
				// Any flag the setter just raised on a tracking target is overwritten here, so
				// each flag ends equal to the source's.
				to.IsPasswordModified = from.IsPasswordModified; 
				to.PasswordFormat = from.PasswordFormat;            
				to.IsPasswordFormatModified = from.IsPasswordFormatModified; 
				to.PasswordQuestion = from.PasswordQuestion;            
				to.IsPasswordQuestionModified = from.IsPasswordQuestionModified; 
				to.PasswordAnswer = from.PasswordAnswer;            
				to.IsPasswordAnswerModified = from.IsPasswordAnswerModified; 
				to.FirstName = from.FirstName;            
				to.IsFirstNameModified = from.IsFirstNameModified; 
				to.LastName = from.LastName;            
				to.IsLastNameModified = from.IsLastNameModified; 
				to.CreateOn = from.CreateOn;                        
				to.IsAnonymous = from.IsAnonymous;            
				to.IsIsAnonymousModified = from.IsIsAnonymousModified; 
				to.IsApproved = from.IsApproved;            
				to.IsIsApprovedModified = from.IsIsApprovedModified; 
				to.PasswordSalt = from.PasswordSalt;            
				to.IsPasswordSaltModified = from.IsPasswordSaltModified; 
				to.Status = from.Status;            
				to.IsStatusModified = from.IsStatusModified; 
				to.Email = from.Email;            
				to.IsEmailModified = from.IsEmailModified; 
				to.TimeZone = from.TimeZone;            
				to.IsTimeZoneModified = from.IsTimeZoneModified; 
				to.FailedPasswordAnswerAttemptCount = from.FailedPasswordAnswerAttemptCount;            
				to.IsFailedPasswordAnswerAttemptCountModified = from.IsFailedPasswordAnswerAttemptCountModified; 
				to.FailedPasswordAnswerAttemptWindowStart = from.FailedPasswordAnswerAttemptWindowStart;            
				to.IsFailedPasswordAnswerAttemptWindowStartModified = from.IsFailedPasswordAnswerAttemptWindowStartModified; 
				to.FailedPasswordAttemptCount = from.FailedPasswordAttemptCount;            
				to.IsFailedPasswordAttemptCountModified = from.IsFailedPasswordAttemptCountModified; 
				to.FailedPasswordAttemptWindowStart = from.FailedPasswordAttemptWindowStart;            
				to.IsFailedPasswordAttemptWindowStartModified = from.IsFailedPasswordAttemptWindowStartModified; 
				to.LastLoginDate = from.LastLoginDate;            
				to.IsLastLoginDateModified = from.IsLastLoginDateModified; 
				to.LastPasswordChangedDate = from.LastPasswordChangedDate;            
				to.IsLastPasswordChangedDateModified = from.IsLastPasswordChangedDateModified; 
			}
			
		}
		#endregion
		
		/// <summary>
		/// Copies every editable column of newdata that differs from this one, raising its flag
		/// directly, and counts the differences. ID, Username and CreateOn are not compared. Flags
		/// already set stay set, even for columns that now match.
		/// </summary>
		public void UpdateChanges(User newdata)
		{			                        			
			int changeCount = 0;                        

			if(this.Password != newdata.Password) {
				// With tracking on, the setter already raises the flag; the explicit set below
				// makes the flag true with tracking off as well.
				this.Password = newdata.Password;
				this.IsPasswordModified = true;
				changeCount ++;
			}			
			if(this.PasswordFormat != newdata.PasswordFormat) {
				this.PasswordFormat = newdata.PasswordFormat;
				this.IsPasswordFormatModified = true;
				changeCount ++;
			}			
			if(this.PasswordQuestion != newdata.PasswordQuestion) {
				this.PasswordQuestion = newdata.PasswordQuestion;
				this.IsPasswordQuestionModified = true;
				changeCount ++;
			}			
			if(this.PasswordAnswer != newdata.PasswordAnswer) {
				this.PasswordAnswer = newdata.PasswordAnswer;
				this.IsPasswordAnswerModified = true;
				changeCount ++;
			}			
			if(this.FirstName != newdata.FirstName) {
				this.FirstName = newdata.FirstName;
				this.IsFirstNameModified = true;
				changeCount ++;
			}			
			if(this.LastName != newdata.LastName) {
				this.LastName = newdata.LastName;
				this.IsLastNameModified = true;
				changeCount ++;
			}			
			if(this.IsAnonymous != newdata.IsAnonymous) {
				this.IsAnonymous = newdata.IsAnonymous;
				this.IsIsAnonymousModified = true;
				changeCount ++;
			}			
			if(this.IsApproved != newdata.IsApproved) {
				this.IsApproved = newdata.IsApproved;
				this.IsIsApprovedModified = true;
				changeCount ++;
			}			
			if(this.PasswordSalt != newdata.PasswordSalt) {
				this.PasswordSalt = newdata.PasswordSalt;
				this.IsPasswordSaltModified = true;
				changeCount ++;
			}			
			if(this.Status != newdata.Status) {
				this.Status = newdata.Status;
				this.IsStatusModified = true;
				changeCount ++;
			}			
			if(this.Email != newdata.Email) {
				this.Email = newdata.Email;
				this.IsEmailModified = true;
				changeCount ++;
			}			
			if(this.TimeZone != newdata.TimeZone) {
				this.TimeZone = newdata.TimeZone;
				this.IsTimeZoneModified = true;
				changeCount ++;
			}			
			if(this.FailedPasswordAnswerAttemptCount != newdata.FailedPasswordAnswerAttemptCount) {
				this.FailedPasswordAnswerAttemptCount = newdata.FailedPasswordAnswerAttemptCount;
				this.IsFailedPasswordAnswerAttemptCountModified = true;
				changeCount ++;
			}			
			if(this.FailedPasswordAnswerAttemptWindowStart != newdata.FailedPasswordAnswerAttemptWindowStart) {
				this.FailedPasswordAnswerAttemptWindowStart = newdata.FailedPasswordAnswerAttemptWindowStart;
				this.IsFailedPasswordAnswerAttemptWindowStartModified = true;
				changeCount ++;
			}			
			if(this.FailedPasswordAttemptCount != newdata.FailedPasswordAttemptCount) {
				this.FailedPasswordAttemptCount = newdata.FailedPasswordAttemptCount;
				this.IsFailedPasswordAttemptCountModified = true;
				changeCount ++;
			}			
			if(this.FailedPasswordAttemptWindowStart != newdata.FailedPasswordAttemptWindowStart) {
				this.FailedPasswordAttemptWindowStart = newdata.FailedPasswordAttemptWindowStart;
				this.IsFailedPasswordAttemptWindowStartModified = true;
				changeCount ++;
			}			
			if(this.LastLoginDate != newdata.LastLoginDate) {
				this.LastLoginDate = newdata.LastLoginDate;
				this.IsLastLoginDateModified = true;
				changeCount ++;
			}			
			if(this.LastPasswordChangedDate != newdata.LastPasswordChangedDate) {
				this.LastPasswordChangedDate = newdata.LastPasswordChangedDate;
				this.IsLastPasswordChangedDateModified = true;
				changeCount ++;
			}

			// Overwrites rather than raises: if nothing differs, IsEntityChanged becomes false
			// even when earlier flags remain set. For example, newdata differing only in Email
			// gives a count of 1 and true.
			IsEntityChanged = changeCount > 0;
		}

		public void NormalizeValues()
		{			                        			
			// Tracking is turned off so that replacing nulls with empty strings does not raise
			// flags.
			StartAutoUpdating = false;
                                    
			// Only the five required string columns are defaulted. Optional strings, nullable
			// numbers and dates keep their nulls.
			if(this.Username == null) this.Username = "";                                
			if(this.Password == null) this.Password = "";                                
			if(this.PasswordFormat == null) this.PasswordFormat = "";                                
			if(this.PasswordSalt == null) this.PasswordSalt = "";                                
			if(this.Status == null) this.Status = "";                        
			// Only raises IsEntityChanged: when it is already true it stays true, otherwise it
			// becomes true if any column flag is set.
			if(!IsEntityChanged) IsEntityChanged = (IsPasswordModified || IsPasswordFormatModified || IsPasswordQuestionModified || IsPasswordAnswerModified || IsFirstNameModified || IsLastNameModified || IsIsAnonymousModified || IsIsApprovedModified || IsPasswordSaltModified || IsStatusModified || IsEmailModified || IsTimeZoneModified || IsFailedPasswordAnswerAttemptCountModified || IsFailedPasswordAnswerAttemptWindowStartModified || IsFailedPasswordAttemptCountModified || IsFailedPasswordAttemptWindowStartModified || IsLastLoginDateModified || IsLastPasswordChangedDateModified);			
			// Tracking is switched on at the end even if it was off before the call.
			StartAutoUpdating = true;
		}

		/// <summary>
		/// Interface callers get a copy without relation data and choose only whether flags are
		/// kept.
		/// </summary>
		IDbEntity IDbEntity.ShallowCopy(bool preserveState) {
			return ShallowCopy(false, preserveState); // dont copy relations		                        
		}

		/// <summary>
		/// Returns a new User with the same column values and IsPersisted. Flags and
		/// IsEntityChanged are copied when preserveState is true and cleared otherwise. Relation
		/// sets, IsDeleted, UpdateIndex and IsOperationHandled are not copied, so the copy has
		/// their defaults.
		/// </summary>
		public User ShallowCopy(bool allData = false, bool preserveState = false, bool checkLoadState = false) {
			User t = new User();
			// Tracking is off while values are assigned, so the copy raises no flags of its own;
			// only the explicit flag lines decide them.
			t.StartAutoUpdating = false;                            

			t.ID = this.ID;                                
			t.Username = this.Username;                                
			t.Password = this.Password;                
			if(preserveState) t.IsPasswordModified = this.IsPasswordModified;
			else t.IsPasswordModified = false;				
			t.PasswordFormat = this.PasswordFormat;                
			if(preserveState) t.IsPasswordFormatModified = this.IsPasswordFormatModified;
			else t.IsPasswordFormatModified = false;				
			t.PasswordQuestion = this.PasswordQuestion;                
			if(preserveState) t.IsPasswordQuestionModified = this.IsPasswordQuestionModified;
			else t.IsPasswordQuestionModified = false;				
			t.PasswordAnswer = this.PasswordAnswer;                
			if(preserveState) t.IsPasswordAnswerModified = this.IsPasswordAnswerModified;
			else t.IsPasswordAnswerModified = false;				
			t.FirstName = this.FirstName;                
			if(preserveState) t.IsFirstNameModified = this.IsFirstNameModified;
			else t.IsFirstNameModified = false;				
			t.LastName = this.LastName;                
			if(preserveState) t.IsLastNameModified = this.IsLastNameModified;
			else t.IsLastNameModified = false;				
			t.CreateOn = this.CreateOn;                                
			t.IsAnonymous = this.IsAnonymous;                
			if(preserveState) t.IsIsAnonymousModified = this.IsIsAnonymousModified;
			else t.IsIsAnonymousModified = false;				
			t.IsApproved = this.IsApproved;                
			if(preserveState) t.IsIsApprovedModified = this.IsIsApprovedModified;
			else t.IsIsApprovedModified = false;				
			t.PasswordSalt = this.PasswordSalt;                
			if(preserveState) t.IsPasswordSaltModified = this.IsPasswordSaltModified;
			else t.IsPasswordSaltModified = false;				
			t.Status = this.Status;                
			if(preserveState) t.IsStatusModified = this.IsStatusModified;
			else t.IsStatusModified = false;				
			t.Email = this.Email;                
			if(preserveState) t.IsEmailModified = this.IsEmailModified;
			else t.IsEmailModified = false;				
			t.TimeZone = this.TimeZone;                
			if(preserveState) t.IsTimeZoneModified = this.IsTimeZoneModified;
			else t.IsTimeZoneModified = false;				
			t.FailedPasswordAnswerAttemptCount = this.FailedPasswordAnswerAttemptCount;                
			if(preserveState) t.IsFailedPasswordAnswerAttemptCountModified = this.IsFailedPasswordAnswerAttemptCountModified;
			else t.IsFailedPasswordAnswerAttemptCountModified = false;				
			t.FailedPasswordAnswerAttemptWindowStart = this.FailedPasswordAnswerAttemptWindowStart;                
			if(preserveState) t.IsFailedPasswordAnswerAttemptWindowStartModified = this.IsFailedPasswordAnswerAttemptWindowStartModified;
			else t.IsFailedPasswordAnswerAttemptWindowStartModified = false;				
			t.FailedPasswordAttemptCount = this.FailedPasswordAttemptCount;                
			if(preserveState) t.IsFailedPasswordAttemptCountModified = this.IsFailedPasswordAttemptCountModified;
			else t.IsFailedPasswordAttemptCountModified = false;				
			t.FailedPasswordAttemptWindowStart = this.FailedPasswordAttemptWindowStart;                
			if(preserveState) t.IsFailedPasswordAttemptWindowStartModified = this.IsFailedPasswordAttemptWindowStartModified;
			else t.IsFailedPasswordAttemptWindowStartModified = false;				
			t.LastLoginDate = this.LastLoginDate;                
			if(preserveState) t.IsLastLoginDateModified = this.IsLastLoginDateModified;
			else t.IsLastLoginDateModified = false;				
			t.LastPasswordChangedDate = this.LastPasswordChangedDate;                
			if(preserveState) t.IsLastPasswordChangedDateModified = this.IsLastPasswordChangedDateModified;
			else t.IsLastPasswordChangedDateModified = false;				
			// DistinctString is computed from this record's Username and Status. A null value
			// is treated as empty.
			t.DistinctString = GetDistinctString(true);				
			
			// Copied regardless of preserveState, so a copy of a loaded record still merges as
			// persisted.
			t.IsPersisted = this.IsPersisted;			
			if(preserveState) t.IsEntityChanged = this.IsEntityChanged;
			else t.IsEntityChanged = false;
			// Returned with tracking on, so edits to the copy are recorded.
			t.StartAutoUpdating = true;
			
			return t;
		
		}
		
		/// <summary>
		/// Dumps every column on its own CRLF-separated line after a banner, tagging each editable
		/// column "(modified)" or "(unchanged)" from its flag. Optional columns print the word null
		/// when unset. Null values of ID, Username, Password, PasswordFormat, PasswordSalt and
		/// Status print as empty quotes, because string concatenation turns null into nothing.
		/// </summary>
		public override string ToString() {
			StringBuilder p = new StringBuilder();
			p.Append("\r\n----===== [[User]] =====----\r\n  ID = '" + this.ID  + "'\r\n" +
				"  Username = '" + this.Username  + "'"); p.Append(" (natural id)");
			p.Append("\r\n  Password = '" + this.Password + "'");
			if(IsPasswordModified) p.Append(" (modified)"); else p.Append(" (unchanged)");
			p.Append("\r\n  PasswordFormat = '" + this.PasswordFormat + "'");
			if(IsPasswordFormatModified) p.Append(" (modified)"); else p.Append(" (unchanged)");
			p.Append("\r\n  PasswordQuestion = '" + (this.PasswordQuestion != null ? this.PasswordQuestion : "null") + "'");
			if(IsPasswordQuestionModified) p.Append(" (modified)"); else p.Append(" (unchanged)");
			p.Append("\r\n  PasswordAnswer = '" + (this.PasswordAnswer != null ? this.PasswordAnswer : "null") + "'");
			if(IsPasswordAnswerModified) p.Append(" (modified)"); else p.Append(" (unchanged)");
			p.Append("\r\n  FirstName = '" + (this.FirstName != null ? this.FirstName : "null") + "'");
			if(IsFirstNameModified) p.Append(" (modified)"); else p.Append(" (unchanged)");
			p.Append("\r\n  LastName = '" + (this.LastName != null ? this.LastName : "null") + "'");
			if(IsLastNameModified) p.Append(" (modified)"); else p.Append(" (unchanged)");
			// CreateOn has no flag and gets no tag. Dates use the default DateTime text of the
			// current culture.
			p.Append("\r\n  CreateOn = " + this.CreateOn + 
				"\r\n  IsAnonymous = " + this.IsAnonymous);
			if(IsIsAnonymousModified) p.Append(" (modified)"); else p.Append(" (unchanged)");
			p.Append("\r\n  IsApproved = " + this.IsApproved);
			if(IsIsApprovedModified) p.Append(" (modified)"); else p.Append(" (unchanged)");
			p.Append("\r\n  PasswordSalt = '" + this.PasswordSalt + "'");
			if(IsPasswordSaltModified) p.Append(" (modified)"); else p.Append(" (unchanged)");
			p.Append("\r\n  Status = '" + this.Status + "'");
			if(IsStatusModified) p.Append(" (modified)"); else p.Append(" (unchanged)");
			p.Append("\r\n  Email = '" + (this.Email != null ? this.Email : "null") + "'");
			if(IsEmailModified) p.Append(" (modified)"); else p.Append(" (unchanged)");
			// Nullable values are formatted only when present; otherwise the word null is written,
			// without quotes for numbers and dates.
			p.Append("\r\n  TimeZone = " + (this.TimeZone != null ? this.TimeZone.ToString() : "null"));
			if(IsTimeZoneModified) p.Append(" (modified)"); else p.Append(" (unchanged)");
			p.Append("\r\n  FailedPasswordAnswerAttemptCount = " + (this.FailedPasswordAnswerAttemptCount != null ? this.FailedPasswordAnswerAttemptCount.ToString() : "null"));
			if(IsFailedPasswordAnswerAttemptCountModified) p.Append(" (modified)"); else p.Append(" (unchanged)");
			p.Append("\r\n  FailedPasswordAnswerAttemptWindowStart = " + (this.FailedPasswordAnswerAttemptWindowStart != null ? this.FailedPasswordAnswerAttemptWindowStart.ToString() : "null"));
			if(IsFailedPasswordAnswerAttemptWindowStartModified) p.Append(" (modified)"); else p.Append(" (unchanged)");
			p.Append("\r\n  FailedPasswordAttemptCount = " + (this.FailedPasswordAttemptCount != null ? this.FailedPasswordAttemptCount.ToString() : "null"));
			if(IsFailedPasswordAttemptCountModified) p.Append(" (modified)"); else p.Append(" (unchanged)");
			p.Append("\r\n  FailedPasswordAttemptWindowStart = " + (this.FailedPasswordAttemptWindowStart != null ? this.FailedPasswordAttemptWindowStart.ToString() : "null"));
			if(IsFailedPasswordAttemptWindowStartModified) p.Append(" (modified)"); else p.Append(" (unchanged)");
			p.Append("\r\n  LastLoginDate = " + (this.LastLoginDate != null ? this.LastLoginDate.ToString() : "null"));
			if(IsLastLoginDateModified) p.Append(" (modified)"); else p.Append(" (unchanged)");
			p.Append("\r\n  LastPasswordChangedDate = " + (this.LastPasswordChangedDate != null ? this.LastPasswordChangedDate.ToString() : "null"));
			if(IsLastPasswordChangedDateModified) p.Append(" (modified)"); else p.Append(" (unchanged)");
			// Ends with a CRLF, unlike SignatureString, which trims its last one.
			p.Append("\r\n");
			return p.ToString();                       
		}
	}
}
