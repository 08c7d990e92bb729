/*
 * Wraps one PSScript for binding and passes its fields through, with RT_Locked as the only
 * writable one. It derives an EditState from the lock flag, the lock owner and the tag list,
 * judged against the user name given at construction. The wrapper subscribes to the script's
 * PropertyChanged event. When the lock, lock owner or tag list changes, it raises a change for
 * State so that views bound to the derived state refresh.
 */
using System;
using System.Linq;
using System.ComponentModel;
using Com.JalreNix.UI.ClientModel;
using System.Security.Principal;

namespace Com.JalreNix.UI.ISEAddOn.ViewModel
{
    public  class PSScriptWrapper : BaseViewModel
    {
        /// <summary>
        /// This gives the Windows identity name of the running process. State does not use it;
        /// State compares against the _currentUser passed to the constructor.
        /// </summary>
        public static string CurrentUser
        {
            get { return WindowsIdentity.GetCurrent().Name; }
        }

        private readonly string _currentUser;

        public PSScriptWrapper(PSScript script, string currentUser, string team = "", TileColors teamColor = TileColors.Zinc)
        {
            this.Script = script;
            this.OwnerTeam = team;
            this.TeamColor = teamColor;
            this._currentUser = currentUser;
            this.Script.PropertyChanged += Script_PropertyChanged;
        }

        private void Script_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(sender as PSScript != null)
            {
                // The names are matched case-insensitively against names taken from the wrapper's
                // own properties. This works because those properties carry the same names as the
                // script properties they forward.
                if (string.Equals(e.PropertyName, this.ExtractPropertyName(() => this.RT_Locked), StringComparison.OrdinalIgnoreCase) || 
                    string.Equals(e.PropertyName, this.ExtractPropertyName(() => this.RT_LockOwner), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.PropertyName, this.ExtractPropertyName(() => this.RT_LIST_TagNames), StringComparison.OrdinalIgnoreCase))
                {
                    this.RaisePropertyChanged(() => this.State);
                }
            }
        }

        internal PSScript Script { get; set; }
        public string DisplayName { get { return Script.DisplayName; } }
        public long ID { get { return Script.ID; } }
        /// <summary>
        /// Backslashes become dots, so "DEMO\My_DisplayName_007.ps1" becomes
        /// "DEMO.My_DisplayName_007.ps1".
        /// </summary>
        public string FileName { get { return Script.FQScriptName.Replace('\\', '.'); } }
        public string RT_Owner { get { return this.Script.RT_Owner; } }
        /// <summary>
        /// The stored time is converted to local time for display, so this getter does not return
        /// the raw stored value.
        /// </summary>
        public DateTime RT_LastEdited { get { return this.Script.RT_LastEdited.ToLocalTime(); } }
        public string RT_LIST_TagNames { get { return Script.RT_LIST_TagNames; } }
        public string RT_LockOwner { get { return Script.RT_LockOwner; } }
        public bool RT_Locked
        {
            get { return this.Script.RT_Locked; }
            set
            {
                this.Script.RT_Locked = value;
            }
        }
        public string OwnerTeam { get; private set; }
        public long OwnerID { get { return Script.MyOwner_ID; } }

        
        public TileColors TeamColor { get; private set; }
        public static readonly string DEV_TAG = "_DEV_";
        /// <summary>
        /// The checks run in priority order. A lock held by this wrapper's user, compared ignoring
        /// case, gives IsCheckedout. Any other lock gives IsLocked. An unlocked script whose tag
        /// list contains the substring "_DEV_" (case-sensitive) gives Editable. Anything else gives
        /// None.
        /// </summary>
        public EditState State
        {
            get
            {
                EditState ret = EditState.None;

                if (Script.RT_Locked && string.Equals(Script.RT_LockOwner, _currentUser, StringComparison.OrdinalIgnoreCase))
                {
                    ret = EditState.IsCheckedout;
                }
                else if (Script.RT_Locked)
                {
                    ret = EditState.IsLocked;
                }
                else if (Script.RT_LIST_TagNames.Contains(DEV_TAG))
                {
                    ret = EditState.Editable;
                }

                return ret;
            }

        }
    }
}
