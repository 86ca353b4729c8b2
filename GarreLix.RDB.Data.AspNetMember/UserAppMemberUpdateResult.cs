/*
 * Carries the outcome of saving one UserAppMember: two integer status codes, the item as stored, a
 * conflicting item and a printable description of the stored item.
 */
using System;
using System.Runtime.Serialization;



#region user code on aspnet_member.UserAppMemberUpdateResult
#region HTMLCode About aspnet_member.UserAppMemberUpdateResult
#endregion
#region CSCode About aspnet_member.UserAppMemberUpdateResult
#endregion
#region File aspnet_member.UserAppMemberUpdateResult.cs
namespace GarreLix.RDB.Data.AspNetMember
{
    [Serializable]
	[DataContract()]
	public class UserAppMemberUpdateResult : IUpdateResult 
	{
		    /// <summary>
		    /// Both status codes default to 0 and are plain values; nothing here checks or
		    /// interprets them.
		    /// </summary>
		    private int _opStatus = 0;
		[DataMember()]
		    public int OpStatus {
		    get
		    {
		    	 return _opStatus;
		    }
		    set
		    {
		    	 _opStatus = value;
		    }
	    }

		    private int _relatedOpStatus = 0;
		[DataMember()]
		    public int RelatedOpStatus {
		    get
		    {
		    	 return _relatedOpStatus;
		    }
		    set
		    {
		    	 _relatedOpStatus = value;
		    }
	    }

		    /// <summary>
		    /// Both item references are null until assigned, and EntityInfo reads only UpdatedItem.
		    /// </summary>
		    private  UserAppMember _updatedItem ;
		[DataMember()]
		    public UserAppMember UpdatedItem {
		    get => _updatedItem;
		    set => _updatedItem = value;
	    }

		    private  UserAppMember _conflictItem ;
		[DataMember()]
		    public UserAppMember ConflictItem {
		    get => _conflictItem;
		    set => _conflictItem = value;
	    }
		
		/// <summary>
		/// Returns "NULL" when UpdatedItem is unset, otherwise its multi-line ToString text, which
		/// omits the comment.
		/// </summary>
		public String EntityInfo
		{
		    get { 
			 return	UpdatedItem == null ? "NULL" : UpdatedItem.ToString();
			}
		}
    }
}
#endregion


#line hidden
#line default
// ADD USER CODE END
#endregion
