/*
 * Base class for repository back-ends. Derived classes supply connections, transactions and a
 * repository for each entity set, while this class keeps one process-wide registry of change
 * subscribers keyed by subscription ID. RepoSubscribeToUpdates adds or replaces an entry and turns
 * each set's query expression into a predicate through that set's ParseRepoFilter. OnEntityUpdated
 * takes a snapshot of the registry, sends each matching subscriber the changed entity as JSON,
 * then raises EntityUpdated. The registry and its lock are static, so every repo instance shares
 * the same subscribers; GetVisualSorterPath separately rewrites a chain of sort tokens into
 * display labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using GarreLix.RDB.Data.AspNetMember.Resources;

namespace GarreLix.RDB.Data.AspNetMember
{
	public abstract class AspNetMemberRepoBase
	{
		/// <summary>
		/// Raised when a database entity has been updated
		/// </summary>
		public event Action<EntitySetType, int, IDbEntity> EntityUpdated = null;

		/// <summary>
        /// Default connection string for the repo
        /// </summary>
        public string DefaultConnectString
		{
			get { return _dicoStr; }
			set { _dicoStr = value; }
		}
		private string _dicoStr;

        /// <summary>
        /// Abstract methond for a repo instantiator
        /// </summary>
        public abstract AspNetMemberRepoBase CreateNewRepo();

        /// <summary>
        /// Abstract method for a call context initializer
        /// </summary>
        public abstract void InitOperationContext(CallContext cntx);

        /// <summary>
        /// Abstract method to open a repo connection
        /// </summary>
        public abstract void OpenRepoConnection(CallContext cntx, string connStr = null);

        /// <summary>
        /// Abstract method to get information about the repo
        /// </summary>
        public abstract DBInformation GetRepoInformation(CallContext cntx);

        /// <summary>
        /// Abstract method to create the database
        /// </summary>
        public abstract void RepoCreateDatabase(CallContext cntx);

        /// <summary>
        /// Abstract method to begin a transaction
        /// </summary>
        public abstract void BeginRepoTransaction(CallContext cntx);

        /// <summary>
        /// Abstract method to commit the current action
        /// </summary>
        public abstract void CommitRepoAction(CallContext cntx);

        /// <summary>
        /// Abstract method to roll back the current action
        /// </summary>
        public abstract void RollbackRepoAction(CallContext cntx);

        /// <summary>
        /// Abstract method to close a repo connection
        /// </summary>
        public abstract void CloseRepoConnection(CallContext cntx);

        /// <summary>
        /// Abstract method to get the repo specifications
        /// </summary>
        public abstract IRepoSpecs GetRepoSpecs();

        /// <summary>
        /// Each factory returns the repository for one entity set; these are the same sets handled
        /// by ParseRepoFilter and GetEntityData below.
        /// </summary>
        public abstract Application_RepoBase CreateApplication_Repo();

        public abstract EventLocationRepoBase CreateEventLocationRepo();

        public abstract EventLogRepoBase CreateEventLogRepo();

        public abstract EventStackFrameRepoBase CreateEventStackFrameRepo();

        public abstract RoleRepoBase CreateRoleRepo();

        public abstract UserAppMemberRepoBase CreateUserAppMemberRepo();

        public abstract UserProfileRepoBase CreateUserProfileRepo();

        public abstract UserProfileTypeRepoBase CreateUserProfileTypeRepo();

        public abstract UserRepoBase CreateUserRepo();

        public abstract UsersInRoleRepoBase CreateUsersInRoleRepo();

        /// <summary>
        /// Virtual method to load database
        /// </summary>
        public virtual void LoadDatabase(string dataPath) { }

        /// <summary>
        /// Virtual method to save database
        /// </summary>
        public virtual void SaveDatabase(string dataPath) { }

		#region Entity Notification Functions

		/// <summary>
        /// Handler for entity updates
        /// </summary>
		public void OnEntityUpdated(EntitySetType SetType, int Status, IDbEntity Entity)
		{
			List<KeyValuePair<string, ClientCallback>> callbacks;

			// The whole notification runs synchronously under syncRoot, including every client
			// callback and the EntityUpdated handlers; C# locks are reentrant, so the nested lock
			// in pushChangeNotifications succeeds on the same thread.
			lock(syncRoot)
			{
				callbacks = null;

				// Copying to a list gives pushChangeNotifications a snapshot it can shrink as it
				// goes, without changing the dictionary while it iterates.
				callbacks = _clientNotifiers.Select(d => d).ToList();

				if(callbacks.Count > 0)
				{
					NotificationCallbacks nc = new NotificationCallbacks()
					{
						callbacks = callbacks,
						SetType = SetType,
						Status = Status,
						Entity = Entity
					};

					// Called directly rather than queued, so the caller waits for all client
					// callbacks; the object-typed parameter accepts this NotificationCallbacks.
					pushChangeNotifications(nc);
				}

				// Local handlers are raised even when there are no client subscribers.
				if(EntityUpdated != null) EntityUpdated(SetType, Status, Entity);

			}
		}

		/// <summary>
		/// Pushes change notifications to subscribed clients
		/// </summary>
		private void pushChangeNotifications(object state)
		{
			var client_callbacks = state as NotificationCallbacks;
			// Any state that is not a NotificationCallbacks is ignored.
			if( client_callbacks == null ) return;

			for(int k = 0; k < client_callbacks.callbacks.Count; k++)
			{
				try
				{
					// A subscriber with no filters receives every change; otherwise IsSubscribed
					// must find a filter for this set type that accepts the entity.
					if( client_callbacks.callbacks[k].Value.filters == null || 
						client_callbacks.callbacks[k].Value.IsSubscribed(client_callbacks.SetType, client_callbacks.Entity) )
					{
						string entityData = null;

						// Status is a bit mask: Updated, New and Deleted all send the same
						// serialized entity, and if none of these bits is set, entityData stays
						// null and no callback is made.
						if( (client_callbacks.Status & (int)EntityStatus.Updated) != 0 )
						{
							entityData = GetEntityData(client_callbacks.SetType, client_callbacks.Entity);
						}
						else if( (client_callbacks.Status & (int)EntityStatus.New) != 0 )
						{
							entityData = GetEntityData(client_callbacks.SetType, client_callbacks.Entity);
						}
						else if( (client_callbacks.Status & (int)EntityStatus.Deleted) != 0 )
						{
							entityData = GetEntityData(client_callbacks.SetType, client_callbacks.Entity);
						}

						if( entityData != null )
						client_callbacks.callbacks[k].Value.callback.EntityChanged(client_callbacks.SetType, client_callbacks.Status, entityData);
					}

					// Reached only when nothing above threw. Removing the entry and stepping k
					// back keeps the index on the next element, so after the loop the list holds
					// only subscribers whose filter, serialization or callback threw; for example,
					// entries A, B, C where B throws leave [B].
					client_callbacks.callbacks.RemoveAt(k--);
				}
				catch
				{

				}
			}

			// Subscribers that threw are dropped from the shared registry, so a single exception
			// ends that subscription.
			if(client_callbacks.callbacks.Count > 0)
			{
				lock (syncRoot)
				{
					foreach(var m in client_callbacks.callbacks)
					{
						if(_clientNotifiers.ContainsKey(m.Key)) _clientNotifiers.Remove(m.Key);
					}
				}
			}
		}

        private static object syncRoot = new object();
        private static Dictionary<string, ClientCallback> _clientNotifiers = new Dictionary<string, ClientCallback>();

        /// <summary>
        /// One entity-set entry of a subscription; a null setFilter accepts every entity of
        /// setType.
        /// </summary>
        internal class SetFilter
        {
            public EntitySetType setType;
            public Func<IDbEntity, bool> setFilter = null;
        }

        internal class ClientCallback
        {
            public string clientID;
            public string ownerID;

            public IServiceNotificationCallback callback;

			/// <summary>
			/// Returns the result of the first filter whose set type matches, so if a set is listed
			/// twice only its first entry counts; with no matching filter, or no filters at all, it
			/// returns false.
			/// </summary>
			public bool IsSubscribed(EntitySetType type, IDbEntity e)
			{
				if(filters == null) return false;

				foreach(var m in filters)
				{
					if(m.setType == type)
					{
						return (m.setFilter == null || m.setFilter(e));
					}
				}

				return false;
			}

            /// <summary>
            /// Null when the subscriber passed no sets; pushChangeNotifications then sends it every
            /// change.
            /// </summary>
            public SetFilter[] filters = null;
        }

		/// <summary>
		/// Snapshot of one change, built in OnEntityUpdated and handed to pushChangeNotifications.
		/// </summary>
		internal class NotificationCallbacks
		{
			public List<KeyValuePair<string, ClientCallback>> callbacks;
			public EntitySetType SetType;
            public int Status;
            public IDbEntity Entity;
		}

		/// <summary>
        /// Repository client method for subscribing to entity updates.
        /// </summary>
        /// <param name="cntx">Call context</param>
        /// <param name="ownerID">Subscriber ownership ID</param>
        /// <param name="subscribeID">Subcribe ID</param>
        /// <param name="callback">Callback interface</param>
        /// <param name="sets">Subscirption filters</param>
        public void RepoSubscribeToUpdates(CallContext cntx, string ownerID, string subscribeID, IServiceNotificationCallback callback, SetSubscription [] sets)
        {
            ClientCallback cb;

            lock (syncRoot)
            {
                cb = new ClientCallback();

                // The caller ID comes from the call context, while ownerID decides who may later
                // replace or remove this subscription.
                cb.clientID = cntx.CallerID;
                cb.ownerID = ownerID;
                cb.callback = callback;

                if(sets != null)
                {
                    List<SetFilter> filters = new List<SetFilter>();

                    foreach( var k in sets )
                    {
                        var newFilter = new SetFilter();

                        newFilter.setType = k.EntityType;

						// A set without an EntityFilter keeps a null predicate and matches all of
						// its entities; ParseRepoFilter returns null for a set type it does not
						// list, with the same effect.
						if(k.EntityFilter != null)
							newFilter.setFilter = ParseRepoFilter(k.EntityType, k.EntityFilter);

                        filters.Add(newFilter);
                    }

                    cb.filters = filters.ToArray();
                }
                else 
                    cb.filters = null;
                
                ClientCallback tester;

                // Subscription IDs are unique across all repo instances. A new ID is added, the
                // same owner subscribing again replaces its entry with the new callback and
                // filters, and a different owner gets an InvalidOperationException.
                if (!_clientNotifiers.TryGetValue(subscribeID, out tester))
                    _clientNotifiers.Add(subscribeID, cb);
                else if (tester.ownerID == cb.ownerID)
                    _clientNotifiers[subscribeID] = cb;
                else
                    throw new InvalidOperationException("The subcription id is already taken.");
            }
        }

        /// <summary>
        /// Unsubscbrie from entity updates
        /// </summary>
        /// <param name="cntx">Call context</param>
        /// <param name="ownerID">Subscriber owner ID</param>
        /// <param name="subscribeID">Subscribe ID</param>
        public void RepoUnsubscribeToUpdates(CallContext cntx, string ownerID, string subscribeID)
        {
            lock (syncRoot)
            {
                ClientCallback cb;

                // An unknown ID or an owner mismatch is ignored without error, so only the owner
                // can remove a subscription.
                if (_clientNotifiers.TryGetValue(subscribeID, out cb) && cb.ownerID == ownerID)
                {
                    _clientNotifiers.Remove(subscribeID);
                }
            }
        }

        public virtual bool IsRepoUserPersistable 
		{
			get { return false; }
		}

        /// <summary>
        /// Build a query filter
        /// </summary>
        /// <param name="setType">Set type</param>
        /// <param name="qexpr">Query expression</param>
        /// <returns>A lambda filter function</returns>
        private static Func<IDbEntity, bool> ParseRepoFilter(EntitySetType setType, QueryExpresion qexpr)
        {
            // Delegates to the static parser on each entity set's repository base; an unlisted set
            // type yields null, which IsSubscribed treats as accepting every entity.
            switch(setType)
            {
                case EntitySetType.Application_:
					return Application_RepoBase.ParseRepoFilter(qexpr);
				case EntitySetType.EventLocation:
					return EventLocationRepoBase.ParseRepoFilter(qexpr);
				case EntitySetType.EventLog:
					return EventLogRepoBase.ParseRepoFilter(qexpr);
				case EntitySetType.EventStackFrame:
					return EventStackFrameRepoBase.ParseRepoFilter(qexpr);
				case EntitySetType.Role:
					return RoleRepoBase.ParseRepoFilter(qexpr);
				case EntitySetType.UserAppMember:
					return UserAppMemberRepoBase.ParseRepoFilter(qexpr);
				case EntitySetType.UserProfile:
					return UserProfileRepoBase.ParseRepoFilter(qexpr);
				case EntitySetType.UserProfileType:
					return UserProfileTypeRepoBase.ParseRepoFilter(qexpr);
				case EntitySetType.User:
					return UserRepoBase.ParseRepoFilter(qexpr);
				case EntitySetType.UsersInRole:
					return UsersInRoleRepoBase.ParseRepoFilter(qexpr);
                default:
					return null;
            }
        }

        /// <summary>
        /// Serialize Entity to string.
        /// </summary>
        /// <param name="setType">Set type</param>
        /// <param name="entity">Entity instance</param>
        /// <returns>String data (JSON)</returns>
        private static string GetEntityData(EntitySetType setType, IDbEntity entity)
        {
            // Each case serializes a ShallowCopy of the entity, made with the arguments false,
            // true, false, through a DataContractJsonSerializer for the concrete type, then
            // decodes the stream bytes as UTF-8. If the entity is not of the type named by
            // setType, the as-cast yields null and the ShallowCopy call throws;
            // pushChangeNotifications catches that and drops the subscriber.
            DataContractJsonSerializer instance;
            MemoryStream strm;
            string sret;

			switch(setType)
			{
				case EntitySetType.Application_:
					instance = new DataContractJsonSerializer(typeof(Application_));
					strm = new MemoryStream();
					instance.WriteObject(strm, (entity as Application_).ShallowCopy(false, true, false));
					sret = Encoding.UTF8.GetString(strm.ToArray());
					return sret;
				case EntitySetType.EventLocation:
					instance = new DataContractJsonSerializer(typeof(EventLocation));
					strm = new MemoryStream();
					instance.WriteObject(strm, (entity as EventLocation).ShallowCopy(false, true, false));
					sret = Encoding.UTF8.GetString(strm.ToArray());
					return sret;
				case EntitySetType.EventLog:
					instance = new DataContractJsonSerializer(typeof(EventLog));
					strm = new MemoryStream();
					instance.WriteObject(strm, (entity as EventLog).ShallowCopy(false, true, false));
					sret = Encoding.UTF8.GetString(strm.ToArray());
					return sret;
				case EntitySetType.EventStackFrame:
					instance = new DataContractJsonSerializer(typeof(EventStackFrame));
					strm = new MemoryStream();
					instance.WriteObject(strm, (entity as EventStackFrame).ShallowCopy(false, true, false));
					sret = Encoding.UTF8.GetString(strm.ToArray());
					return sret;
				case EntitySetType.Role:
					instance = new DataContractJsonSerializer(typeof(Role));
					strm = new MemoryStream();
					instance.WriteObject(strm, (entity as Role).ShallowCopy(false, true, false));
					sret = Encoding.UTF8.GetString(strm.ToArray());
					return sret;
				case EntitySetType.UserAppMember:
					instance = new DataContractJsonSerializer(typeof(UserAppMember));
					strm = new MemoryStream();
					instance.WriteObject(strm, (entity as UserAppMember).ShallowCopy(false, true, false));
					sret = Encoding.UTF8.GetString(strm.ToArray());
					return sret;
				case EntitySetType.UserProfile:
					instance = new DataContractJsonSerializer(typeof(UserProfile));
					strm = new MemoryStream();
					instance.WriteObject(strm, (entity as UserProfile).ShallowCopy(false, true, false));
					sret = Encoding.UTF8.GetString(strm.ToArray());
					return sret;
				case EntitySetType.UserProfileType:
					instance = new DataContractJsonSerializer(typeof(UserProfileType));
					strm = new MemoryStream();
					instance.WriteObject(strm, (entity as UserProfileType).ShallowCopy(false, true, false));
					sret = Encoding.UTF8.GetString(strm.ToArray());
					return sret;
				case EntitySetType.User:
					instance = new DataContractJsonSerializer(typeof(User));
					strm = new MemoryStream();
					instance.WriteObject(strm, (entity as User).ShallowCopy(false, true, false));
					sret = Encoding.UTF8.GetString(strm.ToArray());
					return sret;
				case EntitySetType.UsersInRole:
					instance = new DataContractJsonSerializer(typeof(UsersInRole));
					strm = new MemoryStream();
					instance.WriteObject(strm, (entity as UsersInRole).ShallowCopy(false, true, false));
					sret = Encoding.UTF8.GetString(strm.ToArray());
					return sret;
                // Unknown set types return null, which suppresses the client callback.
                default:
					return null;
            }
        }


		#endregion

		/// <summary>
        /// Default Date/Time formatting
        /// </summary>
		public string FormatRepoDateTime(DateTime dt, string tc = "Utc")
		{
			// Formats with millisecond precision in the invariant culture and appends tc as plain
			// text; dt is not converted, so the suffix only labels the value. With the default tc,
			// the pattern is "yyyy-MM-dd HH:mm:ss.fff Utc".
			return dt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + tc;
		}


		#region Order by functions

		/// <summary>
		/// Convert entity access paths to normal paths
		/// </summary>
		public SortToken[] GetVisualSorterPath(SortToken root)
		{
			// A null root yields an empty array rather than null.
			if(root == null) return new SortToken[0];

			// sorting collects the output tokens in order. workArea holds the tokens of an
			// entity-access chain that has not yet reached a plain member, so they can be
			// discarded if a table node interrupts the chain.
			List<SortToken> sorting = new List<SortToken>();
			List<SortToken> workArea = new List<SortToken>();

			SortToken current = null;
			// Accumulates entity-access labels, each followed by a dot, so a later plain member
			// can be shown as a path.
			string entityPrefix = "";

			foreach(var k in root.ForwardPath)
			{
				var m = k as SortToken;

				// A current-table node starts a new group: unfinished chain tokens are removed
				// from the output, a token with an empty label becomes current, and the prefix
				// resets.
				if(m.Node is CurrTableSortBase)
				{
					current = new SortToken();

					current.DisplayLabel = "";

					foreach(var wf in workArea) sorting.Remove(wf);
					
					workArea.Clear();

					sorting.Add(current);

					entityPrefix = "";

					continue;
				}

				// A plain member not preceded by an entity access becomes its own entry, labelled
				// with the accumulated prefix, and ends any chain in progress.
				if(m.IsEntityAccess == false && (m.PrevBy == null || m.PrevBy.IsEntityAccess == false))
				{
					var nr = new SortToken();

					nr.DisplayLabel = entityPrefix + m.DisplayLabel;
					nr.CurrDir = m.CurrDir;

					sorting.Add(nr);

					current = null;

					workArea.Clear();
				}
				else
				{
					// Otherwise the token extends a chain. The first token creates a new output
					// entry; later ones append ".label", except that a node whose PrevBy is a
					// current-table node replaces the label, filling the empty label left by that
					// table node.
					if(current == null)
					{
						current = new SortToken();
						current.DisplayLabel = m.DisplayLabel;

						sorting.Add(current);
						workArea.Add(current);
					}
					else
					{
						if(m.Node.PrevBy is CurrTableSortBase) current.DisplayLabel = m.DisplayLabel;
                        else current.DisplayLabel = current.DisplayLabel + "." + m.DisplayLabel;
					}

					current.CurrDir = m.CurrDir;

					// A plain member closes the chain, so its tokens stay in the output; an entity
					// access adds its label to the prefix.
					if(!m.IsEntityAccess) workArea.Clear();
					else entityPrefix = entityPrefix + m.DisplayLabel + ".";
				}
			}

			// Second pass: each dotted label is rebuilt by wrapping its segments from right to
			// left with StringResources.MemberAccessFmt. For "a.b.c" it starts with "c", formats
			// "b" with that, then formats "a" with the result; the last token is flagged
			// IsEndNode.
			for(int k = 0; k < sorting.Count; k++)
			{
				var q = sorting[k];

				string [] peels = q.DisplayLabel.Split('.');

				if(peels.Length > 0)
				{
					string build = peels[peels.Length -1];

					for(int s = 0; s < peels.Length - 1; s++) build = string.Format(StringResources.MemberAccessFmt, peels[peels.Length - 2 - s], build);

					q.DisplayLabel = build;
				}

				if( k == sorting.Count -1 )
					q.IsEndNode = true;
			}

			return sorting.ToArray();
		}

		#endregion
	}
}
