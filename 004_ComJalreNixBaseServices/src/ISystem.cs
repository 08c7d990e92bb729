/*
 * Declares the high-level base service: besides saving through ISaveChanges, it exposes the schema
 * registry and config handler, entity templates, tag items, job control, global settings, and
 * script content, tags, history and ownership. Most methods take a RequestInfo first.
 */
using System.Collections.Generic;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.Helper;

namespace Com.JalreNix.Base.Services
{
    /// <summary>
    /// High level Base service
    /// </summary>
    public interface ISystem : ISaveChanges
    { 
        ISchemaRegistry CfgModel { get; }
        IConfigHandler CfgHandler { get; }

        /// <summary>
        /// Generic over BaseEntity subtypes, so the template comes back already typed for the
        /// caller.
        /// </summary>
        EntityType GetTemplate<EntityType>(RequestInfo reqInfo, EntityContext ctx, string type, EntitySchema baseschema) where EntityType : BaseEntity;

        ////////// tagitems, workaround till unsynced entities are better supported ...

        IEnumerable<TagItem> UNSYNC_GrantTagItems(RequestInfo ReqInfo, IEnumerable<string> tagnames);
        /// <summary>
        /// Takes and returns tag names as one string, unlike the enumerable form above.
        /// </summary>
        string UNSYNC_GrantTagNames(RequestInfo ReqInfo, string LIST_tagNames);
        bool UNSYNC_ChangeTagName(RequestInfo ReqInfo, TagItem tag, string newName);
        bool UNSYNC_DeleteTagItem(RequestInfo ReqInfo, TagItem tag); 

        /// <summary>
        /// The constraint limits EntityType to BaseEntity types that also implement IIDListTags.
        /// </summary>
        IEnumerable<TagItem> UNSYNC_GetTagItems<EntityType>(RequestInfo ReqInfo) where EntityType : BaseEntity, IIDListTags;
        IEnumerable<TagItem> UNSYNC_GetActionTagItems(RequestInfo ReqInfo);

        bool GetJobControlDetails(JobControl jc);
        bool ClearJobControlDetails(JobControl jc);

        bool ChangeGlobalSettings(GlobalSettings settings, GlobalSettings changes);
        
        RawData SettingsControl(RequestInfo reqInfo, string Command, int Number, string Data);

        void ReloadScriptLibrary();

        bool ChangeScriptTags(RequestInfo reqInfo, ScriptRef script, string IDLIST_TagIDs); 

        IEnumerable<EntityInfo> GetUsedBy(RequestInfo reqInfo, ScriptRef entity);

        /// <summary>
        /// Reading can check the script out, and writing can check it back in with a comment, so
        /// the two calls pair up.
        /// </summary>
        byte[] GetScriptContent(RequestInfo reqInfo, PSScript script, bool checkout);

        void SetScriptContent(RequestInfo reqInfo, PSScript script, byte[] content, bool checkin, string checkincomment);

        PSScript CreateScript(RequestInfo reqInfo, string name, long ownerID, byte[] content);
        string GetScriptHistory(RequestInfo reqInfo, PSScript script);

        void ChangeOwner<EntityType>(RequestInfo reqInfo, EntityType entity, long newOwnerID) where EntityType : BaseOwnedEntity;
    }
}
