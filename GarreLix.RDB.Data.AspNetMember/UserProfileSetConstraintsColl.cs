/*
 * Packages a list of UserProfileSetConstraints for transfer, together with a long total count and
 * a string next-page identifier.
 */
using System;
using System.Runtime.Serialization;








#region user code on aspnet_member.UserProfileSetConstraintsColl
#region HTMLCode About aspnet_member.UserProfileSetConstraintsColl
#endregion
#region CSCode About aspnet_member.UserProfileSetConstraintsColl
#endregion
#region File aspnet_member.UserProfileSetConstraintsColl.cs
namespace GarreLix.RDB.Data.AspNetMember
{
    [Serializable]
	[DataContract()]
	public class UserProfileSetConstraintsColl 
	{
		    private  long _allCounts ;
		[DataMember()]
		    public long AllCounts {
		    get => _allCounts;
		    set => _allCounts = value;
	    }

		    private  string _nextPageId ;
		[DataMember()]
		    public string NextPageId {
		    get => _nextPageId;
		    set => _nextPageId = value;
	    }

		    /// <summary>
		    /// Null until assigned; nothing here ties its length to AllCounts.
		    /// </summary>
		    private UserProfileSetConstraints[] _availableOnes;
		[DataMember()]
		    public UserProfileSetConstraints[] AvailableOnes 
	    {
		    get => _availableOnes;
		    set => _availableOnes = value;
	    }
    }
}
#endregion


#line hidden
#line default
// ADD USER CODE END
#endregion
