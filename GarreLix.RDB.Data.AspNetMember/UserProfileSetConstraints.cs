/*
 * Describes one constraint on a UserProfile set, made of application, type and user keys each
 * wrapped in ForeignKeyData, plus an item count. CacheKey joins the wrappers' own keys, and
 * IsTheSameAs compares their values.
 */
using System;
using System.Runtime.Serialization;





#region user code on aspnet_member.UserProfileSetConstraints
#region HTMLCode About aspnet_member.UserProfileSetConstraints
#endregion
#region CSCode About aspnet_member.UserProfileSetConstraints
#endregion
#region File aspnet_member.UserProfileSetConstraints.cs
namespace GarreLix.RDB.Data.AspNetMember
{
    [Serializable]
	[DataContract()]
	public class UserProfileSetConstraints 
	{

		public String CacheKey
		{
            get
            {
		        // Computed on first read and then cached, so changing a wrapper afterwards does
		        // not change the key. A null wrapper contributes an empty segment, so with all
		        // three null the key is "___".
		        if (_cacheKey == null) _cacheKey = ((ApplicationIDWrap != null) ? ApplicationIDWrap.CacheKey : "") + "_" +((TypeIDWrap != null) ? TypeIDWrap.CacheKey : "") + "_" +((UserIDWrap != null) ? UserIDWrap.CacheKey : "") + "_" ;
		        return _cacheKey;
		    }
		}

		    private ForeignKeyData<String> _applicationIDWrap;
		[DataMember()]
		    public ForeignKeyData<String> ApplicationIDWrap
	    {
		    get => _applicationIDWrap;
		    set => _applicationIDWrap = value;
	    }


		    private ForeignKeyData<int> _typeIDWrap;
		[DataMember()]
		    public ForeignKeyData<int> TypeIDWrap
	    {
		    get => _typeIDWrap;
		    set => _typeIDWrap = value;
	    }


		    private ForeignKeyData<String> _userIDWrap;
		[DataMember()]
		    public ForeignKeyData<String> UserIDWrap
	    {
		    get => _userIDWrap;
		    set => _userIDWrap = value;
	    }


		    private  int _itemCount ;
		[DataMember()]
		    public int ItemCount {
		    get => _itemCount;
		    set => _itemCount = value;
	    }
                /// <summary>
                /// Backing cache for CacheKey; nothing here resets it.
                /// </summary>
                private String _cacheKey = null;

		/// <summary>
		/// Compares the three KeyValue members with ==, reading them from both objects, so both
		/// objects and all six wrappers must be non-null. ItemCount is ignored.
		/// </summary>
		public bool IsTheSameAs(UserProfileSetConstraints constraints)
		{
			return this.ApplicationIDWrap.KeyValue == constraints.ApplicationIDWrap.KeyValue && this.TypeIDWrap.KeyValue == constraints.TypeIDWrap.KeyValue && this.UserIDWrap.KeyValue == constraints.UserIDWrap.KeyValue;
		}
    }
}
#endregion


#line hidden
#line default
// ADD USER CODE END
#endregion
