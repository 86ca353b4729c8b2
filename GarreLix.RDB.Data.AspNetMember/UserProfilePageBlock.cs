/*
 * Groups a run of UserProfilePage objects into one block for paging, together with entity and page
 * totals and whether this block is the last.
 */
using System;
using System.Runtime.Serialization;



#region user code on aspnet_member.UserProfilePageBlock
#region HTMLCode About aspnet_member.UserProfilePageBlock
#endregion
#region CSCode About aspnet_member.UserProfilePageBlock
#endregion
#region File aspnet_member.UserProfilePageBlock.cs
namespace GarreLix.RDB.Data.AspNetMember
{
    [Serializable]
	[DataContract()]
	public class UserProfilePageBlock 
	{
		    /// <summary>
		    /// Totals are long while BlockCount is int; nothing here checks that they agree with
		    /// the Pages array.
		    /// </summary>
		    private long _totalEntities = 0;
		[DataMember()]
		    public long TotalEntities {
		    get
		    {
		    	 return _totalEntities;
		    }
		    set
		    {
		    	 _totalEntities = value;
		    }
	    }

		    private long _totalPages = 0;
		[DataMember()]
		    public long TotalPages {
		    get
		    {
		    	 return _totalPages;
		    }
		    set
		    {
		    	 _totalPages = value;
		    }
	    }

		    private int _blockCount = 0;
		[DataMember()]
		    public int BlockCount {
		    get
		    {
		    	 return _blockCount;
		    }
		    set
		    {
		    	 _blockCount = value;
		    }
	    }

		    private bool _isLastBlock;
		[DataMember()]
		    public bool IsLastBlock {
		    get => _isLastBlock;
		    set => _isLastBlock = value;
	    }

		    /// <summary>
		    /// Null until assigned, so readers must handle a block without pages.
		    /// </summary>
		    private UserProfilePage[] _pages;
		[DataMember()]
		    public UserProfilePage[] Pages 
	    {
		    get => _pages;
		    set => _pages = value;
	    }
    }
}
#endregion


#line hidden
#line default
// ADD USER CODE END
#endregion
