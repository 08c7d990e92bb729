using System.Collections.Generic;
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.OData.WebApiHost
{
    internal static class EntityExtensions
    {
        /// <summary>Sets the computed properties of every entity of the collection.</summary>
        public static void SetComputedProps<T>(this IEnumerable<T> entities) where T : BaseEntity
        {
            BaseEntity.SetComputedProps(entities);
        }
    }
}
