/*
 * Implements tag, settings, license, credential-store and script-editing operations by delegating
 * to the shared system object `_sys`, the job context's tag manager and the stage manager.
 * Credential updates choose a storage path from `PwdSource`. That path is either a
 * credential-manager item, a marked slot string kept in `CredManKey`, or an SSH key file in the
 * service store. Script editing follows a check-out, stage, check-in cycle. `GetScriptContent`
 * locks and stages the script, `SetScriptContent` writes to the staged copy or to the real file,
 * and check-in releases the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;


using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.BE.ResourceMgr;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.Crypto;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Entities.WebApiSupport;


namespace Com.JalreNix.OData.BLServices
{
	public partial class BLLayer : IBLServices, ISystem, ISaveChanges, ISelectionMgr, ILicMgr, IActionMgr, IRoleMgr, ITargetMgr, IUserCredsMgr, IConnectorMgr, IEmailInServices, IRunnerStatus, System.IDisposable
	{
		/// <summary>
		/// Gathers the valid tab tags of every context item into one sparse array and returns its
		/// values. Invalid IDs are dropped by `ModelHelper.ToValidTags` before adding. `ToList`
		/// hands the caller a new list rather than the array's own value collection.
		/// </summary>
		private IEnumerable<TagItem>_ComputeTabTags(EntityContext ctx, IEnumerable<ActionContextItem> items)
		{
			SparseArray<TagItem> tabs = new SparseArray<TagItem>(null, true);
			foreach (ActionContextItem item in items) {
				IEnumerable<TagItem> itemtabs = ModelHelper.ToValidTags(item.IDLIST_Tabs, ctx);
				tabs.TryAdd(itemtabs, false);
			}

			return tabs.Values.ToList();
		}

		// ----------------------------------------------------------------

		#region TagMgr

		/// <summary> (!!) UNSYNCHRONIZED (!!) Grant tags by name.</summary>
		public IEnumerable<TagItem> UNSYNC_GrantTagItems(RequestInfo ReqInfo, IEnumerable<string> tagnames)
		{
			// No lock is taken here; the request's job-context tag manager is called directly, so
			// any synchronization is up to the caller.
			return ReqInfo.JobContext.MyTags.GrantTagItems(tagnames);
		}

		/// <summary> Grant Tags from CSV tag names.</summary>
        /// <param name="LIST_tagNames">CSV tag names.</param>
		public string UNSYNC_GrantTagNames(RequestInfo ReqInfo, string LIST_tagNames)
		{
			// Grants the tags named in the CSV string and returns the granted items serialized
			// back into an ID list string.
			return IDList.ToSerializedIDs(ReqInfo.JobContext.MyTags.GrantTagItems(LIST_tagNames), true);
		}

		/// <summary>
		/// Renames a tag through the job context's tag manager without locking and returns its
		/// success flag.
		/// </summary>
		public bool UNSYNC_ChangeTagName(RequestInfo ReqInfo, TagItem tag, string newName)
		{
			return ReqInfo.JobContext.MyTags.ChangeTagName(tag, newName);
		}

		/// <summary> (!!) UNSYNC (!!) Internal use.</summary>
		public bool UNSYNC_DeleteTagItem(RequestInfo ReqInfo, TagItem tag)
		{
			// Returns the tag manager's result unchanged.
			return ReqInfo.JobContext.MyTags.DeleteTagItem(tag);
		}

		#endregion TagMgr

		// ----------------------------------------------------------------
		// ISystem

		public bool GetJobControlDetails(JobControl jc)
		{
			// Delegates to the system object, which fills the job control entry in place.
			return _sys.FillEntryDetails(jc);
		}

		/// <summary>
		/// Delegates to the system object, which cleans the detail fields of the job control entry.
		/// </summary>
		public bool ClearJobControlDetails(JobControl jc)
		{
			return _sys.CleanEntryDetails(jc);
		}

		public bool ChangeGlobalSettings(GlobalSettings settings, GlobalSettings changes)
		{
			if (!settings.SupportMailAddress.Equals(changes.SupportMailAddress, StringComparison.InvariantCultureIgnoreCase))
				settings.SupportMailAddress = changes.SupportMailAddress.Trim();

			if (!settings.SupportPhoneNumber.Equals(changes.SupportPhoneNumber, StringComparison.InvariantCultureIgnoreCase))
				settings.SupportPhoneNumber = changes.SupportPhoneNumber.Trim();

			if (!settings.SupportWebAddress.Equals(changes.SupportWebAddress, StringComparison.InvariantCultureIgnoreCase))
				settings.SupportWebAddress = changes.SupportWebAddress.Trim();

			return true;
		}

		/// <summary>
		/// Dispatches an administrative settings command. Only the two user-list commands fill
		/// `result.Data`. Wiping and unknown commands return an empty `RawData`, with the outcome
		/// only logged.
		/// </summary>
		public RawData SettingsControl(RequestInfo reqInfo, string Command, int Number, string Data)
		{
			RawData result = new RawData();
			switch (Command) {
			case CMD_WIPECREDS:
				// The number of wiped entries is only logged, never returned to the caller.
				int numDelItems = _WipeCredMan(reqInfo);
				Log.DALVIREN.WarnFormat("{0} entries wiped from CredMan.", numDelItems);
				break;
			case CMD_GETENDUSERS:
				var endus = _GetEndUsers();
				if (endus.Count > 0) {
					// Entries are joined with ';' and sent as Base64 of the UTF-8 bytes, e.g.
					// ["D\a","D\b"] becomes Base64 of "D\a;D\b". An empty list leaves `Data`
					// unset.
					string semcsv = string.Join(";", endus);
					result.Data = Convert.ToBase64String(Encoding.UTF8.GetBytes(semcsv));
				}
				break;
			case CMD_GETLICUSERS:
				// Same encoding as the end-user list, applied to the license assignments.
				var licus = _GetLicUsers();
				if (licus.Count > 0) {
					string semcsv = string.Join(";", licus);
					result.Data = Convert.ToBase64String(Encoding.UTF8.GetBytes(semcsv));
				}
				break;
			default:
				// Unknown commands are not an error: they are logged and answered with an empty
				// result.
				Log.DALVIREN.WarnFormat("Ignoring JalreNixSettings command '{0}'.", Command);
				break;
			}
			return result;
		}

		/// <summary>Get list of <DOMAIN\Username> entries registered in licensed user pool.</summary>
		private List<string> _GetEndUsers()
		{
			// Thin wrapper around the system object's end-user pool.
			return _sys.GetEndUsers();
		}

		/// <summary>Get list of known license assignments.</summary>
		private List<string> _GetLicUsers()
		{
			// Thin wrapper around the system object's license assignment list.
			return _sys.GetLicUsers();
		}

		/// <summary> License management. Returns the validated license entity.</summary>
		public LicInfo ValidateLicense()
		{
			// Reads the license in its "validated" form from the system object.
			return _sys.ReadLicense("validated");
		}

		/// <summary> License management. Registers the demo version.</summary>
        public LicInfo RegisterDemoVersion(RequestInfo reqInfo, LicInfo licDummy)
		{
			// Passes the request and the placeholder license through to the system object, which
			// performs the registration.
			return _sys.RegisterDemoVersion(reqInfo, licDummy);
		}

		/// <summary>
		/// The error text comes back from the system object through `error` whenever the check
		/// fails.
		/// </summary>
		public bool CheckEndUserLicense(string user, out string error)
		{
			return _sys.CheckEndUserLicense(user, out error);
		}

		/// <summary>
		/// Same contract as the end-user check, but against the general user license.
		/// </summary>
		public bool CheckUserLicense(string user, out string error)
		{
			return _sys.CheckUserLicense(user, out error);
		}

		// ----------------------------------------------------------------
		// UserCredentialsEntity stuff

		/// <summary>Update time-encrypted local store(CredMan).</summary>
		/// <param name="update">Name and Password in clear-text, entity' CredMgrKey for retrieval and storage in.</param>
		/// <param name="reqInfo">Calling user (ownership)</param>
		/// <param name="originalEntity">The user credentials instance that we want to update with pw from "update".</param>
		public bool UpdateInCredsStore(RequestInfo reqInfo, UserCredentials update, UserCredentials originalEntity)
		{
			// Started first so the success log can report the elapsed time of the whole update.
			ASRuntime rt = new ASRuntime();
			// The caller becomes owner and the domain is always cleared, whatever the update
			// carried.
			update.Owner = reqInfo.Owner;
			update.Domain = "";

			// An UNDEF mode on the stored entity lets the update choose the mode; otherwise the
			// stored mode always wins. The key always starts from the stored entity's key.
			if (originalEntity.StoreMode != PwdSource.UNDEF)
				update.StoreMode = originalEntity.StoreMode;
			update.CredManKey = originalEntity.CredManKey;
			update.RT_Password = StrHelper.GetTrimmed(update.RT_Password, "");

			switch (update.StoreMode) {
			case PwdSource.CREDMAN:
					// The clear-text password is moved into a `SecureString` and the plain field
					// blanked before the credential manager is called.
					SecureString ssPW = DPUtils.StringToSecureString(update.RT_Password);
					update.RT_Password = ""; // Wipe.
					string authChkError;
					// Writes under the existing key. On success the item's `TargetName` becomes
					// the new key and every selection query of the stored entity is notified. On
					// failure the stored key is kept.
					using (CItem authChk = _sys.SetItem(originalEntity.CredManKey, update.Username, ssPW, out authChkError)) {
						if (String.IsNullOrEmpty(authChkError)) {
							update.CredManKey = authChk.TargetName; // CM "TargetName" is our storage key...
							foreach (SelectionQuery selQuery in originalEntity.GetMySelections())
								_sys.NotifyQueryChanged(reqInfo, selQuery, authChk);
						}
					}
					if (String.IsNullOrEmpty(authChkError)) {
						Log.OData.InfoFormat("Updated {0} in Windows CredMan ('{1}', {2}).", originalEntity, update.CredManKey, rt.Elapsed);
						return true;
					} else {
						Log.DALVIREN.ErrorFormat("[{0}] Error OData UserCredentials.Update ({1}): {2}", originalEntity.ToStringD(), update.CredManKey, authChkError);
						return false;
					}
            // A non-empty existing key must carry the "ASRV" slot marker, otherwise a Web API
            // error is raised. The key is then replaced by the password value wrapped in that
            // slot, even when the value is empty.
            case PwdSource.SECRETS:
                    if (!String.IsNullOrEmpty(update.CredManKey) && !Log.OData.DbgAssertFormat(WellKnownStrings.HasSlot(update.CredManKey, "ASRV", null),
                            "[{0}] Unexpected PWD mode prefix in '{1}'", update, update.CredManKey)) {
                        CtrlHelper.ThrowWebAPIError(string.Format("Error: Unexpected PWD mode prefix: '{0}'", update.CredManKey));
                    }
                    update.CredManKey = WellKnownStrings.AddSlot(update.RT_Password, "ASRV");
					update.RT_Password = ""; // Wipe.
					return true;
            // Same marker check, but with "SECM". The key is rebuilt only when a value was sent;
            // an empty password keeps the stored key.
            case PwdSource.SECMGT:
                    if (!String.IsNullOrEmpty(update.CredManKey) && !Log.OData.DbgAssertFormat(WellKnownStrings.HasSlot(update.CredManKey, "SECM", null),
                            "[{0}] Unexpected PWD mode prefix in '{1}'", update, update.CredManKey)) {
                        CtrlHelper.ThrowWebAPIError(string.Format("Error: Unexpected PWD mode prefix: '{0}'", update.CredManKey));
                    }
                    if (!String.IsNullOrEmpty(update.RT_Password)) {
						string name, vault;
						// Parses the value into vault and name, picks the separator, and
						// recombines them. The result is always `sep + vault + sep + name`, or
						// empty when the name is empty.
						char sep = _ParseSECMode(update.RT_Password, out name, out vault);
						sep = _SelectSECSeparator(vault, name, sep);
						update.CredManKey = WellKnownStrings.AddSlot(_CombineSECMode(name, vault, sep), "SECM");
						update.RT_Password = ""; // Wipe.
					}
					return true;
                // Certificate mode: same marker check and replacement as the "ASRV" case, using
                // the "CERT" slot.
                case PwdSource.CERTST:
                    if (!String.IsNullOrEmpty(update.CredManKey) && !Log.OData.DbgAssertFormat(WellKnownStrings.HasSlot(update.CredManKey, "CERT", null),
                            "[{0}] Unexpected CERT mode prefix in '{1}'", update, update.CredManKey)) {
                        CtrlHelper.ThrowWebAPIError(string.Format("Error: Unexpected CERT mode prefix: '{0}'", update.CredManKey));
                    }
                    update.CredManKey = WellKnownStrings.AddSlot(update.RT_Password, "CERT");
                    update.RT_Password = ""; // Wipe.
                    return true;
                // SSH text mode uses the "SSH0" slot in the same way.
                case PwdSource.SSH:
                    if (!String.IsNullOrEmpty(update.CredManKey) && !Log.OData.DbgAssertFormat(WellKnownStrings.HasSlot(update.CredManKey, "SSH0", null),
                            "[{0}] Unexpected SSH mode prefix in '{1}'", update, update.CredManKey)) {
                        CtrlHelper.ThrowWebAPIError(string.Format("Error: Unexpected SSH mode prefix: '{0}'", update.CredManKey));
                    }
                    update.CredManKey = WellKnownStrings.AddSlot(update.RT_Password, "SSH0");
                    update.RT_Password = ""; // Wipe.
                    return true;
				// SSH file mode writes the key to a store file named after the stored entity's ID.
				// That matches the name `DeleteInCredsStore` later derives from the entity ID.
				case PwdSource.SSH_FILE:
                    if (!String.IsNullOrEmpty(update.CredManKey) && !Log.OData.DbgAssertFormat(WellKnownStrings.HasSlot(update.CredManKey, "SSH1", null),
                            "[{0}] Unexpected SSH mode prefix in '{1}'", update, update.CredManKey)) {
                        CtrlHelper.ThrowWebAPIError(string.Format("Error: Unexpected SSH mode prefix: '{0}'", update.CredManKey));
                    }
                    try {
						_StoreSSHKey(update, id: originalEntity.ID);
						update.RT_Password = ""; // Wipe.
                    }
                    catch (Exception ex) {
						// The password is blanked on failure too before the exception is rethrown
						// to the caller.
						update.RT_Password = ""; // Wipe.
                        Log.DALVIREN.WarnFormat("Error storing .SSH key for entity {0}: {1}", update.ToStringD(), ex.Message);
                        throw;
                    }
                    return true;
				default:
                    // Any other mode is rejected with a Web API error. The return value is only
                    // reached if that call returns.
                    CtrlHelper.ThrowWebAPIError(string.Format("Error: Unexpected StoreMode '{0}' in {1}", originalEntity.CredManKey, originalEntity.ToStringD()));
					return false;
			}
		}

		/// <summary>
		/// Creates and publishes a credential entity. Ownership is checked first and throws on
		/// error, and a display name is required.
		/// </summary>
		public UserCredentials Create(RequestInfo reqInfo, string displayName, long ownerID, string userName, string domain, string credMgrKey, string password, string tagIds)
		{
			RoleAssignment roleOwner = _CreationOwnerCheck(reqInfo, ownerID, false); // Throws on Error
			if (String.IsNullOrWhiteSpace(displayName))
                CtrlHelper.ThrowWebAPIError("Error: DisplayName missing");
            var uc = this._GetBaseEntityTemplate<UserCredentials>(reqInfo.JobContext.MyJobCtx, UserCredentials.Schema);
			uc.SetMyOwner(roleOwner);
			uc.IDLIST_Tags = tagIds;
			uc.Owner = reqInfo.Owner;
			uc.DisplayName = displayName;
			uc.Username = userName;
			uc.Domain = ""; // "domain" parameter is depracated.
			uc.CredManKey = "";
			uc.RT_Password = "";
			uc.StoreMode = PwdSource.UNDEF;

			// With neither key nor password, the entity is published with mode UNDEF and no stored
			// secret.
			if (String.IsNullOrEmpty(credMgrKey) && String.IsNullOrEmpty(password)) {
				uc.StoreMode = PwdSource.UNDEF;
				uc.Publish();
			} else if (String.IsNullOrEmpty(credMgrKey)) {
				// With only a password, the secret goes to the credential manager, and a user name
				// is required there.
				uc.StoreMode = PwdSource.CREDMAN;
				if (String.IsNullOrWhiteSpace(userName))
                    CtrlHelper.ThrowWebAPIError("Error: Username missing");
				SecureString ssPW = DPUtils.StringToSecureString(password);
				password = ""; // Catch as soon as possible
				string updateError;
				// The empty key lets the credential manager assign one, taken from `TargetName`.
				// On error or with no key, null is returned and the entity is never published.
				using (CItem authChk = _sys.SetItem("", userName, ssPW, out updateError))
					if (authChk != null) credMgrKey = authChk.TargetName;
				if (!String.IsNullOrEmpty(updateError) || String.IsNullOrEmpty(credMgrKey)) {
					Log.DALVIREN.ErrorFormat("OData UserCredentials.Create error ({0}): {1}", displayName, updateError);
					return null;
				}
				uc.CredManKey = credMgrKey;
				uc.Publish();
            } else {
                // With a key supplied, it is stored as given in SECRETS mode and any password
                // argument is not used.
                uc.StoreMode = PwdSource.SECRETS;
                uc.CredManKey = credMgrKey;
                uc.Publish();
            }

			// In the credential-manager path, `credMgrKey` here is the newly assigned key.
			Log.DALVIREN.InfoFormat("OData UserCredentials.Create '{0}': {1}='{2}' ", credMgrKey, displayName, userName);
			return uc;
		}

		/// <summary>
		/// Removes external secret storage. Credential-manager items are deleted and the method
		/// returns whether no error text came back. Every mode other than SSH_FILE has nothing to
		/// remove and returns true.
		/// </summary>
		public bool DeleteInCredsStore(RequestInfo reqInfo, UserCredentials cred)
        {
            if (cred.StoreMode == PwdSource.CREDMAN) {
                string credItemDeleteError = _sys.DeleteItem(cred.CredManKey);
                if (!String.IsNullOrEmpty(credItemDeleteError))
                    Log.DALVIREN.ErrorFormat("[{0}] UserCredentials.Delete failed ({1}): {2}", cred.ToStringD(), cred.CredManKey, credItemDeleteError);
                return String.IsNullOrEmpty(credItemDeleteError);
            }
            else if (cred.StoreMode == PwdSource.SSH_FILE) {
                // The key must carry the "SSH1" marker. The file name, however, is rebuilt from
                // `cred.ID` rather than taken from the key.
                if (!Log.OData.DbgAssertFormat(WellKnownStrings.HasSlot(cred.CredManKey, "SSH1", null),
                            "[{0}] Unexpected SSH mode prefix in '{1}'", cred, cred.CredManKey))
                    CtrlHelper.ThrowWebAPIError(string.Format("Error: Unexpected CredManKey prefix: '{0}'", cred.CredManKey));
                // Aug 2016: New directory location for .SSH authkey files.
                string pathFile = _GetSSH1Filename(cred.ID);
                // Without a store manager (slave mode) the call is refused with a forbidden error.
                if (_sys.StoreMgr == null)
                    CtrlHelper.ThrowForbiddenError("Store disabled (slave mode).", null);
                else
                    _sys.StoreMgr.RemoveStoreFile(AppStrings.StoreSSHDir, pathFile, reqInfo.Owner);
                return true;
            }
            else
                return true;
        }

		private int _WipeCredMan(RequestInfo reqInfo)
		{
			// Delegates to the system object and returns its count of removed entries.
			return _sys.WipeItems(reqInfo);
		}

		/// <summary>
		/// Picks '#' unless the vault name itself contains '#', in which case the parsed separator
		/// is kept. For example, vault "Main" gives '#', while vault "A#B" with sep '|' keeps '|'.
		/// </summary>
		public static char _SelectSECSeparator(string vault, string name, char sep)
		{
			// Use '#' if vault name has no '#'
			if (!vault.Contains('#'))
				return '#';
			return sep;
		}

		/// <summary>
		/// Builds `sep + vault + sep + name`. Name "db", vault "Main", sep '#' gives "#Main#db". An
		/// empty vault gives "##db", and an empty name gives "".
		/// </summary>
		public static string _CombineSECMode(string name, string vault, char sep)
		{
			if (String.IsNullOrEmpty(name)) {
				return "";
			}
			string to = new string(sep, 1);
			string combined = to + name;
			if (!String.IsNullOrEmpty(vault))
				combined = vault + combined;
			return to + combined;
		}

		/// <summary>
		/// Reverse of `_CombineSECMode`: the first character is the separator, the first item of
		/// the rest is the vault, and the second item, if any, is the name. Empty input yields '#'
		/// with empty name and vault.
		/// </summary>
		public static char _ParseSECMode(string combined, out string name, out string vault)
		{
			name = "";
			vault = "";
			if (String.IsNullOrEmpty(combined)) {
				return '#';
			}
			char sep = combined[0];
			string[] items = StrHelper.CheckPrefix(combined.Substring(1), sep);
			vault = StrHelper.GetTrimmed(items[0], "");
			if (items.Length > 1) {
				name = StrHelper.GetTrimmed(items[1], "");
			}
			return sep;
		}

		#region SSH_PW_Module

		/// <summary>
		/// The file name depends only on the entity ID, e.g. 42 gives "id_usr_sr42.key". Storing
		/// and deleting both rely on it.
		/// </summary>
		private string _GetSSH1Filename(long credID)
		{
			return $"id_usr_sr{credID}.key";
		}

		/// <summary>
		/// Returns "" for blank input. Otherwise it returns the trimmed key with exactly one line
		/// ending: "\r\n" for multi-line keys, "\r" for single-line ones.
		/// </summary>
		private string _NormalizeSSHKey(string content)
		{
			// Keys pasted with surrounding empty lines are reported invalid by ssh-keygen.
			content = content.Trim();
			if (String.IsNullOrEmpty(content))
				return "";

            // Avoid multiple end-of-lines.
            if (content.Contains('\n'))
				return content + "\r\n";
			else
				return content + "\r";
		}

		/// <summary> Write .SSH key file to the service store. </summary>
		/// <param name="id">Entity ID to use for the file name, if not 0.</param>
		private void _StoreSSHKey(UserCredentials cred, string content = null, long id = 0)
		{
			// Create .SSH key: Write target file to service store...
            if (_sys.StoreMgr == null)
                CtrlHelper.ThrowForbiddenError("Store disabled (slave mode).", null);
			// A non-zero `id` overrides `cred.ID` for the file name.
			string pathFile = _GetSSH1Filename(id != 0? id: cred.ID);
			bool fileExists = _sys.StoreMgr.HasStoreFile(AppStrings.StoreSSHDir, pathFile);
			// Uses the explicit content when given, else the password field of the entity.
			content = _NormalizeSSHKey(content == null? cred.RT_Password: content);
			// Empty content with no existing file still falls through and writes an empty file.
			if (String.IsNullOrEmpty(content) && fileExists)
				return; // Empty content and file already there: nothing to do
			// The previous file path, taken from the "SSH1" slot, is only used to assert that the
			// rewrite lands in the same place.
			string oldKeyFile = WellKnownStrings.RemoveSlot(cred.CredManKey, "SSH1");
			byte[] bytes = Encoding.UTF8.GetBytes(content);
			// Both copies of the key text are blanked before the write; only the byte array is
			// passed on.
			cred.RT_Password = ""; // Security +
			content = ""; // Security ++
			string updateKeyFile = _sys.StoreMgr.WriteStoreFile(bytes, AppStrings.StoreSSHDir, pathFile, cred.Owner);
			if (!String.IsNullOrEmpty(oldKeyFile)) {
				Log.OData.DbgAssertFormat(updateKeyFile.Equals(oldKeyFile, StringComparison.OrdinalIgnoreCase), "SSH file moved??? '{0}' -> '{1}'", oldKeyFile, updateKeyFile);
			}
			// The returned store path, wrapped in the "SSH1" slot, becomes the entity's key.
			cred.CredManKey = WellKnownStrings.AddSlot(updateKeyFile, "SSH1");
		}
		#endregion SSH_PW_Module

		// ----------------------------------------------------------------
		// Internal use only, not exposed

		public bool ChangeScriptTags(RequestInfo reqInfo, ScriptRef script, string IDLIST_TagIDs)
		{
			// A checked-out PowerShell script cannot have its tags changed, and the error names
			// the lock owner.
			if (script is PSScript psScript)
			{
                if (psScript.RT_Locked) {
					string detailedErrorString = $"Script checked-out by '{psScript.RT_LockOwner}'.";
                    CtrlHelper.ThrowForbiddenError(detailedErrorString, detailedErrorString);
                }
			}

			// Tag IDs are validated against the script's own context before comparing. The script
			// is stored only when the list actually differs, and the return value tells whether it
			// did.
			IDLIST_TagIDs = ModelHelper.ValidateTagIDs(IDLIST_TagIDs, script.GetContext());
			if (!IDList.AreEqual(script.IDLIST_Tags, IDLIST_TagIDs, false))
			{
				Log.DALVIREN.InfoFormat("Going to update {0}: Tags {1} -> {2} (ScriptProxy!)...", script, script.IDLIST_Tags, IDLIST_TagIDs);
				ModelHelper.StoreTagIDs(script, IDLIST_TagIDs); // Script is derived from ScriptProxy(!)
				return true;
			}
			return false;
		}

		// ----------------------------------------------------------------
		// Script Edit Control

		private static bool _HasDEVTag(ScriptRef script)
		{
			// True when the script's tag list contains the well-known DEV tag ID.
			return IDList.ContainsID(script.IDLIST_Tags, WellKnownIDs.ID_TAG_DEV);
		}

		/// <summary> Aug 2024 </summary>
		public byte[] GetScriptContent(RequestInfo ReqInfo, PSScript script, bool checkout)
		{
            // Checks run in a fixed order: slave mode, ISE disabled, already locked for checkout,
            // then the DEV tag rule. Each refusal is a forbidden error.
            long isemode = _sys.GetISEMode();
			StageMgr smgr = _sys.StageMgr;
            if (smgr == null)
                CtrlHelper.ThrowForbiddenError("ISE access disabled (slave mode).", null);
			if (isemode == AppStrings.INI.General.ISEOFF)
                CtrlHelper.ThrowForbiddenError("ISE access disabled.", null);
			if (checkout && script.RT_Locked) {
				string detailedErrorString = $"Script already checked out, by '{script.RT_LockOwner}'.";
                CtrlHelper.ThrowForbiddenError(detailedErrorString, detailedErrorString);
			}
			// ISEDEVTagON requires the DEV tag for every read. ISEDEVTagCIO requires it only when
			// checking out.
			if (isemode == AppStrings.INI.General.ISEDEVTagON || (checkout && isemode == AppStrings.INI.General.ISEDEVTagCIO)) {
				if (!_HasDEVTag(script)) {
					string detailedErrorString = $"Script not editable (not tagged {AppStrings.DEV_TAG_DISPLAYNAME}).";
                    CtrlHelper.ThrowForbiddenError(detailedErrorString, detailedErrorString);
				}
			}
			// Checkout locks the script to the caller and creates the staged copy that
			// `SetScriptContent` later edits.
			if (checkout) {
                Log.DALVIREN.DbgAssertFormat(_HasDEVTag(script) || isemode == AppStrings.INI.General.ISEDEVTagOFF, "Violating _DEV_ tag rule: tags={0}", script.IDLIST_Tags);
				script.RT_Locked = true;
				script.RT_LockOwner = ReqInfo.Owner;
				smgr.SetStaged(script, ReqInfo);
			} else {
                Log.DALVIREN.DbgAssertFormat(_HasDEVTag(script) || isemode != AppStrings.INI.General.ISEDEVTagON, "Violating _DEV_ tag rule: tags={0}", script.IDLIST_Tags);
            }
			string path = script.FilePath;
			// A request with a staged copy reads that copy; any other request reads the checked-in
			// file.
			if (smgr.IsStaged(script, ReqInfo))
				path = smgr.GetStaged(script, ReqInfo);
			return System.IO.File.ReadAllBytes(path);

		}

		/// <summary> Aug 2024 </summary>
		public void SetScriptContent(RequestInfo ReqInfo, PSScript script, byte[] content, bool checkin, string checkincomment)
		{
            // Saving requires the stage manager and a script that is already checked out.
            StageMgr smgr = _sys.StageMgr;
			if (smgr == null)
				CtrlHelper.ThrowForbiddenError("ISE access disabled (slave mode).", null);
            if (!script.RT_Locked)
                CtrlHelper.ThrowWebAPIError(string.Format($"Script not checked out."));
            // Empty content skips every write, so a check-in with empty content only releases the
            // lock and staging.
            if (content.Length > 0) {
                long isemode = _sys.GetISEMode();
                if (isemode == AppStrings.INI.General.ISEOFF)
                    CtrlHelper.ThrowForbiddenError("ISE access disabled.", "ISE access disabled.");
                // A locked script without a staged copy for this request belongs to someone else.
                if (!smgr.IsStaged(script, ReqInfo)) {
                    string detailedErrorString = $"Script checked out by '{script.RT_LockOwner}'.";
                    CtrlHelper.ThrowForbiddenError(detailedErrorString, detailedErrorString);
                }
                // Every ISE mode except ISEDEVTagOFF needs the DEV tag to save.
                if (isemode != AppStrings.INI.General.ISEDEVTagOFF) {
                    if (!_HasDEVTag(script)) {
                        string detailedErrorString = $"Script not editable (not tagged {AppStrings.DEV_TAG_DISPLAYNAME}).";
                        CtrlHelper.ThrowForbiddenError(detailedErrorString, detailedErrorString);
                    }
                }
                if (checkin) {
                    // A blank comment is refused only when the settings require a comment on
                    // check-in.
                    if (String.IsNullOrWhiteSpace(checkincomment) && _sys.GetCheckInRequiresComment())
                        CtrlHelper.ThrowWebAPIError("Check-in comment required!");
                    script.RT_Owner = script.RT_LockOwner;
                    script.RT_LastEdited = DateTime.UtcNow;
                    string path = script.FilePath;
                    Log.DALVIREN.InfoFormat("{0} {1}: Check-in {2} bytes content to: {3}", script, script.GUID, content.Length, path);
                    // Check-in writes straight to the real script file, then notifies listeners
                    // with the comment.
                    File.WriteAllBytes(path, content);
					_NotifyScriptChanged(ReqInfo, script, checkincomment);
                } else {
					// Without check-in, the content only replaces the staged copy.
					smgr.ChangeStaged(script, ReqInfo, content);
                }
            }
			// Check-in always clears the lock and removes the staged copy, whether or not content
			// was written.
			if (checkin) {
				script.RT_Locked = false;
				script.RT_LockOwner = "";
				smgr.RemoveStaged(script, ReqInfo);
			}
		}

		/// <summary> Aug 2024 </summary>
		public string GetScriptHistory(RequestInfo ReqInfo, PSScript script)
		{
			// In slave mode there is no stage manager, so the history is empty.
			StageMgr smgr = _sys.StageMgr;
			if (smgr == null)
				return "";
			return smgr.GetVersionHistory(script, ReqInfo);
		}

	}

}
