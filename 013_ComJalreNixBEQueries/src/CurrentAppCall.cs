using Com.JalreNix.Util.DotNet;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Com.JalreNix.BE.Queries
{
    /// <summary>
    /// The call a query executor runs in: its input container holds the credential items of the request
    /// (the job's cached query credentials), set by ExecutorMux for the async flow of one query execution.
    /// </summary>
    internal static class CurrentAppCall
    {
        private static readonly AsyncLocal<ICItem> _Items = new AsyncLocal<ICItem>();

        internal static ICItem Items
        {
            get { return _Items.Value; }
            set { _Items.Value = value; }
        }

        /// <summary>
        /// The input container of the current call; it gives no items when the call has none. The caller disposes it.
        /// </summary>
        public static Task<InputContainer> GetInputContainerAsync()
        {
            return Task.FromResult(new InputContainer(_Items.Value));
        }

        internal sealed class InputContainer : ICItem, IDisposable
        {
            private ICItem _Items;

            internal InputContainer(ICItem items)
            {
                _Items = items;
            }

            public CItem GetContainer(string name)
            {
                return _Items?.GetContainer(name);
            }

            public void Dispose()
            {
                _Items = null;
            }
        }
    }
}
