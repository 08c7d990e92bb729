namespace Com.JalreNix.UI.ClientModel
{
	/// <summary>
	/// Marks the body of an OData action call (the *Params classes of _ODataActions): its public
	/// properties are posted as the JSON object of the action's parameters, named as the server
	/// registers them.
	/// </summary>
	public interface IODataActionParams
	{
	}
}
