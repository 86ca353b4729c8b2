/*
 * Describes one page of a paged UserProfile listing: its zero-based index, its first and last
 * profiles, whether it is the last page and the items it holds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;



#region user code on aspnet_member.UserProfilePage
#region HTMLCode About aspnet_member.UserProfilePage
#endregion
#region CSCode About aspnet_member.UserProfilePage
#endregion
#region File aspnet_member.UserProfilePage.cs
namespace GarreLix.RDB.Data.AspNetMember
{
    [Serializable]
	[DataContract()]
	public class UserProfilePage 
	{
		    private int _index = 0;

		/// <summary>
		/// There is no parameterless constructor; the caller supplies the zero-based index.
		/// </summary>
		public UserProfilePage(int idx)
		{
			_index = idx;
		}
		[DataMember()]
		    public int Index_ {
		    get
		    {
		    	 return _index;
		    }
		    set
		    {
		    	 _index = value;
		    }
	    }

		/// <summary>
		/// Derived as Index_ plus one, so index 0 shows "1"; the setter discards any assigned
		/// value.
		/// </summary>
		[DataMember()]
		    public string PageNumber {
		    get
		    {
		    	 return (Index_+1).ToString();
		    }
		    set
		    {
		    }
	    }

		    private UserProfile _firstItem;
		[DataMember()]
		    public UserProfile FirstItem {
		    get => _firstItem;
		    set => _firstItem = value;
	    }

		    private UserProfile _lastItem;
		[DataMember()]
		    public UserProfile LastItem {
		    get => _lastItem;
		    set => _lastItem = value;
	    }

		    private bool _isLastPage;
		[DataMember()]
		    public bool IsLastPage {
		    get => _isLastPage;
		    set => _isLastPage = value;
	    }

		    /// <summary>
		    /// Items has no DataMember attribute, so data-contract serialization leaves it out;
		    /// only FirstItem and LastItem travel with the page.
		    /// </summary>
		    private  List<UserProfile> _items ;

		    public List<UserProfile> Items {
		    get => _items;
		    set => _items = value;
	    }
    }
}
#endregion


#line hidden
#line default
// ADD USER CODE END
#endregion
