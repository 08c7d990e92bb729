/*
 * Passes every IRegistry member through to the wrapped instance. The members are virtual so
 * subclasses can override some of them, and the protected constructor means only subclasses can
 * create it.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Logging;
using System;
using System.Collections.Generic;

namespace Com.JalreNix.Base.Services
{
	public class RegistryDelegate<T> : IRegistry<T>
	{
		protected IRegistry<T> _delegate;

		protected RegistryDelegate(IRegistry<T> myDelegate)
		{
			_delegate = myDelegate;
		}

		public virtual bool CheckRegistry(T element)
		{
			return _delegate.CheckRegistry(element);
		}

		public virtual Int32 GetRegisteredCount()
		{
			return _delegate.GetRegisteredCount();
		}

		public virtual Int32 GetMaximumCount()
		{
			return _delegate.GetMaximumCount();
		}

		public virtual List<T> Items
		{
			get { return _delegate.Items; }
		}
	}
}
