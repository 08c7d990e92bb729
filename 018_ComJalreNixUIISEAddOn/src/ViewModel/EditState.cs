/*
 * Lists a script's editing states numbered from 1, so default(EditState), which is 0, matches no
 * member.
 */
using Com.JalreNix.UI.ISEAddOn.Model;
using Com.JalreNix.UI.ClientModel;
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.UI.ISEAddOn.ViewModel
{
#pragma warning disable CS1591

    public enum EditState
    {
        None = 1,
        Editable,
        IsCheckedout,
        IsLocked
    }
#pragma warning restore CS1591
}
