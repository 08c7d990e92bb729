/*
 * Sends OData requests to a backend and writes the results into a caller-supplied
 * IScriptDataMgr<PSScript> that the caller reads afterwards. Public methods build a parameter
 * object and pass it to a private helper that posts or gets. The helper then either updates the
 * store's dictionaries itself or hands the returned list to a callback that replaces a cached
 * collection. Each helper reports failure as a string (the response's error message or a caught
 * exception's message) and returns an empty string on success. SetTeams filters on the role and
 * owner IDs that SetCurrentUser stores, so GetAppStatsAsync has to finish before GetTeamsAsync.
 */
using Com.JalreNix.UI.ClientModel;
using static Com.JalreNix.UI.ClientModel._ODataActions.PSScript;
using static Com.JalreNix.Util.RestClient.SimpleRestClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Com.JalreNix.UI.ISEAddOn.Model
{
    public class RestClient
    {
        
        #region members and properties

        /// <summary>
        /// Every callback and helper mutates this store; nothing is returned to the caller except
        /// the status string.
        /// </summary>
        private IScriptDataMgr<PSScript> _dataManager;
        /// <summary>
        /// The POST helpers prefix it to the request path; the GET helpers pass it alongside a
        /// relative path.
        /// </summary>
        private string _backendUri { get; set; }

        #endregion

        #region constructors
        public RestClient(string backendUri, IScriptDataMgr<PSScript> dataMgr)
        {
            _backendUri = backendUri;
            _dataManager = dataMgr;
        }

        #endregion

        #region privates

        private async Task<string> PostODataSetPsScriptContentAsync(long id, SetScriptContentParams param)
        {
            // Placeholders are out of order, so for script 42 this yields
            // "<ClassName>(42)/<SetScriptContent>" appended to the base URI.
            var uri = _backendUri + string.Format("{0}({2})/{1}", PSScript.Schema.ClassName, SetScriptContent, id);
            try
            {
                var result = await PostRESTTypeAsync<ODataWrapperV4<List<PSScript>>, SetScriptContentParams>(
                    _backendUri,
                    uri,
                    param);

                // On an error response the store is left untouched.
                if (result.IsError)
                    return result.errormsg;
                
                // Only the first returned script is kept; the ContainsKey branch upserts it,
                // because Dictionary.Add throws on an existing key.
                if (result.result.Value != null && result.result.Value.Count > 0)
                {
                    if (_dataManager.Values.ContainsKey(result.result.Value[0].ID))
                        _dataManager.Values[result.result.Value[0].ID] = result.result.Value[0];
                    else
                        _dataManager.Values.Add(result.result.Value[0].ID, result.result.Value[0]);
                }
            }
            catch (Exception ex)
            {
                // Any exception raised during the request or the store update is returned as its
                // message, so the helper's own work never throws to the caller.
                return ex.Message;
            }

            return string.Empty;
        }

        private async Task<string> PostODataGetPsScriptContentAsync(long id, GetScriptContentParams param)
        {
            var uri = _backendUri + string.Format("{0}({2})/{1}",
                PSScript.Schema.ClassName,
                GetScriptContent, 
                id);
            try
            {
                var result = await PostRESTTypeAsync<ODataWrapperV4<List<ScriptContent>>, GetScriptContentParams>(
                    _backendUri,
                    uri,
                    param);

                if (result.IsError)
                    return result.errormsg;

                if (result.result.Value != null && result.result.Value.Count > 0)
                {
                    // Content is keyed by the requested id, since ScriptContent carries only the
                    // Base64 data; GetData throws FormatException on invalid Base64, which the
                    // catch below returns as a message.
                    if(_dataManager.Content.ContainsKey(id))
                        _dataManager.Content[id] = result.result.Value[0].GetData();
                    else
                        _dataManager.Content.Add(id, result.result.Value[0].GetData());
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return string.Empty;
        }

        private async Task<string> PostODataCreateScriptAsync(CreateScriptParams param)
        {
            // No id segment here: the path is "<base><ClassName>/<CreateScript>".
            var uri = _backendUri + PSScript.Schema.ClassName + '/' + CreateScript;
            try
            {
                var result = await PostRESTTypeAsync<ODataWrapperV4<List<PSScript>>, CreateScriptParams>(
                    _backendUri,
                    uri,
                    param);

                if (result.IsError)
                    return result.errormsg;

                // Each returned script is upserted and its ID appended to LastUploads, which this
                // class never clears, so it accumulates across uploads.
                foreach(var res in result.result.Value)
                {
                    if (_dataManager.Values.ContainsKey(res.ID))
                        _dataManager.Values[res.ID] = res;
                    else
                        _dataManager.Values.Add(res.ID, res);

                    _dataManager.LastUploads.Add(res.ID);
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return string.Empty;
        }

        /// <summary>
        /// Fetches a whole entity set; the callback runs only on success and decides how the store
        /// changes.
        /// </summary>
        private async Task<string> PostODataGetAsync<T>(string item, Action<List<T>> callback)
            where T : Util.Entities.Framework.BaseEntity
        {
            try
            {
                var result = await GetRESTTypeAsync<ODataWrapperV4<List<T>>>(_backendUri, item);
                if (result.IsError)
                    return result.errormsg;

                callback.Invoke(result.result.Value);
                
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return string.Empty;
        }

        private async Task<string> PostODataGetByIDAsync<T>(string item, long id, Action<T> callback)
            where T : Util.Entities.Framework.BaseEntity
        {
            try
            {
                // For item "PSScript" and id 7 the path is "PSScript(7)".
                string uri = string.Format(item + "({0})", id);
                var result = await GetRESTTypeAsync<T>(_backendUri, uri);

                if (result.IsError)
                    return result.errormsg;

                // A non-error response that did not deserialize yields a message containing the
                // raw JSON.
                if (result.result == null)
                    return string.Format("Request {0} failed.\r\nResponse message:\r\n{1}", uri, result.json);

                callback.Invoke(result.result);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return string.Empty;

        }

        #endregion

        #region callbacks
        /// <summary>
        /// Each item overwrites the user fields, so only the last AppStats item's values remain.
        /// Owner IDs are split on commas with empty entries dropped, and unparsable parts are
        /// skipped: "3,,12,x" gives [3, 12], and a null string gives an empty list.
        /// </summary>
        private void SetCurrentUser(List<AppStats> items)
        {
            char[] charSeparators = new char[] { ',' };
            foreach (var item in items)
            {
                _dataManager.CurrentUser = item.RT_DynCurrentUser;
                _dataManager.CurrentUserRoleID = item.RT_DynCurrentUserRoleID;
                _dataManager.CurrentUserAccounts = item.RT_DynCurrentUserAccounts;
                _dataManager.CurrentUserOwnerIDs = new List<long>();
                
                foreach (var val in item.RT_IDLIST_DynCurrentUserOwnerIDs?.Split(charSeparators, StringSplitOptions.RemoveEmptyEntries) ?? new string[0])
                {
                    long lID;
                    if (long.TryParse(val, out lID))
                        _dataManager.CurrentUserOwnerIDs.Add(lID);
                }
            }
        }

        private void SetTagItems(List<TagItem> items)
        {
            // The store's list is cleared and refilled in place, so any holder of that list
            // instance sees the new items; TagItems must already be non-null.
            _dataManager.TagItems.Clear();
            foreach (var dg in items)
                _dataManager.TagItems.Add(dg);
        }

        private void SetPsScripts(List<PSScript> items)
        {
            // Replaces the whole cache; a duplicate ID in the response makes Add throw, which
            // PostODataGetAsync returns as its message.
            _dataManager.Values.Clear();
            foreach (var dg in items)
            {
                _dataManager.Values.Add(dg.ID, dg);
            }
        }

        private void SetPsScript(PSScript script)
        {
            if (_dataManager.Values.ContainsKey(script.ID))
                _dataManager.Values[script.ID] = script;
            else
                _dataManager.Values.Add(script.ID, script);
        }

        private void SetTeams(List<RoleAssignment> items)
        {
            _dataManager.AdminTeams.Clear();
            // An admin gets every team assignment, and other users only those whose ID is in
            // CurrentUserOwnerIDs; both values come from GetAppStatsAsync.
            var isAdmin = _dataManager.CurrentUserRoleID == _WellknownIDs.AdminRoleID;
            foreach (var it in items)
            {
                // Assignments with any other role are skipped entirely.
                if (it.Role_ID == _WellknownIDs.TeamRoleID)
                { // items is a team assignment
                    if (isAdmin || _dataManager.CurrentUserOwnerIDs.Contains(it.ID))
                        _dataManager.AdminTeams.Add(it);
                }
            }
        }
        #endregion

        #region public methods
        public async Task<string> GetAppStatsAsync()
        {
            // Sets the user, role and owner IDs that SetTeams depends on.
            return await PostODataGetAsync<AppStats>(AppStats.Schema.ClassName, SetCurrentUser);
        }

        public async Task<string> GetTagItemsAsync()
        {
            return await PostODataGetAsync<TagItem>(TagItem.Schema.ClassName, SetTagItems);
        }

        public async Task<string> GetPsScriptsAsync()
        {
            return await PostODataGetAsync<PSScript>(PSScript.Schema.ClassName, SetPsScripts);
        }

        public async Task<string> SubmitPsScriptAsync(long id, string comment)
        {
            // Sends the cached content with a comment and Unlock true; Content[id] is read before
            // the helper's try, so the content must have been fetched first or a
            // KeyNotFoundException is thrown to the caller.
            var param = new SetScriptContentParams()
            {
                CIComment = comment,
                Unlock = true,
                ContentBase64 = System.Convert.ToBase64String(_dataManager.Content[id])
            };

            return await PostODataSetPsScriptContentAsync(id, param);
        }

        public async Task<string> UploadPSScriptAsync(long id)
        {
            // Same as SubmitPsScriptAsync but with no comment and Unlock false.
            var param = new SetScriptContentParams()
            {
                Unlock = false,
                ContentBase64 = System.Convert.ToBase64String(_dataManager.Content[id])
            };

            return await PostODataSetPsScriptContentAsync(id, param);
        }

        public async Task<string> CheckOutPsScriptAsync(long id)
        {
            // Fetches content with Lock true; the decoded bytes land in Content[id].
            var param = new GetScriptContentParams()
            {
                Lock = true
            };

            return await PostODataGetPsScriptContentAsync(id, param);
        }

        public async Task<string> UnlockPsScriptAsync(long id)
        {
            // Sends Unlock true with an empty content string instead of cached bytes.
            var param = new SetScriptContentParams()
            {
                Unlock = true,
                ContentBase64 = ""
            };

            return await PostODataSetPsScriptContentAsync(id, param);
        }

        public async Task<string> GetPsScriptAsync(long id)
        {
            return await PostODataGetByIDAsync<PSScript>(PSScript.Schema.ClassName, id, SetPsScript);
        }

        public async Task<string> GetPsScriptContentAsync(long id)
        {
            // Same fetch as CheckOutPsScriptAsync but with Lock false.
            var param = new GetScriptContentParams()
            {
                Lock = false
            };

            return await PostODataGetPsScriptContentAsync(id, param);
        }

        public async Task<string> UploadPSScriptAsync(string name, byte[] data, string tags, long ownerID)
        {
            // Creates a new script from raw bytes, with all tags passed as one string.
            var param = new CreateScriptParams()
            {
                Name = name,
                OwnerID = ownerID,
                RT_Tags = tags,
                ContentBase64 = System.Convert.ToBase64String(data)
            };

            return await PostODataCreateScriptAsync(param);
        }

        public async Task<string> GetTeamsAsync()
        {
            return await PostODataGetAsync<RoleAssignment>(RoleAssignment.Schema.ClassName, SetTeams);
        }
        #endregion
    }

    /// <summary>
    /// Holds one content payload; Data is Base64 text and GetData decodes it to bytes.
    /// </summary>
    public class ScriptContent
    {
        public string Data { get; set; }

        public byte[] GetData()
        {
            return System.Convert.FromBase64String(Data);
        }
    }
}
