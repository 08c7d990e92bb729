namespace Com.JalreNix.Util.Entities.Framework
{
	/// <summary>Interface to be implemented by event couplings where M and N are different and the event sink can access both linked entites as schema properties.</summary>
	public interface IMN
	{
		/// <summary>
		/// Returns an instance of the left element of this event coupling.
		/// </summary>
		BaseEntity GetToMBase();

		/// <summary>
		/// Returns an instance of the right element of this event coupling.
		/// </summary>
		BaseEntity GetToNBase();

		/// <summary>
		/// Returns the ID of the left element of this event coupling.
		/// </summary>
		long GetToM_ID();

		/// <summary>
		/// Returns the ID of the right element of this event coupling.
		/// </summary>
		long GetToN_ID();

		/// <summary>
		/// Gets sequence number that defines the generic order of this event coupling in which it is being currently processed.
		/// </summary>
		int GetSeqNumber();

		/// <summary>
		/// Sets sequence number that defines the generic order of this event coupling in which it is being currently processed.
		/// </summary>
		void SetSeqNumber(int value);
	}
}
