/*
 * Fetches every page of several Graph collection requests: users, groups, group members and
 * memberships, user memberships, and directory objects by id. Each page is converted to
 * MSGraphEntity objects through a shared DisplayNameFilter. Every GetAllAsync overload runs the
 * same loop: request a page, pass it to FilterConverted, then follow NextPageRequest until there
 * is none, a page comes back empty, or the filter reports Done. Because the filter keeps its Count
 * and Done state between calls, its limit applies to the total across all pages. A filter that is
 * already Done ends the loop after one page with nothing added, so each query needs a fresh
 * filter.
 */
using Microsoft.Graph;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Com.JalreNix.Util.MSGraph
{
    public static class PagedCollectionExtensions
    {
        #region IGraphServiceUsersCollectionRequest
        /// <summary>
        /// Lists users. The filter must be non-null, because it is used on every page.
        /// </summary>
        public static async Task<List<MSGraphEntity>> GetAllAsync(this IGraphServiceUsersCollectionRequest pagedCollectionRq, DisplayNameFilter filter)
        {

            var result = new List<MSGraphEntity>();
            var request = pagedCollectionRq;
            // The loop ends normally when the last page's NextPageRequest is null.
            while (request != null)
            {
                var response = await request.GetAsync();
                // An empty page ends the loop even if a next-page request might exist.
                if (response.CurrentPage.Count <= 0)
                    break;

                // FilterConverted returns an already built list, so Count and Done are up to date
                // before the check below.
                result.AddRange(filter.FilterConverted(response.CurrentPage));
                request = response.NextPageRequest;

                // Checked after adding the page, so no further page is requested once the limit is
                // met. For example, with Max 100 and pages of 999 users, only the first page is
                // fetched.
                if (filter.Done)
                    break;
            }

            return result;
        }
        #endregion

        #region IGraphServiceGroupsCollectionRequest
        /// <summary>
        /// Lists groups, with the same loop and stop rules as the users overload.
        /// </summary>
        public static async Task<List<MSGraphEntity>> GetAllAsync(this IGraphServiceGroupsCollectionRequest pagedCollectionRq, DisplayNameFilter filter)
        {

            var result = new List<MSGraphEntity>();
            var request = pagedCollectionRq;
            while (request != null)
            {
                var response = await request.GetAsync();
                if (response.CurrentPage.Count <= 0)
                    break;

                result.AddRange(filter.FilterConverted(response.CurrentPage));
                request = response.NextPageRequest;

                if (filter.Done)
                    break;
            }

            return result;
        }
        #endregion

        #region IGroupMembersCollectionWithReferencesRequest
        /// <summary>
        /// Lists a group's direct members. Every object on each page is converted before filtering.
        /// </summary>
        public static async Task<List<MSGraphEntity>> GetAllAsync(this IGroupMembersCollectionWithReferencesRequest pagedCollectionRq, DisplayNameFilter filter)
        {

            var result = new List<MSGraphEntity>();
            var request = pagedCollectionRq;
            while (request != null)
            {
                var response = await request.GetAsync();
                if (response.CurrentPage.Count <= 0)
                    break;

                result.AddRange(filter.FilterConverted(response.CurrentPage));
                request = response.NextPageRequest;

                if (filter.Done)
                    break;
            }

            return result;
        }
        #endregion

        #region IGroupTransitiveMembersCollectionWithReferencesRequest
        /// <summary>
        /// Lists a group's transitive members, using the same paging loop.
        /// </summary>
        public static async Task<List<MSGraphEntity>> GetAllAsync(this IGroupTransitiveMembersCollectionWithReferencesRequest pagedCollectionRq, DisplayNameFilter filter)
        {

            var result = new List<MSGraphEntity>();
            var request = pagedCollectionRq;
            while (request != null)
            {
                var response = await request.GetAsync();
                if (response.CurrentPage.Count <= 0)
                    break;

                result.AddRange(filter.FilterConverted(response.CurrentPage));
                request = response.NextPageRequest;

                if (filter.Done)
                    break;
            }

            return result;
        }
        #endregion

        #region IGroupMemberOfCollectionWithReferencesRequest
        /// <summary>
        /// Lists the objects this group is a direct member of.
        /// </summary>
        public static async Task<List<MSGraphEntity>> GetAllAsync(this IGroupMemberOfCollectionWithReferencesRequest pagedCollectionRq, DisplayNameFilter filter)
        {

            var result = new List<MSGraphEntity>();
            var request = pagedCollectionRq;
            while (request != null)
            {
                var response = await request.GetAsync();
                if (response.CurrentPage.Count <= 0)
                    break;

                result.AddRange(filter.FilterConverted(response.CurrentPage));
                request = response.NextPageRequest;

                if (filter.Done)
                    break;
            }

            return result;
        }

        #endregion

        #region IGroupTransitiveMemberOfCollectionWithReferencesRequest
        /// <summary>
        /// Lists the objects this group is a member of, directly or transitively.
        /// </summary>
        public static async Task<List<MSGraphEntity>> GetAllAsync(this IGroupTransitiveMemberOfCollectionWithReferencesRequest pagedCollectionRq, DisplayNameFilter filter)
        {
            var result = new List<MSGraphEntity>();
            var request = pagedCollectionRq;
            while (request != null)
            {
                var response = await request.GetAsync();
                if (response.CurrentPage.Count <= 0)
                    break;

                result.AddRange(filter.FilterConverted(response.CurrentPage));
                request = response.NextPageRequest;

                if (filter.Done)
                    break;
            }

            return result;
        }
        #endregion

        #region Helper for user memberOf ..
        /// <summary>
        /// Lists the objects a user is a direct member of.
        /// </summary>
        public static async Task<List<MSGraphEntity>> GetAllAsync(this IUserMemberOfCollectionWithReferencesRequest pagedCollectionRq, DisplayNameFilter filter)
        {
            var result = new List<MSGraphEntity>();
            var request = pagedCollectionRq;
            while (request != null)
            {
                var response = await request.GetAsync();
                if (response.CurrentPage.Count <= 0)
                    break;

                result.AddRange(filter.FilterConverted(response.CurrentPage));
                request = response.NextPageRequest;

                if (filter.Done)
                    break;
            }

            return result;
        }

        /// <summary>
        /// Lists a user's direct and transitive memberships, with the same stop rules.
        /// </summary>
        public static async Task<List<MSGraphEntity>> GetAllAsync(this IUserTransitiveMemberOfCollectionWithReferencesRequest pagedCollectionRq, DisplayNameFilter filter)
        {
            var result = new List<MSGraphEntity>();
            var request = pagedCollectionRq;
            while (request != null)
            {
                var response = await request.GetAsync();
                if (response.CurrentPage.Count <= 0)
                    break;

                result.AddRange(filter.FilterConverted(response.CurrentPage));
                request = response.NextPageRequest;

                if (filter.Done)
                    break;
            }

            return result;
        }
        #endregion

        #region IDirectoryObjectGetByIdsRequest
        /// <summary>
        /// Looks up directory objects by id. This request is sent with PostAsync instead of
        /// GetAsync, but paging, filtering and stop rules are the same.
        /// </summary>
        public static async Task<List<MSGraphEntity>> GetAllAsync(this IDirectoryObjectGetByIdsRequest pagedCollectionRq, DisplayNameFilter filter)
        {

            var result = new List<MSGraphEntity>();
            var request = pagedCollectionRq;
            while (request != null)
            {
                var response = await request.PostAsync();
                if (response.CurrentPage.Count <= 0)
                    break;

                result.AddRange(filter.FilterConverted(response.CurrentPage));
                request = response.NextPageRequest;

                if (filter.Done)
                    break;
            }

            return result;
        }
        #endregion
    }
}
