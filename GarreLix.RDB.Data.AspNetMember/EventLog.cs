/*
 * Holds one logged event as a data-contract entity: a string key, a required level, logger and
 * message, a timestamp, optional context strings, and two long text columns, ExceptionInfo and
 * MessageLong, each with its own loaded flag. State flags such as IsPersisted and IsEntityChanged
 * travel with the columns and are set by the copy and merge code, not by the column setters, which
 * only store a value that differs. StartAutoUpdating switches on the one automatic rule: assigning
 * a long column updates its loaded flag. ShallowCopy, NormalizeValues and the serialization
 * constructor turn that switch off while they fill fields and turn it on afterwards. GetObjectData
 * and the SerializationInfo constructor wrap a JSON form of the entity in one byte array, and the
 * constructor rebuilds the entity through MergeChanges.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace GarreLix.RDB.Data.AspNetMember
{
    [Serializable]
    [DataContract]
    public class EventLog : IDbEntity
    {
        public bool IsOperationHandled = false;

        /// <summary>
        /// The cache key is the ID itself.
        /// </summary>
        public string CacheKey
        {
            get { return ID; }
        }

        private bool _isPersisted = false;
        private bool _startAutoUpdating = false;
        private int _updateIndex = -1;
        private string _distinctString = null;
        /// <summary>
        /// A new instance starts as changed; copies made without preserveState start as unchanged.
        /// </summary>
        private bool _isEntityChanged = true;
        private bool _isDeleted = false;

        [DataMember]
        public bool IsPersisted
        {
            get { return _isPersisted; }
            set { this._isPersisted = value; }
        }

        public bool StartAutoUpdating
        {
            get { return _startAutoUpdating; }
            set { this._startAutoUpdating = value; }
        }

        [DataMember]
        public int UpdateIndex
        {
            get { return _updateIndex; }
            set { this._updateIndex = value; }
        }

        /// <summary>
        /// Trim removes the trailing space and line break, so a null ID gives "ID =" and ID "x"
        /// gives "ID = x".
        /// </summary>
        public string SignatureString
        {
            get
            {
                string _sig_ = "";
                _sig_ += "ID = " + ID + "\r\n";

                return _sig_.Trim();
            }
        }


        [DataMember]
        public string DistinctString
        {
            // Built from the ID once and then cached. Assigning null makes the next read rebuild
            // it; any other assigned value is kept as is.
            get
            {
                if (_distinctString == null)
                    _distinctString = GetDistinctString(true);
                return _distinctString;
            }
            set
            {
                this._distinctString = value;
            }
        }

        /// <summary>
        /// Trims the ID and uses "" for null: ID " a1 " gives "ID = a1", and null gives "ID = ".
        /// </summary>
        private string GetDistinctString(bool ShowPathInfo)
        {
            return String.Format("ID = {0}",
                    (ID ?? "").Trim()
                    );
        }

        [DataMember]
        public bool IsEntityChanged
        {
            get { return _isEntityChanged; }
            set { this._isEntityChanged = value; }
        }

        [DataMember]
        public bool IsDeleted
        {
            get { return _isDeleted; }
            set { this._isDeleted = value; }
        }

        private string _ID = null;
        private string _EventLevel = null;
        private string _LoggerName = null;
        private string _Message_ = null;
        private long _TimeStamp_ = 0;
        private string _AppAgent = null;
        private string _AppDomain = null;
        private string _CallTrackID = null;
        private string _PageUrl = null;
        private string _ReferringUrl = null;
        private string _ThreadName_ = null;
        private string _ThreadPrincipal = null;
        private string _Username = null;
        private string _AppID = null;
        private string _ExceptionInfo = null;
        private bool _isExceptionInfoLoaded = false;
        private string _MessageLong = null;
        private bool _isMessageLongLoaded = false;

        public EventLog()
        {
        }

        /// <summary>
        /// Reads the byte array stored under "data", parses it as JSON into a temporary EventLog
        /// and copies that into this instance. IsPersisted is cleared first because MergeChanges
        /// does nothing when the target is already persisted; the merge then takes the persisted
        /// flag from the parsed data. Auto-updating stays off during the merge and is turned on
        /// afterwards.
        /// </summary>
        public EventLog(SerializationInfo info, StreamingContext context)
        {

            DataContractJsonSerializer _serializer_ = new DataContractJsonSerializer(typeof(EventLog));
            MemoryStream _stream_ = new MemoryStream();

            byte[] _data_ = (byte[])info.GetValue("data", typeof(byte[]));
            _stream_.Write(_data_, 0, _data_.Length);
            _stream_.Position = 0;

            EventLog _obj_ = _serializer_.ReadObject(_stream_) as EventLog;

            IsPersisted = false;
            StartAutoUpdating = false;
            MergeChanges(_obj_, this);
            StartAutoUpdating = true;

        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {

            DataContractJsonSerializer _serializer_ = new DataContractJsonSerializer(typeof(EventLog));
            MemoryStream _stream_ = new MemoryStream();

            // The JSON is written from a default ShallowCopy, so ExceptionInfo and MessageLong are
            // left out and IsEntityChanged is written as false. After a round trip through the
            // constructor, both long columns are null and their loaded flags are false.
            _serializer_.WriteObject(_stream_, this.ShallowCopy());
            info.AddValue("data", _stream_.ToArray(), typeof(byte[]));


        }

        //==================================================================

        [DataMember(IsRequired = true)]
        [Key]
        [Editable(false)]
        public string ID {
            get
            {
                return _ID;
            }
            // Like every column setter here, it assigns only when the value differs (strings
            // compare by value) and touches no change flag.
            set
            {
                if (_ID != value)
                {
                    _ID = value;
                }
            }
        }

        //==================================================================

        [DataMember(IsRequired = true)]
        [Required]
        [Editable(false)]
        public string EventLevel {
            // EventLevel, LoggerName and Message_ are the required strings; NormalizeValues turns
            // a null in any of them into an empty string.
            get
            {
                return _EventLevel;
            }
            set
            {
                if (_EventLevel != value)
                {
                    _EventLevel = value;
                }
            }
        }

        //==================================================================

        [DataMember(IsRequired = true)]
        [Required]
        [Editable(false)]
        public string LoggerName {
            get
            {
                return _LoggerName;
            }
            set
            {
                if (_LoggerName != value)
                {
                    _LoggerName = value;
                }
            }
        }

        //==================================================================

        [DataMember(IsRequired = true)]
        [Required]
        [Editable(false)]
        public string Message_ {
            get
            {
                return _Message_;
            }
            set
            {
                if (_Message_ != value)
                {
                    _Message_ = value;
                }
            }
        }

        //==================================================================

        [DataMember(IsRequired = true)]
        [Editable(false)]
        public long TimeStamp_ {
            get
            {
                return _TimeStamp_;
            }
            set
            {
                if (_TimeStamp_ != value)
                {
                    _TimeStamp_ = value;
                }
            }
        }

        //==================================================================

        [DataMember(IsRequired = false)]
        [Editable(false)]
        public string AppAgent {
            get
            {
                return _AppAgent;
            }
            set
            {
                if (_AppAgent != value)
                {
                    _AppAgent = value;
                }
            }
        }

        //==================================================================

        [DataMember(IsRequired = false)]
        [Editable(false)]
        public string AppDomain {
            get
            {
                return _AppDomain;
            }
            set
            {
                if (_AppDomain != value)
                {
                    _AppDomain = value;
                }
            }
        }

        //==================================================================

        [DataMember(IsRequired = false)]
        [Editable(false)]
        public string CallTrackID {
            get
            {
                return _CallTrackID;
            }
            set
            {
                if (_CallTrackID != value)
                {
                    _CallTrackID = value;
                }
            }
        }

        //==================================================================

        [DataMember(IsRequired = false)]
        [Editable(false)]
        public string PageUrl {
            get
            {
                return _PageUrl;
            }
            set
            {
                if (_PageUrl != value)
                {
                    _PageUrl = value;
                }
            }
        }

        //==================================================================

        [DataMember(IsRequired = false)]
        [Editable(false)]
        public string ReferringUrl {
            get
            {
                return _ReferringUrl;
            }
            set
            {
                if (_ReferringUrl != value)
                {
                    _ReferringUrl = value;
                }
            }
        }

        //==================================================================

        [DataMember(IsRequired = false)]
        [Editable(false)]
        public string ThreadName_ {
            get
            {
                return _ThreadName_;
            }
            set
            {
                if (_ThreadName_ != value)
                {
                    _ThreadName_ = value;
                }
            }
        }

        //==================================================================

        [DataMember(IsRequired = false)]
        [Editable(false)]
        public string ThreadPrincipal {
            get
            {
                return _ThreadPrincipal;
            }
            set
            {
                if (_ThreadPrincipal != value)
                {
                    _ThreadPrincipal = value;
                }
            }
        }

        //==================================================================

        [DataMember(IsRequired = false)]
        [Editable(false)]
        public string Username {
            get
            {
                return _Username;
            }
            set
            {
                if (_Username != value)
                {
                    _Username = value;
                }
            }
        }

        //==================================================================

        [DataMember(IsRequired = false)]
        [Editable(false)]
        public string AppID {
            get
            {
                return _AppID;
            }
            set
            {
                if (_AppID != value)
                {
                    _AppID = value;
                }
            }
        }


        //==================================================================

        [DataMember(IsRequired = false)]
        [Editable(false)]
        public string ExceptionInfo {
            get
            {
                return _ExceptionInfo;
            }
            // On an actual change with StartAutoUpdating on, IsExceptionInfoLoaded becomes whether
            // the new value is non-null, so assigning null marks the column as not loaded. With
            // the switch off, as during copies and merges, the flag is left to explicit
            // assignment.
            set
            {
                if (_ExceptionInfo != value)
                {
                    _ExceptionInfo = value;
                    if (StartAutoUpdating) IsExceptionInfoLoaded = (value != null);
                }
            }
        }

        /// <summary>
        /// Separates a column that was never loaded from one that was loaded and is null.
        /// ShallowCopy with checkLoadState copies the text only when this flag is true.
        /// </summary>
        [DataMember]
        public bool IsExceptionInfoLoaded
        {
            get { return _isExceptionInfoLoaded; }
            set { this._isExceptionInfoLoaded = value; }
        }

        //==================================================================

        [DataMember(IsRequired = false)]
        [Editable(false)]
        public string MessageLong {
            get
            {
                return _MessageLong;
            }
            // Applies the same rule as ExceptionInfo, for IsMessageLongLoaded.
            set
            {
                if (_MessageLong != value)
                {
                    _MessageLong = value;
                    if (StartAutoUpdating) IsMessageLongLoaded = (value != null);
                }
            }
        }

        [DataMember]
        public bool IsMessageLongLoaded
        {
            get { return _isMessageLongLoaded; }
            set { this._isMessageLongLoaded = value; }
        }

        private Application_ _Application_Ref = null;
        public Func<Application_> DelLoadApplication_Ref = null;
        public Func<Application_> AutoLoadApplication_Ref = null;

        [DataMember]
        public Application_ Application_Ref
        {
            // When nothing is cached, a read calls AutoLoadApplication_Ref and caches its result.
            // A null result is not cached, so the next read calls the delegate again. Setting the
            // property replaces the cached value and bypasses both delegates.
            get
            {
                if (_Application_Ref == null && AutoLoadApplication_Ref != null)
                    _Application_Ref = AutoLoadApplication_Ref();

                return _Application_Ref;
            }
            set
            {
                _Application_Ref = value;
            }
        }

        /// <summary>
        /// Uses DelLoadApplication_Ref, not the auto-load delegate, and only when nothing is
        /// cached; with no delegate the reference stays null.
        /// </summary>
        public void LoadApplication_Ref()
        {

            if (_Application_Ref != null)
                return;

            if (DelLoadApplication_Ref != null)
                _Application_Ref = DelLoadApplication_Ref();
        }

        private EventLocationSet _EventLocations = null;

        [DataMember]
        public EventLocationSet EventLocations
        {
            // Created empty on first read, so the getter never returns null. Assigning null makes
            // the next read create a new empty set.
            get
            {
                if (_EventLocations == null)
                    _EventLocations = new EventLocationSet();

                return _EventLocations;
            }
            set
            {
                _EventLocations = value;
            }
        }

        /// <summary>
        /// EventLocationEnum and ChangedEventLocations are plain holders; neither ShallowCopy nor
        /// MergeChanges carries them.
        /// </summary>
        public IEnumerable<EventLocation> EventLocationEnum { get; set; }

        [DataMember]
        public EventLocation[] ChangedEventLocations { get; set; }




        /// <summary>
        /// Compares only the ID, and a null other gives false; two entries with the same ID but
        /// different messages count as identical.
        /// </summary>
        public bool IsEntityIdentical(EventLog other)
        {

            if (other == null)
                return false;

            if (ID != other.ID)
                return false;

            return true;
        }

        /// <summary>
        /// Makes the same test as IsEntityIdentical: equal IDs, and false for null.
        /// </summary>
        public bool IsEntityTheSame(EventLog other)
        {

            if (other == null)
                return false;

            return ID == other.ID;
        }


        /// <summary>
        /// Copies every column and both loaded flags unless the target is already persisted, in
        /// which case nothing changes. Each loaded flag is assigned after its column, so the
        /// source's flag wins over whatever the long-column setter set while the target's
        /// auto-updating was on. DistinctString, IsEntityChanged, UpdateIndex, IsDeleted and
        /// related data are not copied, so a target whose DistinctString was already built keeps
        /// it.
        /// </summary>
        public static void MergeChanges(EventLog from, EventLog to)
        {
            if (to.IsPersisted) return;

            to.IsPersisted = from.IsPersisted;

            to.ID = from.ID;

            to.EventLevel = from.EventLevel;

            to.LoggerName = from.LoggerName;

            to.Message_ = from.Message_;

            to.TimeStamp_ = from.TimeStamp_;

            to.AppAgent = from.AppAgent;

            to.AppDomain = from.AppDomain;

            to.CallTrackID = from.CallTrackID;

            to.PageUrl = from.PageUrl;

            to.ReferringUrl = from.ReferringUrl;

            to.ThreadName_ = from.ThreadName_;

            to.ThreadPrincipal = from.ThreadPrincipal;

            to.Username = from.Username;

            to.AppID = from.AppID;

            to.ExceptionInfo = from.ExceptionInfo;
            to.IsExceptionInfoLoaded = from.IsExceptionInfoLoaded;

            to.MessageLong = from.MessageLong;
            to.IsMessageLongLoaded = from.IsMessageLongLoaded;

        }

        public void UpdateChanges(EventLog newdata)
        {

            int _changesCount_ = 0;

            IsEntityChanged = _changesCount_ > 0;
        }

        /// <summary>
        /// A long column that holds a value counts as loaded, so a new entry keeps it when it is
        /// stored through ShallowCopy with checkLoadState.
        /// </summary>
        public void NormalizeValues()
        {

            // Auto-updating is off while values are filled and always on at the end. An instance
            // that started with it off, such as one from the parameterless constructor, leaves
            // with it on.
            StartAutoUpdating = false;

            // Only the required strings get ""; optional strings stay null.
            if (EventLevel == null)
                EventLevel = "";

            if (LoggerName == null)
                LoggerName = "";

            if (Message_ == null)
                Message_ = "";

            if (ExceptionInfo != null && !IsExceptionInfoLoaded)
                IsExceptionInfoLoaded = true;

            if (MessageLong != null && !IsMessageLongLoaded)
                IsMessageLongLoaded = true;

            StartAutoUpdating = true;
        }


        #region "ShallowCopy"

        /// <summary>
        /// Through IDbEntity the copy never includes the long columns, because allData is false.
        /// </summary>
        IDbEntity IDbEntity.ShallowCopy(bool preserveState)
        {
            return ShallowCopy(false, preserveState);
        }

        /// <summary>
        /// The copy starts with auto-updating off, so setting its long columns does not rewrite its
        /// loaded flags, and turns it on before returning.
        /// </summary>
        public EventLog ShallowCopy(bool allData = false, bool preserveState = false, bool checkLoadState = false)
        {
            EventLog _copy_ = new EventLog();

            _copy_.StartAutoUpdating = false;

            _copy_.ID = this.ID;
            _copy_.EventLevel = this.EventLevel;
            _copy_.LoggerName = this.LoggerName;
            _copy_.Message_ = this.Message_;
            _copy_.TimeStamp_ = this.TimeStamp_;
            _copy_.AppAgent = this.AppAgent;
            _copy_.AppDomain = this.AppDomain;
            _copy_.CallTrackID = this.CallTrackID;
            _copy_.PageUrl = this.PageUrl;
            _copy_.ReferringUrl = this.ReferringUrl;
            _copy_.ThreadName_ = this.ThreadName_;
            _copy_.ThreadPrincipal = this.ThreadPrincipal;
            _copy_.Username = this.Username;
            _copy_.AppID = this.AppID;

            // Long columns are copied only with allData, and checkLoadState also skips a column
            // that is not marked loaded while still copying its flag. With both set, MessageLong
            // "x" and IsMessageLongLoaded false, the copy gets null and false; without
            // checkLoadState it gets "x" and false.
            if (allData)
            {
                if (!checkLoadState || this.IsExceptionInfoLoaded)
                    _copy_.ExceptionInfo = this.ExceptionInfo;
                _copy_.IsExceptionInfoLoaded = this.IsExceptionInfoLoaded;
                if (!checkLoadState || this.IsMessageLongLoaded)
                    _copy_.MessageLong = this.MessageLong;
                _copy_.IsMessageLongLoaded = this.IsMessageLongLoaded;
            }

            // The string is built from the ID rather than read from the cache, so the copy's value
            // matches the ID even if this instance holds an assigned string.
            _copy_.DistinctString = GetDistinctString(true);
            _copy_.IsPersisted = this.IsPersisted;
            // IsPersisted is always carried over. Without preserveState the copy is unchanged, and
            // UpdateIndex, IsDeleted and related data are never copied.
            if (preserveState)
                _copy_.IsEntityChanged = this.IsEntityChanged;
            else
                _copy_.IsEntityChanged = false;

            _copy_.StartAutoUpdating = true;

            return _copy_;
        }

        #endregion //"ShallowCopy"

        #region "ToString methods"

        /// <summary>
        /// Lists the short columns one per line: required strings are printed as they are (empty
        /// between quotes when null), optional strings as 'null' when null, and the long columns
        /// and state flags are left out.
        /// </summary>
        public override string ToString()
        {
            StringBuilder _sb_ = new StringBuilder();

            _sb_.Append("\r\n----===== [[EventLog]] =====----\r\n  ID = '" + this.ID + "'");
            _sb_.Append(" (natural id)");

            _sb_.Append("\r\n  EventLevel = '" + this.EventLevel +
                "'\r\n  LoggerName = '" + this.LoggerName +
                "'\r\n  Message_ = '" + this.Message_ +
                "'\r\n  TimeStamp_ = " + this.TimeStamp_ +
                "\r\n  AppAgent = '" + (this.AppAgent != null ? this.AppAgent : "null") +
                "'\r\n  AppDomain = '" + (this.AppDomain != null ? this.AppDomain : "null") +
                "'\r\n  CallTrackID = '" + (this.CallTrackID != null ? this.CallTrackID : "null") +
                "'\r\n  PageUrl = '" + (this.PageUrl != null ? this.PageUrl : "null") +
                "'\r\n  ReferringUrl = '" + (this.ReferringUrl != null ? this.ReferringUrl : "null") +
                "'\r\n  ThreadName_ = '" + (this.ThreadName_ != null ? this.ThreadName_ : "null") +
                "'\r\n  ThreadPrincipal = '" + (this.ThreadPrincipal != null ? this.ThreadPrincipal : "null") +
                "'\r\n  Username = '" + (this.Username != null ? this.Username : "null") +
                "'\r\n  AppID = '" + (this.AppID != null ? this.AppID : "null") +
                "'\r\n");



            return _sb_.ToString();
        }

        #endregion //"ToString methods"

    }//end EventLog

}//end namespace
