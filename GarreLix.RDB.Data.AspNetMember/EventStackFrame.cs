/*
 * Holds one stack-frame record tied to an event, keyed by the pair ID and EventID, with validation
 * and data-contract attributes for storage and transfer. Binary serialization goes through JSON.
 * GetObjectData writes a ShallowCopy as data-contract JSON bytes under "data", and the
 * serialization constructor reads them back and copies the fields in through MergeChanges.
 * ShallowCopy and NormalizeValues switch StartAutoUpdating off while they set fields and back on
 * when they finish. The related EventLocation is loaded lazily through delegates that the caller
 * supplies.
 */
#pragma warning disable 1591
namespace GarreLix.RDB.Data.AspNetMember {
	using System;
	using System.Text;
	using System.IO;
	using System.ComponentModel.DataAnnotations;
	using System.Runtime.Serialization;
	using System.Runtime.Serialization.Json;

	[Serializable]
	[DataContract]
	public class EventStackFrame : IDbEntity
	{

        /// <summary>
        /// Joins EventID and ID with a colon, so EventID "E7" and ID 3 give "E7:3", and a null
        /// EventID gives ":3".
        /// </summary>
        public string CacheKey { get { return EventID + ":" + ID.ToString(); } }
        [DataMember]
        public bool IsPersisted { get { return _isPersisted; } set { _isPersisted = value; } }
        private bool _isPersisted = false;
        public bool IsOperationHandled = false;
        public bool StartAutoUpdating { get { return _startAutoUpdating; } set { _startAutoUpdating = value; } }
        private bool _startAutoUpdating = false;
        [DataMember]
        public int UpdateIndex { get { return _updateIndex; } set { _updateIndex = value; } }
        private int _updateIndex = -1;
        public string SignatureString
        {
            get
            {
                // Puts ID and EventID on separate lines, and Trim drops the trailing line break,
                // so ID 3 and EventID "E7" give "ID = 3\r\nEventID = E7".
                string res = "";
                res += "ID = " + ID + "\r\n";
                res += "EventID = " + EventID + "\r\n";
                return res.Trim();
            }
        }

        [DataMember]
        public string DistinctString { 
            get { 
                // The value is computed on first read and then cached, so later changes to ID or
                // EventID do not show up until something assigns it again; ShallowCopy always
                // assigns a freshly computed value.
                if (_distinctString == null) _distinctString = GetDistinctString(true);
                return _distinctString; 
            } 
            set { _distinctString = value; } 
        }
        private string _distinctString = null;
        
        /// <summary>
        /// For ID 3 and EventID " E7 " this returns "ID = 3, EventID = E7".
        /// </summary>
        private string GetDistinctString(bool ShowPathInfo) {
            // A null EventID is treated as empty, as in SignatureString.
            return string.Format("ID = {0}, EventID = {1}", ID, (EventID ?? "").Trim());
        }
        
        [DataMember]
        public bool IsEntityChanged { get { return _isEntityChanged; } set { _isEntityChanged = value; } }
        /// <summary>
        /// New instances start out marked as changed; ShallowCopy resets this to false unless
        /// preserveState is passed.
        /// </summary>
        private bool _isEntityChanged = true;

        [DataMember]
        public bool IsDeleted { get { return _isDeleted; } set { _isDeleted = value; } }       
        private bool _isDeleted = false;
        
        public EventStackFrame() { }
        /// <summary>
        /// Reads the JSON bytes that GetObjectData stored under "data", deserializes them into a
        /// temporary frame, then copies that frame's fields into this instance. IsPersisted is
        /// cleared first because MergeChanges copies nothing into a target that is already
        /// persisted; after the merge, IsPersisted holds the value from the payload.
        /// </summary>
        public EventStackFrame(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(GarreLix.RDB.Data.AspNetMember.EventStackFrame));
            MemoryStream ms = new MemoryStream();
            byte[] bs = (byte[])info.GetValue("data", typeof(byte[]));
            ms.Write(bs, 0, bs.Length);
            ms.Position = 0;
            GarreLix.RDB.Data.AspNetMember.EventStackFrame temp = serializer.ReadObject(ms) as GarreLix.RDB.Data.AspNetMember.EventStackFrame;
            IsPersisted = false;
            StartAutoUpdating = false;
            // StartAutoUpdating stays off for the whole copy and is switched on only once every
            // field is set.
            MergeChanges(temp, this);
            StartAutoUpdating = true;
        }
        /// <summary>
        /// Serializes a shallow copy rather than this instance, so the payload has IsEntityChanged
        /// reset to false and a fresh DistinctString. The copy has no EventLocation reference and
        /// no loader delegates, so no related data is loaded or written.
        /// </summary>
        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(GarreLix.RDB.Data.AspNetMember.EventStackFrame));
            MemoryStream ms = new MemoryStream();
            serializer.WriteObject(ms, ShallowCopy());
            info.AddValue("data", ms.ToArray(), typeof(byte[]));
        }
        
        #region %%% ID %%% 

    	private  int _ID = 0;
    	/// <summary>
    	/// ID and EventID are both marked Key and together identify a frame; like the other
    	/// setters, this one assigns only when the value differs.
    	/// </summary>
    	[Required()]
    	[DataMember(IsRequired=true), Key, Editable(false)]
    	public int ID 
    	{ 
    		get { return _ID; }
    		set 
    		{ 
    			if(!_ID.Equals(value)) 
    			{ 
    				_ID = value; 
    			} 
    		} 
    	} 
    	#endregion %%% ID %%% 

        #region %%% EventID %%% 

    	private  string _EventID = null;
    	[Editable(false)]
    	[DataMember(IsRequired=true), Key]
    	public string EventID 
    	{ 
    		get { return _EventID; }
    		set 
    		{ 
    			if(_EventID != value) 
    			{ 
    				_EventID = value; 
    			} 
    		} 
    	} 
    	#endregion %%% EventID %%% 

        #region %%% ClassName_ %%% 

    	private  string _ClassName_ = null;
    	/// <summary>
    	/// ClassName_ and MethodInfo are required, and NormalizeValues replaces a null with an
    	/// empty string for these two fields only.
    	/// </summary>
    	[Required(), Editable(false), StringLength(150)]
    	[DataMember(IsRequired=true)]
    	public string ClassName_ 
    	{ 
    		get { return _ClassName_; }
    		set 
    		{ 
    			if(_ClassName_ != value) 
    			{ 
    				_ClassName_ = value; 
    			} 
    		} 
    	} 
    	#endregion %%% ClassName_ %%% 

        #region %%% MethodInfo %%% 

    	private  string _MethodInfo = null;
    	[Required(), Editable(false), StringLength(220)]
    	[DataMember(IsRequired=true)]
    	public string MethodInfo 
    	{ 
    		get { return _MethodInfo; }
    		set 
    		{ 
    			if(_MethodInfo != value) 
    			{ 
    				_MethodInfo = value; 
    			} 
    		} 
    	} 
    	#endregion %%% MethodInfo %%% 

        #region %%% FileName_ %%% 

    	/// <summary>
    	/// FileName_, FullInfo and LineNumber are optional and may stay null; ToString prints a
    	/// null in any of them as 'null'.
    	/// </summary>
    	private  string _FileName_ = null;
    	[Editable(false), StringLength(220)]
    	[DataMember(IsRequired=false)]
    	public string FileName_ 
    	{ 
    		get { return _FileName_; }
    		set 
    		{ 
    			if(_FileName_ != value) 
    			{ 
    				_FileName_ = value; 
    			} 
    		} 
    	} 
    	#endregion %%% FileName_ %%% 

        #region %%% FullInfo %%% 

    	private  string _FullInfo = null;
    	[Editable(false), StringLength(1500)]
    	[DataMember(IsRequired=false)]
    	public string FullInfo 
    	{ 
    		get { return _FullInfo; }
    		set 
    		{ 
    			if(_FullInfo != value) 
    			{ 
    				_FullInfo = value; 
    			} 
    		} 
    	} 
    	#endregion %%% FullInfo %%% 

        #region %%% LineNumber %%% 

    	/// <summary>
    	/// The frame's line number is stored as text, limited to 50 characters by its attribute.
    	/// </summary>
    	private  string _LineNumber = null;
    	[Editable(false), StringLength(50)]
    	[DataMember(IsRequired=false)]
    	public string LineNumber 
    	{ 
    		get { return _LineNumber; }
    		set 
    		{ 
    			if(_LineNumber != value) 
    			{ 
    				_LineNumber = value; 
    			} 
    		} 
    	} 
    	#endregion %%% LineNumber %%% 
        #region --- {{{ Class References }}} ---

        /// <summary>
        /// On read, when the field is null and AutoLoadEventLocationRef is set, the getter calls
        /// that delegate and caches the result; a null result leaves the field null, so the next
        /// read calls the delegate again.
        /// </summary>
        private EventLocation _EventLocationRef = null;
        [DataMember]
        public EventLocation EventLocationRef
        {
            get
            {
                if (_EventLocationRef == null && AutoLoadEventLocationRef != null) _EventLocationRef = AutoLoadEventLocationRef();
                return _EventLocationRef;
            }
            set
            {
                _EventLocationRef = value;
            }
        }
        /// <summary>
        /// Only LoadEventLocationRef calls DelLoadEventLocationRef, for explicit loading, while the
        /// property getter uses AutoLoadEventLocationRef.
        /// </summary>
        public Func<EventLocation> DelLoadEventLocationRef = null;
        public Func<EventLocation> AutoLoadEventLocationRef = null;

        /// <summary>
        /// Returns at once when a reference is already present, so an assigned or already loaded
        /// EventLocation is never replaced.
        /// </summary>
        public void LoadEventLocationRef()
        {
            if (_EventLocationRef != null) return;
            if (DelLoadEventLocationRef != null) _EventLocationRef = DelLoadEventLocationRef();
        }


#endregion

        #region --- {{{ Compare }}} ---

        /// <summary>
        /// Both comparisons check only the key pair, using string equality for EventID; all other
        /// fields are ignored, and a null argument gives false.
        /// </summary>
        public bool IsEntityIdentical(EventStackFrame other)
        {
            if (other == null)
                return false;
            if (this.ID != other.ID) return false;
            if (this.EventID != other.EventID) return false;
            return true;
        }

#region ChildEntityTypeMethod IsEntityTheSame...

        public bool IsEntityTheSame(EventStackFrame other)
        {
            if (other == null)
                return false;
            return this.ID == other.ID && this.EventID == other.EventID;
        }
#endregion ChildEntityTypeMethod IsEntityTheSame...

        #endregion --- {{{ Compare }}} ---

        #region --- {{{ UpdateObject }}} ---

        /// <summary>
        /// Copies IsPersisted and every key and data field, but only when the target is not
        /// persisted; a persisted target is left untouched. IsEntityChanged, IsDeleted and the
        /// cached DistinctString are not copied.
        /// </summary>
        public static void MergeChanges(EventStackFrame from, EventStackFrame to)
        {
            if (to.IsPersisted)
                return;
            to.IsPersisted = from.IsPersisted;
            to.ID = from.ID;
            to.EventID = from.EventID;
            to.ClassName_ = from.ClassName_;
            to.MethodInfo = from.MethodInfo;
            to.FileName_ = from.FileName_;
            to.FullInfo = from.FullInfo;
            to.LineNumber = from.LineNumber;
        }
        public void UpdateChanges(EventStackFrame newdata)
        {
            int LocalCount = 0;
            IsEntityChanged = LocalCount > 0;
        }

        #endregion --- {{{ UpdateObject }}} ---

        #region --- {{{ NormalizeValues }}} ---

        /// <summary>
        /// Switches StartAutoUpdating off while it fills null ClassName_ and MethodInfo with empty
        /// strings; the flag ends up true even if it was false before the call.
        /// </summary>
        public void NormalizeValues()
        {
            StartAutoUpdating = false;
        if (ClassName_ == null) ClassName_ = "";
        if (MethodInfo == null) MethodInfo = "";

            StartAutoUpdating = true;
        }        

        #endregion --- {{{ NormalizeValues }}} ---

        #region --- {{{ ShallowCopy }}} ---

        /// <summary>
        /// The interface form passes only preserveState through and uses false for the other two
        /// options.
        /// </summary>
        IDbEntity IDbEntity.ShallowCopy(bool preserveState)
        {
            return ShallowCopy(false, preserveState, false);
        }
        /// <summary>
        /// Builds a new frame holding the key and data fields, IsPersisted and a freshly computed
        /// DistinctString; the EventLocation reference, the loader delegates, IsDeleted and
        /// UpdateIndex keep their defaults.
        /// </summary>
        public EventStackFrame ShallowCopy(bool allData = false, bool preserveState = false, bool checkLoadState = false)
        {
            EventStackFrame res = new EventStackFrame();
            res.StartAutoUpdating = false;
            res.ID = this.ID;
            res.EventID = this.EventID;
            res.ClassName_ = this.ClassName_;
            res.MethodInfo = this.MethodInfo;
            res.FileName_ = this.FileName_;
            res.FullInfo = this.FullInfo;
            res.LineNumber = this.LineNumber;
        
            res.DistinctString = GetDistinctString(true);
            res.IsPersisted = this.IsPersisted;
            // Without preserveState the copy is marked unchanged even when the source is changed.
            if (preserveState)
                res.IsEntityChanged = this.IsEntityChanged;
            else
                res.IsEntityChanged = false;

            res.StartAutoUpdating = true;
            return res;
        }

        #endregion --- {{{ ShallowCopy }}} ---

        /// <summary>
        /// Prints each field on its own indented line under a header, and tags the two key fields
        /// as natural ids. A null optional field prints as 'null', while a null EventID, ClassName_
        /// or MethodInfo prints as empty quotes.
        /// </summary>
        public override string ToString()
        {
            StringBuilder textBuilder = new StringBuilder();

            textBuilder.Append("\r\n" + "----===== [[EventStackFrame]] =====----" + "\r\n" + "  ID = " + ID);
            textBuilder.Append(" (natural id)");
            textBuilder.Append("\r\n" + "  EventID = '" + EventID + "'");
            textBuilder.Append(" (natural id)");
            textBuilder.Append("\r\n" + "  ClassName_ = '" + ClassName_ + "'");
            textBuilder.Append("\r\n" + "  MethodInfo = '" + MethodInfo + "'");
            textBuilder.Append("\r\n" + "  FileName_ = '" + (FileName_ != null ? FileName_ : "null") + "'");
            textBuilder.Append("\r\n" + "  FullInfo = '" + (FullInfo != null ? FullInfo : "null") + "'");
            textBuilder.Append("\r\n" + "  LineNumber = '" + (LineNumber != null ? LineNumber : "null") + "'");
        
            textBuilder.Append("\r\n");
            return textBuilder.ToString();
        }
    } //end of class EventStackFrame
}
#pragma warning restore 1591
