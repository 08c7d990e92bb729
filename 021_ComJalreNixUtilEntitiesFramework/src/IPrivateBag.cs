using System;
using System.Collections.Generic;

using Com.JalreNix.Util;

namespace Com.JalreNix.Util.Entities.Framework
{
	/// <summary>
	/// Interface for private bag elements.
	/// </summary>
	internal interface IPrivateBag
	{	
		/// <summary>
		/// Gets an object that is associated with a certain named key.
		/// </summary>
		/// <param name="name"> Key value that is associated with the object. </param>
		/// <returns> Object instance. </returns>
		Object GetBagObject(string name);

		/// <summary>
		/// Sets an object that is associated with a certain named key.
		/// </summary>
		/// <param name="name"> Key value that is associated with the object. </param>
		/// <param name="value"> Object instance. </param>
		Object SetBagObject(string name, Object value);

		/// <summary>
		/// Provide all keys (names) to access bag objects.
		/// </summary>
		IEnumerable<string> GetBagKeys();

		/// <summary>
		/// Clear object that is associated with a certain named key.
		/// </summary>
		/// <param name="name"> Key value that is associated with the object. </param>
		/// <returns> Object instance. </returns>
		Object ClearBagObject(string name);

		/// <summary>
		/// Clear all objects in bag.
		/// </summary>
		void ClearBagObjects();
	}
}
