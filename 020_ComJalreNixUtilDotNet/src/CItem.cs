using System;
using System.Security;

namespace Com.JalreNix.Util.DotNet
{
    /// <summary>
    /// Credential item: a target (store key), a user name and a password held as SecureString.
    /// Password hands out copies, so callers may dispose what they get; the item owns its own copy.
    /// </summary>
    public abstract class CItem : IDisposable
    {
        private SecureString _Password;

        public string TargetName { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// Expiry of a token item; DateTime.MinValue when the item does not expire.
        /// </summary>
        public DateTime ValidUntil { get; set; }

        public virtual SecureString Password
        {
            get { return _Password?.Copy(); }
            set
            {
                _Password?.Dispose();
                _Password = value?.Copy();
            }
        }

        protected CItem(string target, string user, SecureString pwd)
        {
            TargetName = target;
            UserName = user;
            _Password = pwd?.Copy();
        }

        protected CItem(CItem item)
        {
            if (item == null) return;
            TargetName = item.TargetName;
            UserName = item.UserName;
            ValidUntil = item.ValidUntil;
            _Password = item._Password?.Copy();
        }

        /// <summary>
        /// True when the item holds no password (none or an empty one).
        /// </summary>
        public bool IsEmpty()
        {
            return _Password == null || _Password.Length == 0;
        }

        public abstract CItem Copy();

        public override string ToString()
        {
            return string.Format("{0} ({1})", TargetName, UserName);
        }

        #region IDisposable Support
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _Password?.Dispose();
            }
            _Password = null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }

    /// <summary>
    /// Plain credential item, e.g. a token from a password server or a copy handed to a job.
    /// </summary>
    public class CItemSimple : CItem
    {
        public CItemSimple(string target, string user, SecureString pwd) : base(target, user, pwd) { }

        public CItemSimple(CItem item) : base(item) { }

        /// <summary>
        /// Copy of any item as a CItemSimple; null stays null.
        /// </summary>
        public static CItem Duplicate(CItem item)
        {
            return item == null ? null : new CItemSimple(item);
        }

        public override CItem Copy()
        {
            return new CItemSimple(this);
        }
    }

    public static class CItemExtensions
    {
        /// <summary>
        /// Null-safe <see cref="CItemSimple.Duplicate(CItem)"/>.
        /// </summary>
        public static CItem Duplicate(this CItem item)
        {
            return CItemSimple.Duplicate(item);
        }
    }

    /// <summary>
    /// Credential item as credential stores read and write it: besides the password it carries the
    /// raw store data (Blob), which is wiped on Clear and Dispose.
    /// </summary>
    public class CItemImpl : CItem
    {
        private byte[] _Blob;

        public byte[] Blob
        {
            get { return _Blob; }
            set
            {
                if (!ReferenceEquals(_Blob, value)) Crypto.DPUtils.CleanBytes(_Blob);
                _Blob = value;
            }
        }

        /// <summary>
        /// Setting the password wipes the Blob, the stale store form of the old one.
        /// </summary>
        public override SecureString Password
        {
            get { return base.Password; }
            set
            {
                base.Password = value;
                Blob = null;
            }
        }

        public CItemImpl(string target, string user) : base(target, user, null) { }

        public CItemImpl(string target, string user, SecureString pwd) : base(target, user, pwd) { }

        /// <summary>
        /// Copy of item (with a copy of its Blob if it is a CItemImpl); null gives an empty item.
        /// </summary>
        public CItemImpl(CItem item) : base(item)
        {
            byte[] blob = (item as CItemImpl)?._Blob;
            if (blob != null) _Blob = (byte[])blob.Clone();
        }

        public CItemImpl CopyImpl()
        {
            return new CItemImpl(this);
        }

        public override CItem Copy()
        {
            return CopyImpl();
        }

        /// <summary>
        /// Wipes the secrets (password and blob); target and user stay.
        /// </summary>
        public void Clear()
        {
            Password = null;
            Blob = null;
        }

        /// <summary>
        /// The item itself when it is a CItemImpl; otherwise null and the error text says why.
        /// </summary>
        public static CItemImpl ExtractImpl(CItem item, out string error)
        {
            CItemImpl ret = item as CItemImpl;
            error = ret == null ? DbgComplainType(item) : "";
            return ret;
        }

        /// <summary>
        /// Error text (asserted in debug logs) for an item that is not a CItemImpl.
        /// </summary>
        public static string DbgComplainType(CItem item)
        {
            string error = item == null
                ? "No credential item."
                : string.Format("Unexpected credential item type '{0}' ({1}).", item.GetType().Name, item.TargetName);
            Logging.Log.Util.DbgAssert(item == null, error);
            return error;
        }

        protected override void Dispose(bool disposing)
        {
            Crypto.DPUtils.CleanBytes(_Blob);
            _Blob = null;
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Gives named credential items, e.g. the credentials cached for a job's queries.
    /// </summary>
    public interface ICItem
    {
        /// <summary>
        /// A copy of the item stored under name (the caller disposes it), or null.
        /// </summary>
        CItem GetContainer(string name);
    }
}
