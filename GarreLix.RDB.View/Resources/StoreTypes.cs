namespace GarreLix.RDB.View.Resources
{
	///<summary>
	///	Represents the types of data stores: 
	///	<code>Common, 
	///		 Common block, 
	///		 Application, 
	///		 Application block</code>
	///</summary>
	public enum StoreTypes
	{
		/// <summary>
		/// Four store kinds, a common and an application one, each in short and block form.
		/// </summary>
		CommonShortResources,
		CommonBlockResources,
		ShortResources,
		BlockResources,	
	}
}
