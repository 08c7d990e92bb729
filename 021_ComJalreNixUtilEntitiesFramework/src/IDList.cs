/*
 * Converts between entity ID lists and comma-separated ID strings, and resolves IDs to entities
 * through an EntityContext. Serializing with normalize drops zero IDs, removes duplicates and
 * sorts. Parsing turns every bad piece into 0, so a later normalized serialization quietly removes
 * it. The comparison helpers reuse the same normalization so that lists compare regardless of
 * order and repetition.
 */
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Com.JalreNix.Util.Entities.Framework {

    public static class IDList {
        private const char   SEPARATOR    = ',';
        private const string SEPARATORSTR = ",";

        /*** Normalize (simple variant):
         *   Eliminates duplicates, sorts list - this is useful for list comparison
         */
        public static string Normalize(string idlist, char sep=SEPARATOR) { return ToSerializedIDs(ToIDs(idlist,sep).ToList()); }  // mapping methods convert
        /// <summary>
        /// Removes duplicates and sorts but keeps zero, unlike the normalized serialization.
        /// </summary>
        public static List<long> Normalize(IEnumerable<long> IDs) { return IDs.Distinct().OrderBy(i => i).ToList(); }  // nothing to convert 

        #region From Entities To Serialized IDs

        /// <summary>
        /// Null entities map to ID 0, so normalization leaves them out.
        /// </summary>
        public static string ToSerializedIDs(this IEnumerable<BaseEntity> entities, bool normalize=true) { return ToSerializedIDs(ToIDs(entities), normalize);  }
        public static string ToSerializedIDs(this IEnumerable<long> IDs, bool normalize=true) { 
            // With normalize set to false, the IDs are written exactly as given, including zeros,
            // duplicates and their order.
            var idset = normalize  ?  IDs.Where(id => id != 0).Distinct().OrderBy(i => i)  :  IDs;
            var idstrings = idset.Select(id => Convert.ToString(id));
            return String.Join(SEPARATORSTR, idstrings);
        }
        public static string ToSerializedIDs(this long ID, bool normalize = true)
        {
            // With normalize, a zero ID serializes to an empty string. Without it, a zero ID
            // serializes to "0".
            if (normalize && ID == 0)
                return String.Empty;
            return Convert.ToString(ID);
        }
        #endregion From Entities To Serialized IDs


        #region From Serialized IDs To Entities

        public static IEnumerable<long> ToIDs(this IEnumerable<BaseEntity> entities) { 
            return entities.Select(entity => (entity != null) ? entity.ID : 0L);
        }
        /// <summary>
        /// Null or whitespace input gives an empty list. Each piece becomes one entry, so "1,,2"
        /// gives [1,0,2] because the empty piece fails to parse.
        /// </summary>
        public static IEnumerable<long> ToIDs(this string serializedIDs, char sep=SEPARATOR) { 
            var valid_ids_list = new List<long>();
            if (String.IsNullOrWhiteSpace(serializedIDs))
                return valid_ids_list;
            var id_substrings = serializedIDs.Split(new char[] { sep });
            foreach (var s in id_substrings) { 
                long id = 0; // ...guarantee '0' id for all invalid pieces
                try { id = Convert.ToInt64(s);
                } catch (Exception) { Log.FrmWrk.DbgAssertFormat(false, "Failed to parse serialized IDs - ignoring '{0}'.", s); }
                valid_ids_list.Add(id);
            }
            return valid_ids_list;
        }
        /// <summary>
        /// The same parsing as ToIDs but to Int32. Pieces that are out of range or malformed become
        /// 0.
        /// </summary>
        public static IEnumerable<int> ToIntIDs(string serializedIDs, char sep = SEPARATOR) {
            var valid_ids_list = new List<int>();
            if (String.IsNullOrWhiteSpace(serializedIDs))
                return valid_ids_list;
            var id_substrings = serializedIDs.Split(new char[] { sep });
            foreach (var s in id_substrings) {
                int id = 0; // ...guarantee '0' id for all invalid pieces
                try { id = Convert.ToInt32(s);
                } catch (Exception) { Log.FrmWrk.DbgAssertFormat(false, "Failed to parse serialized IDs to Int32 - ignoring '{0}'.", s); }
                valid_ids_list.Add(id);
            }
            return valid_ids_list;
        }

        /// <summary>
        /// Writes the IDs in the given order with no normalization.
        /// </summary>
        public static string ToSerializedIntIDs(IEnumerable<int> IDs)
        {
            var idstrings = IDs.Select(id => Convert.ToString(id));
            return String.Join(SEPARATORSTR, idstrings);
        }

        #endregion From Serialized IDs To Entities


        public static bool ContainsID(string serializedIDs, long ID, char sep=SEPARATOR) {
            // For example, ID 3 in "13,25" passes the substring test. The parsed list then rejects
            // it.
            if (!serializedIDs.Contains(ID.ToString())) // an optimization
                return false;
            return ContainsID(ToIDs(serializedIDs, sep), ID);  // only the use of list is safe
        }
        public static bool ContainsID(this IEnumerable<long> IDs, long ID) { return IDs.Contains(ID); }

        public static bool AreEqual(IEnumerable<long> IDs1, IEnumerable<long> IDs2, bool normalize=true) { 
            var children1 = normalize  ?  IDs1.Distinct().OrderBy(i => i)  :  IDs1;
            var children2 = normalize  ?  IDs2.Distinct().OrderBy(i => i)  :  IDs2;
            return children1.SequenceEqual(children2);
        }
        /// <summary>
        /// Without normalization the raw strings are compared, so "1,2" and "2,1" differ. With it,
        /// "2,1,1" equals "1,2".
        /// </summary>
        public static bool AreEqual(string serializedIDs1, string serializedIDs2, bool normalize, char sep=SEPARATOR) {  // compare a normalized version
            if (normalize) {
                serializedIDs1 = Normalize(serializedIDs1, sep);
                serializedIDs2 = Normalize(serializedIDs2, sep);
            }
            return serializedIDs1.Equals(serializedIDs2);
        }

        public static IEnumerable<EntityType> ToEntities<EntityType>(IEnumerable<long> IDs, EntityContext ctx, bool validOnly=false, bool normalize=true) where EntityType: BaseEntity {
            // Duplicates are removed and the IDs sorted, but zeros are kept.
            var IDlist = normalize  ?  IDs.Distinct().OrderBy(i => i)  :  IDs;
            return ctx.GetEntities<EntityType>(IDlist, validOnly);  // maps return to 0-entity if not found, removes ghosts if validOnly
        }
        /// <summary>
        /// Parses with the default comma separator.
        /// </summary>
        public static IEnumerable<EntityType> ToEntities<EntityType>(this string serializedIDs, EntityContext ctx, bool validOnly=false, bool normalize=true) where EntityType: BaseEntity {
            return ToEntities<EntityType>(ToIDs(serializedIDs), ctx, validOnly, normalize);
        }
        public static IEnumerable<BaseEntity> ToEntities(EntitySchema schema, string serializedIDs, EntityContext ctx, bool validOnly, bool normalize=true) {
            var idlist = ToIDs(serializedIDs);
            return ToEntities(schema, idlist, ctx, validOnly, normalize);
        }
        public static IEnumerable<BaseEntity> ToEntities(EntitySchema schema, IEnumerable<long> IDs, EntityContext ctx, bool validOnly, bool normalize=true) {
            var IDlist = normalize  ?  IDs.Distinct().OrderBy(i => i)  :  IDs;
            return ctx.GetEntities(schema, IDlist, validOnly);  // maps return to 0-entity if not found, removes ghosts if validOnly
        }
        public static string DisplayList(this IEnumerable<BaseEntity> entities, string NullString=null) { return DisplayList(", ", entities, NullString); }
        /// <summary>
        /// Null entities are skipped unless NullString is given, in which case NullString stands in
        /// for each of them.
        /// </summary>
        public static string DisplayList(string sep, IEnumerable<BaseEntity> entities, string NullString=null) {
            var names = new List<string>();
            foreach (var ent in entities)
                if (ent != null)
                    names.Add(ent.DisplayName);
                else if (NullString != null)
                    names.Add(NullString);
            return String.Join(sep, names);
        }
        public static string[] FromDisplayList(string displayList) {
            // Splits on commas and drops empty entries without trimming. "a, b" therefore gives
            // "a" and " b".
            return displayList.Split(new char[] { SEPARATOR },  StringSplitOptions.RemoveEmptyEntries);
        }

    }
}
