using System;
using System.Collections.Generic;
using System.Net;

namespace Com.JalreNix.Util.DotNet
{
    /// <summary>
    /// Holds a copy of a credential item and hands it to network clients (MailKit, System.Net.Mail)
    /// as ICredentials; the NetworkCredential is made by PrepareCredential and dropped by
    /// ResetCredential.
    /// </summary>
    public class CredBucket : ICredentials
    {
        private readonly object _Lock = new object();
        private CItem _Item;
        private NetworkCredential _Credential;

        public CredBucket(CItem item)
        {
            _Item = CItemSimple.Duplicate(item);
        }

        public string UserName
        {
            get { lock (_Lock) { return _Item?.UserName ?? ""; } }
        }

        /// <summary>
        /// Makes the NetworkCredential of the item (user, password, domain).
        /// </summary>
        public void PrepareCredential(string domain = "")
        {
            lock (_Lock)
            {
                _Credential = _Item == null ? null : new NetworkCredential(_Item.UserName, _Item.Password, domain ?? "");
            }
        }

        /// <summary>
        /// The prepared credential (prepared now if needed) for any uri and authentication type.
        /// </summary>
        public NetworkCredential GetCredential(Uri uri, string authType)
        {
            lock (_Lock)
            {
                if (_Credential == null) PrepareCredential();
                return _Credential;
            }
        }

        /// <summary>
        /// Drops the prepared credential; a given item replaces the one held.
        /// </summary>
        public void ResetCredential(CItem item = null)
        {
            lock (_Lock)
            {
                _Credential = null;
                if (item != null)
                {
                    _Item?.Dispose();
                    _Item = CItemSimple.Duplicate(item);
                }
            }
        }
    }

    /// <summary>
    /// Credential items by name (case-insensitive), e.g. the credentials of a job's queries.
    /// </summary>
    public class CredBucketMulti : ICItem
    {
        private readonly Dictionary<string, CItem> _Items = new Dictionary<string, CItem>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Stores a copy of item under name, replacing an earlier one.
        /// </summary>
        public void Add(string name, CItem item)
        {
            lock (_Items)
            {
                if (_Items.TryGetValue(name, out CItem old)) old?.Dispose();
                _Items[name] = CItemSimple.Duplicate(item);
            }
        }

        public CItem GetContainer(string name)
        {
            lock (_Items)
            {
                return name != null && _Items.TryGetValue(name, out CItem item) ? CItemSimple.Duplicate(item) : null;
            }
        }
    }
}
