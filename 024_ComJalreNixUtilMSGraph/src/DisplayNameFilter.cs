/*
 * Narrows lists of Graph users, groups or converted entities to those whose display name contains
 * a search text, and caps the total number of matches across successive calls. The constructor
 * fixes the lowercased filter text and the limit, and each FilterFrom or FilterConverted call adds
 * its matches to Count through _CountFiltered, which sets Done once the limit is reached. One
 * instance therefore carries its count across all the pages of a single query.
 */
using Microsoft.Graph;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Com.JalreNix.Util.MSGraph
{
    public class DisplayNameFilter
    {
        public DisplayNameFilter(int max = 0, string filterstr = null)
        {
            // Whitespace-only text trims to an empty string, so FilterOff is true for it as well.
            Filter = string.IsNullOrEmpty(filterstr) ? null : filterstr.Trim().ToLower(CultureInfo.CurrentCulture);
            FilterOff = string.IsNullOrEmpty(Filter);
            Done = false;

            Max = max;
            Count = 0;
        }

        // Filtering    
        public int Max { get; }
        public string Filter { get; }
        public bool FilterOff { get; }
        public bool Done { get; private set; }
        public int Count { get; private set; }


        // Filter count
        private IEnumerable<T> _CountFiltered<T>(List<T> matches) 
        {
            var lcount = Count;
            Count += matches.Count;

            // A Max of zero or below means no limit. Reaching exactly Max also falls through to
            // the clamp below and sets Done.
            if ((Max <= 0) || (Count < Max))
                return matches;

            Count = Max;
            Done = true;
            // Keeps only the room left before this call. For example, with Max 10, Count 7 and
            // five matches, Count becomes 12 and is clamped to 10, and the first 3 matches are
            // returned. Once Done is set, later calls return nothing.
            return matches.Take(Max - lcount).ToList();
        }

        #region Filter
        private bool _Filterfunc(string toFilter, bool withCase = false)
        {
            // Entities without a display name never match an active filter.
            if (string.IsNullOrEmpty(toFilter))
                return false;

            if (!withCase)
                toFilter = toFilter.ToLower(CultureInfo.CurrentCulture);

            return toFilter.Contains(Filter);
        }

        public IEnumerable<MSGraphEntity> FilterConverted<T>(IList<T> input) where T : Entity
        {
            var converted = input.ToList().ConvertAll(MSGraphEntity.ConvertTo);
            if (!FilterOff)
                converted = converted.Where(entity => _Filterfunc(_GetDisplayName(entity))).ToList();

            return _CountFiltered(converted);
        }

        private string _GetDisplayName(MSGraphEntity entity)
        {
            return entity.GetPropertyAsString(MSGraphEntity.AADProperty.DisplayName);
        }

        public IEnumerable<T> FilterFrom<T>(IList<T> input) where T : Entity
        {
            var matches = FilterOff ? input.ToList() : input.Where(elem => _Filterfunc(_GetDisplayName(elem))).ToList();
            return _CountFiltered(matches);
        }

        private string _GetDisplayName(Entity elem)
        {
            // Only User and Group give a display name here. Other entity types yield null and are
            // dropped while filtering is on.
            if ((elem as User) != null)
                return (elem as User).DisplayName;

            if ((elem as Group) != null)
                return (elem as Group).DisplayName;

            return null;
        }
        #endregion
    }
}
