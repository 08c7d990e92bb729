using System;
using System.Linq.Expressions;

namespace Com.JalreNix.BE.DataMgr.SqlCe
{
    /// <summary>
    /// One licensed end user, keyed by Item. EnabledCounter counts how often the licensee was
    /// enabled; Disabled is the UTC time of the last disable.
    /// </summary>
    public class EndUserLicensee
    {
        public string Item { get; set; }
        public bool Enabled { get; set; }
        public int EnabledCounter { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Disabled { get; set; }

        /// <summary>
        /// Filters for the row of this Item; the store compares text case-insensitively.
        /// </summary>
        public Expression<Func<EndUserLicensee, bool>> ItemEquals()
        {
            var item = Item;
            return x => x.Item == item;
        }

        public Expression<Func<EndUserLicensee, bool>> IsEnabled()
        {
            var item = Item;
            return x => x.Item == item && x.Enabled;
        }

        public Expression<Func<EndUserLicensee, bool>> IsDisabled()
        {
            var item = Item;
            return x => x.Item == item && !x.Enabled;
        }
    }
}
