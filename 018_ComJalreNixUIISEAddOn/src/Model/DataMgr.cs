/*
 * Keeps the client's in-memory script data: script records and their raw bytes, each keyed by a
 * long ID, plus the current user's name, accounts, role and owner IDs, recent upload IDs, tag
 * items and admin team assignments. The constructor creates both dictionaries and three of the
 * lists, while CurrentUserOwnerIDs stays null until it is assigned.
 */
using System.Collections.Generic;
using Com.JalreNix.UI.ClientModel;
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.UI.ISEAddOn.Model
{
    public class DataMgr : IScriptDataMgr<PSScript>
    {
        public Dictionary<long, PSScript> Values { get; set; }
        public Dictionary<long, byte[]> Content { get; set; }
        public string CurrentUser { get; set; }
        public string CurrentUserAccounts { get; set; }
        public long CurrentUserRoleID { get; set; }
        public List<long> CurrentUserOwnerIDs { get; set; }
        public List<long> LastUploads { get; set; }
        public List<TagItem> TagItems { get; set; }
        public List<RoleAssignment> AdminTeams { get; set; }

        public DataMgr()
        {
            Values = new Dictionary<long, PSScript>();
            Content = new Dictionary<long, byte[]>();
            LastUploads = new List<long>();
            TagItems = new List<TagItem>();
            AdminTeams = new List<RoleAssignment>();
        }
    }
}
