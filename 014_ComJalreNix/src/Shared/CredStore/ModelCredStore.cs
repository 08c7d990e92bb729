/*
 * Splits the context contract: IPwdContext only converts stored items for reading, while
 * ICredContext adds conversion for storing and slot naming.
 */
using System;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.CredStore;

namespace Com.JalreNix.Shared.CredStore
{
	internal interface ICredContext : IPwdContext, IDisposable
	{
		CItemImpl ConvertToStore(CItem item);
		string GetSlot(CItem item);
		string GetSlot(string key);
		string[] GetSlots();
		string MakeSlotFilter(string slot);
	}

	internal interface IPwdContext : IDisposable
	{
		CItem ConvertFromStore(CItemImpl item);
	}
}
