/*
 * Describes a paged view of the UserProfiles table: page and block sizes, a filter string, sort
 * tokens, the pages, a window of pages and counts. The constructor fills in the schema, table and
 * entity names and an empty page list. CacheKey combines the two sizes with the filter to identify
 * one view.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;



#region user code on aspnet_member.UserProfileSet
#region HTMLCode About aspnet_member.UserProfileSet
#endregion
#region CSCode About aspnet_member.UserProfileSet
#endregion
#region File aspnet_member.UserProfileSet.cs
namespace GarreLix.RDB.Data.AspNetMember
{
    [Serializable]
	[DataContract()]
	public class UserProfileSet 
	{
		    /// <summary>
		    /// Defaults of 15 rows per page and 10 pages per block apply until changed; neither
		    /// setter rejects zero or negative values.
		    /// </summary>
		    private int _pageSize = 15;
		[DataMember()]
		    public int PageSize_ {
		    get
		    {
		    	 return _pageSize;
		    }
		    set
		    {
		    	 _pageSize = value;
		    }
	    }

		    private int _pageBlockSize = 10;
		[DataMember()]
		    public int PageBlockSize {
		    get
		    {
		    	 return _pageBlockSize;
		    }
		    set
		    {
		    	 _pageBlockSize = value;
		    }
	    }

		    /// <summary>
		    /// NameSpace has no DataMember attribute, so data-contract serialization leaves it out
		    /// while the other names are included.
		    /// </summary>
		    private  string _nameSpace ;

		    public string NameSpace {
		    get => _nameSpace;
		    set => _nameSpace = value;
	    }

		    private  string _setKindName ;
		[DataMember()]
		    public string SetKindName {
		    get => _setKindName;
		    set => _setKindName = value;
	    }

		    private  string _name ;
		[DataMember()]
		    public string Name {
		    get => _name;
		    set => _name = value;
	    }

		    private  string _entityName ;
		[DataMember()]
		    public string EntityName {
		    get => _entityName;
		    set => _entityName = value;
	    }

		    private bool _doesSetExist = false;
		[DataMember()]
		    public bool DoesSetExist {
		    get
		    {
		    	 return _doesSetExist;
		    }
		    set
		    {
		    	 _doesSetExist = value;
		    }
	    }

		    /// <summary>
		    /// Backs HasSyncTimeStampField; the field and property names differ.
		    /// </summary>
		    private bool _syncTimeStampFieldExist = false;
		[DataMember()]
		    public bool HasSyncTimeStampField {
		    get
		    {
		    	 return _syncTimeStampFieldExist;
		    }
		    set
		    {
		    	 _syncTimeStampFieldExist = value;
		    }
	    }

		    private long _entityCount = 0;
		[DataMember()]
		    public long EntityCount {
		    get
		    {
		    	 return _entityCount;
		    }
		    set
		    {
		    	 _entityCount = value;
		    }
	    }

		    private  string _setFilter ;
		[DataMember()]
		    public string SetFilter {
		    get => _setFilter;
		    set => _setFilter = value;
	    }

		    private List<QToken> _sorters;
		[DataMember()]
		    public List<QToken> Sorters 
	    {
		    get => _sorters;
		    set => _sorters = value;
	    }

		    private List<UserProfilePage> _pages;
		[DataMember()]
		    public List<UserProfilePage> Pages {
		    get
		    {
		    	 return _pages;
		    }
		    set
		    {
		    	 _pages = value;
		    }
	    }

		    private List<UserProfilePage> _pagesWindow;
		[DataMember()]
		    public List<UserProfilePage> PagesWindow {
		    get
		    {
		    	 return _pagesWindow;
		    }
		    set
		    {
		    	 _pagesWindow = value;
		    }
	    }

		/// <summary>
		/// Joins page size, block size and filter with dots: the defaults with a null filter give
		/// "15.10.", and with filter "x" they give "15.10.x". Sorters are not part of the key.
		/// </summary>
		public String CacheKey
		{
			get
			{
				return PageSize_ + "." + PageBlockSize + "." + (SetFilter == null ? "" : SetFilter);
			}
		}


    			    public UserProfileSet()
    		: base()
    		{
    					NameSpace = "dbo";
    					Name = "UserProfiles Table";
    					EntityName = "UserProfile";
    					// Only Pages gets a list here; Sorters and PagesWindow stay null until
    					// assigned.
    					_pages = new List<UserProfilePage>();
    		}
    }
}
#endregion


#line hidden
#line default
// ADD USER CODE END
#endregion
