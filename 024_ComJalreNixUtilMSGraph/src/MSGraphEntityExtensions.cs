/*
 * Wraps Graph entities, users or groups in MSGraphEntity objects that carry the same requested
 * property names. It also maps the entity kind to its OData type name. The three ConvertTo
 * overloads differ only in list element type and keep the input order.
 */
using Microsoft.Graph;
using System.Collections.Generic;

namespace Com.JalreNix.Util.MSGraph
{
    public static class MSGraphEntityExtensions
    {
        /// <summary>
        /// One wrapper is built per item, so the result has the same count as the input, and an
        /// empty list gives an empty list.
        /// </summary>
        public static List<MSGraphEntity> ConvertTo(this List<Entity> items, string[] propertiesToLoad)
        {
            var result = new List<MSGraphEntity>();
            foreach (var entity in items)
            {
                result.Add(new MSGraphEntity(entity, propertiesToLoad));
            }

            return result;
        }
        public static List<MSGraphEntity> ConvertTo(this List<User> items, string[] propertiesToLoad)
        {
            var result = new List<MSGraphEntity>();
            foreach (var entity in items)
            {
                result.Add(new MSGraphEntity(entity, propertiesToLoad));
            }

            return result;
        }
        public static List<MSGraphEntity> ConvertTo(this List<Group> items, string[] propertiesToLoad)
        {
            var result = new List<MSGraphEntity>();
            foreach (var entity in items)
            {
                result.Add(new MSGraphEntity(entity, propertiesToLoad));
            }

            return result;
        }

        /// <summary>
        /// User and Group map to their Graph OData type names, and any other value returns a fixed
        /// fallback string, so this never returns null.
        /// </summary>
        internal static string ToODataType(this MSGraphEntity.ObjectType objType)
        {
            switch (objType)
            {
                case MSGraphEntity.ObjectType.User:
                    return "microsoft.graph.user";

                case MSGraphEntity.ObjectType.Group:
                    return "microsoft.graph.group";

                default:
                    return "unknonw";
            }
        }
    }
}
