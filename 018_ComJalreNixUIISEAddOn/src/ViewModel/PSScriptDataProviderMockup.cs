/*
 * Builds a provider filled with 50 generated demo scripts in the "demo" category, each wrapped for
 * the current user, and then wires up its four commands. Every derived field is built from the
 * display name and category. About one script in five gets only the category tag, and the rest
 * also get the provider's DEV_TAG. Edit times are spread randomly backwards from each script's
 * LastChanged value.
 */
using Com.JalreNix.UI.ClientModel;
using Com.JalreNix.UI.ISEAddOn.Model;
using System;
using System.Threading.Tasks;

namespace Com.JalreNix.UI.ISEAddOn.ViewModel
{
    public class PSScriptDataProviderMockup : PSScriptDataProvider
    {


        public PSScriptDataProviderMockup()
            : base(true)
        {
            Random rnd = new Random();
            for (int idx = 1; idx <= 50; idx++)
            {
                // For idx 7 the display name is "My_DisplayName_007.ps1", FQScriptName is
                // "DEMO\My_DisplayName_007.ps1" and GUID is "demo.my_displayname_007.ps1".
                PSScript ps = new PSScript() { Type = ScriptType.PSScript, MyScriptProxy_ID = idx, DisplayName = string.Format("My_DisplayName_{0:000}.ps1", idx), Category = "demo" };
                ps.FQScriptName = string.Format("{0}\\{1}", ps.Category.ToUpperInvariant(), ps.DisplayName);
                ps.FilePath = string.Format(@"C:\ProgramData\JalreNix\ScriptMgr\{0}\{1}", ps.Category.ToUpperInvariant(), ps.DisplayName);
                ps.Comment = string.Format("This is a comment for script {0}, located in '{1}'.", ps.DisplayName, ps.FilePath);
                ps.GUID = string.Format("{0}.{1}", ps.Category.ToLowerInvariant(), ps.DisplayName.ToLowerInvariant());
                // Indexes 5, 10, …, 50 give 10 scripts tagged only "DEMO". The other 40 get "DEMO,
                // " followed by the DEV_TAG.
                if(0 == idx % 5)
                {
                    ps.RT_LIST_TagNames = ps.Category.ToUpperInvariant();
                } else
                {
                    ps.RT_LIST_TagNames = string.Format("{0}, {1}", ps.Category.ToUpperInvariant(), PSScriptDataProvider.DEV_TAG);
                }
                // rnd.Next(90000000) gives 0 to 89,999,999 seconds, so the edit time falls up to
                // about 1041 days before LastChanged.
                ps.RT_LastEdited = ps.LastChanged - TimeSpan.FromSeconds(rnd.Next(90000000));
                PSScripts.Add(new PSScriptWrapper(ps, CurrentUser));
            }
            // The call is not awaited. The command assignments come before the first await, so
            // they still run synchronously and are set when the constructor returns.
            InitAsync();
        }

        public DelegateCommand<object> CheckoutCommand { get; protected set; }
        public DelegateCommand<object> CheckinCommand { get; protected set; }
        public DelegateCommand<object> UnlockCommand { get; protected set; }
        public DelegateCommand<object> ViewCommand { get; protected set; }

        private void OnClickedView(object obj)
        {

        }
        private void OnClicked(object obj)
        {
        }


        /// <summary>
        /// All three lock commands share the empty OnClicked handler and differ only in their
        /// can-execute predicate. The returned task always completes with true.
        /// </summary>
        private async Task<bool> InitAsync(Action<string> callback = null)
        {
            CheckinCommand = new DelegateCommand<object>(OnClicked, CanCheckin);
            CheckoutCommand = new DelegateCommand<object>(OnClicked, CanCheckout);
            UnlockCommand = new DelegateCommand<object>(OnClicked, CanUnlock);
            ViewCommand = new DelegateCommand<object>(OnClickedView, CanView);

            return await Task<bool>.Factory.StartNew(() =>
            {
                return true;
            });
        }
    }
}
