/*
 * Holds the data and commands behind a list of scripts kept on a backend, plus the editable
 * content of individual scripts. Requests go through a RestClient that was built with a DataMgr,
 * and the result handlers later read the loaded data back from that DataMgr. Each request method
 * raises a shared in-flight counter, awaits the client, lowers the counter and then hands its
 * error string to a result handler. A handler either records the error or rebuilds wrappers and
 * content view models, then raises a PropertyChanged whose name is a prefix plus the script ID so
 * listeners can react to that one script. Initialization must succeed before the provider counts
 * as initialized; until then, Refresh retries it.
 */
using Com.JalreNix.UI.ClientModel;
using Com.JalreNix.UI.ISEAddOn.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Com.JalreNix.Util.Entities.Framework;
using System.Windows.Data;

namespace Com.JalreNix.UI.ISEAddOn.ViewModel
{
    public class PSScriptDataProvider : BaseViewModel
    {
        /// <summary>
        /// Creates the collections and commands, then starts InitAsync without awaiting it. The
        /// continuation runs on a pool thread and only marks the provider initialized when init
        /// returned true. A failed init leaves IsInitialized false, so the next Refresh runs the
        /// full init again through UpdatePsScriptVMsAsync.
        /// </summary>
        public PSScriptDataProvider()
            : base()
        {
            IsInitialized = false;

            PSScripts = new ObservableCollection<PSScriptWrapper>();
            PSContentVMs = new ObservableCollection<ScriptContentViewModel>();

            CheckoutCommand = new DelegateCommand<object>(this.OnClickedCheckout, this.CanCheckout);
            CheckinCommand = new DelegateCommand<object>(this.OnClickedCheckin, this.CanCheckin);
            // The lambda discards the bool from UpdatePsScriptVMsAsync; refresh failures only show
            // through ErrorMessage.
            RefreshCommand = new DelegateCommand<object>(async (obj) => await UpdatePsScriptVMsAsync(obj), this.CanRefresh);
            UnlockCommand = new DelegateCommand<object>(this.OnClickedUnlock, this.CanUnlock);
            ViewCommand = new DelegateCommand<object>(this.OnClickedView, this.CanView);

            InitAsync(OnRequestDone).ContinueWith(x =>
            {
                if (x.IsCompleted && x.Result)
                {
                    IsInitialized = true;
                    OnInitialized(string.Empty);
                }
            }
            );
        }

        /// <summary>
        /// Builds an empty, already-initialized provider that creates no DataMgr, no RestClient and
        /// no commands, and sends no requests.
        /// </summary>
        protected PSScriptDataProvider(bool isMockup)
            : base()
        {
            ClientModel.Generated.Register(true);

            PSScripts = new ObservableCollection<PSScriptWrapper>();
            PSContentVMs = new ObservableCollection<ScriptContentViewModel>();

            IsInitialized = true;
        }

        #region private attributes

        private DataMgr _DataMgr;
        private RestClient _HttpClient;
        /// <summary>
        /// Number of requests in flight, changed only through Interlocked in IncRequestCounter and
        /// DecRequestCounter. Zero means idle, which enables Refresh and makes IsLoading false.
        /// </summary>
        private int _runningRequestsCounter;

        #endregion

        #region events

        /// <summary>
        /// Raised with this provider as sender and null args, after the content of a newly uploaded
        /// script was fetched without error.
        /// </summary>
        public EventHandler UploadSucceeded;

        #endregion

        #region read-only attributes

        /// <summary>
        /// Marker tags that UploadNewScript adds to a new script's tag list when they are missing.
        /// </summary>
        public static readonly string DEV_TAG = "_DEV_";
        public static readonly string UPLOAD_TAG = "_UPLOAD_";

        /// <summary>
        /// Prefixes for per-script PropertyChanged names such as "View42". PropertyData is also
        /// parsed back by the provider's own handler, which reads the ID from the digits after it.
        /// </summary>
        internal static readonly string PropertyView = "View";
        internal static readonly string PropertySubmit = "Submit";
        internal static readonly string PropertyCheckin = "Checkin";
        internal static readonly string PropertyCheckout = "Checkout";
        internal static readonly string PropertyUnlock = "Unlock";
        internal static readonly string PropertyData = "Data";

        private static readonly string ModuleName = "ISEJalreNix";

        private static string AssemblyName
        {
            get { return typeof(PSScriptDataProvider).Assembly.GetName().Name; }
        }

        private static string AppDataDir
        {
            // SpecialFolderOption.Create makes GetFolderPath create the folder if it does not
            // exist yet.
            get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create); }
        }

        /// <summary>
        /// Every get recomputes the AppData/ISEJalreNix/Scripts path and creates it, including
        /// missing parent folders, before returning it.
        /// </summary>
        public static string ScriptDir
        {
            get
            {
                string dir = Path.Combine(AppDataDir, ModuleName, "Scripts");
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                return dir;
            }
        }

        public ObservableCollection<PSScriptWrapper> PSScripts { get; private set; }

        public ObservableCollection<ScriptContentViewModel> PSContentVMs { get; private set; }

        public string CurrentUserDisplayName { get; private set; }

        /// <summary>
        /// Cuts the display name at the first '(' and keeps any trailing space, e.g. "abc (def)"
        /// gives "abc ". When '(' is at index 0 or absent, the whole name is returned, and an empty
        /// name gives an empty string.
        /// </summary>
        public string CurrentUser
        {
            get
            {
                string res = string.Empty;

                if (!string.IsNullOrEmpty(CurrentUserDisplayName))
                {
                    int ndx = CurrentUserDisplayName.IndexOf('(');
                    if (ndx > 0)
                    {
                        res = CurrentUserDisplayName.Substring(0, ndx);
                    }
                    else
                    {
                        res = CurrentUserDisplayName;
                    }
                }

                return res;
            }
        }

        public string CurrentUserAccounts { get; private set; }

        public bool IsInitialized { get; private set; }
        /// <summary>
        /// Loading means at least one request is counted in _runningRequestsCounter.
        /// </summary>
        public bool IsLoading { get { return !CanRefresh(); } }
        public bool IsSuperAdmin { get; private set; }

        public bool HasConnection { get; private set; }

        public string ErrorMessage { get; private set; }

        #endregion

        #region view properties

        private string _searchString;
        /// <summary>
        /// Changing the text refreshes the shared view so SearchTextBoxFilter runs again for every
        /// wrapper.
        /// </summary>
        public string SearchString
        {
            get { return _searchString; }
            set
            {
                if (value != _searchString)
                {
                    _searchString = value;
                    PSScriptVMs?.Refresh();
                }
            }
        }

        private bool _viewEditable = true;
        public bool ViewEditableOnly
        {
            get { return _viewEditable; }
            set
            {
                if (value != _viewEditable)
                {
                    _viewEditable = value;
                    PSScriptVMs.Refresh();
                }
            }
        }

        /// <summary>
        /// GetDefaultView returns the same view for the same collection instance. Each get
        /// therefore reinstalls the filter delegate on that one view, and the DisplayName sort is
        /// added only the first time. Setting Filter also refreshes the view.
        /// </summary>
        public System.ComponentModel.ICollectionView PSScriptVMs
        {
            get
            {
                var _view = CollectionViewSource.GetDefaultView(PSScripts);
                _view.Filter = x => Filter((PSScriptWrapper)x);

                if (_view.SortDescriptions.Count == 0)
                {
                    _view.SortDescriptions.Add(new SortDescription() { PropertyName = "DisplayName", Direction = System.ComponentModel.ListSortDirection.Ascending });
                }

                return _view;
            }
        }

        #endregion

        #region commands

        public DelegateCommand<object> CheckoutCommand { get; protected set; }
        public DelegateCommand<object> CheckinCommand { get; protected set; }
        public DelegateCommand<object> RefreshCommand { get; protected set; }
        public DelegateCommand<object> UnlockCommand { get; protected set; }
        public DelegateCommand<object> ViewCommand { get; protected set; }

        #endregion

        #region public methods

        /// <summary>
        /// Lazy query, evaluated at enumeration: yields the IDs of scripts locked by the current
        /// user. The owner is compared case-insensitively against CurrentUser.
        /// </summary>
        public IEnumerable<long> GetMyLockedScriptIDs()
        {
			return PSScripts.Where(x => (x.RT_Locked && String.Equals(x.RT_LockOwner, CurrentUser, StringComparison.OrdinalIgnoreCase))).Select(x => x.ID);
        }

        /// <summary>
        /// Marshals to the UI dispatcher so CanExecuteChanged fires on the UI thread. As async
        /// void, callers return before the commands are re-evaluated.
        /// </summary>
        public async void RaiseCanExecuteChanged()
        {
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                ViewCommand.RaiseCanExecuteChanged();
                UnlockCommand.RaiseCanExecuteChanged();
                CheckinCommand.RaiseCanExecuteChanged();
                CheckoutCommand.RaiseCanExecuteChanged();
            }
            );
        }

        #endregion

        #region private methods

        /// <summary>
        /// Subscribed in InitAsync to this provider's own PropertyChanged. For "Data42" it takes ID
        /// 42, finds that content view model and stores a cloned copy of its bytes in
        /// _DataMgr.Content, so later changes to the view model's array do not alter the stored
        /// copy.
        /// </summary>
        private void PSScriptDataProvider_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.StartsWith(PropertyData))
            {
                long id = Convert.ToInt64(e.PropertyName.Substring(PropertyData.Length));
                var contentVM = PSContentVMs.FirstOrDefault(x => x.ID == id);

                _DataMgr.Content[id] = contentVM.Data.Clone() as byte[];
            }
        }

        #region request methods

        /// <summary>
        /// The handler is removed before it is added, so repeated init from Refresh never attaches
        /// it twice. DataMgr and RestClient are created once and then reused, so the backend URI
        /// setting is only read into the client on the first run. App stats must load first, and
        /// only if they succeed are scripts, tags and teams loaded. Returns true only when every
        /// step succeeded.
        /// </summary>
        private async Task<bool> InitAsync(Action<string> callback)
        {
            ClientModel.Generated.Register(true);

            #region check inits
            PropertyChanged -= PSScriptDataProvider_PropertyChanged;
            PropertyChanged += PSScriptDataProvider_PropertyChanged;

            string backend = ISEAddOn.Properties.Settings.Default.BackendURI;

            if (_DataMgr == null)
            {
                this._DataMgr = new DataMgr();
            }
            if (_HttpClient == null)
            {
                this._HttpClient = new RestClient(backend, this._DataMgr);
            }
            #endregion

            bool succeed = await GetAppStatsAsync(callback);
            if (succeed)
            {
                // The three loads run in parallel and each counts itself, so the request counter
                // can reach 3 here.
                var loadedAll = await Task.WhenAll(new List<Task<bool>>
                {
                    ReloadPSScriptsAsync(callback),
                    GetTagItemsAsync(callback),
                    GetTeamsAsync(callback)
                }
                );   // parallel

                succeed = loadedAll.All(x => x);        // all true
            }

            return succeed;
        }

        /// <summary>
        /// Only the 0→1 transition notifies the view, on the UI dispatcher, that IsLoading changed
        /// and Refresh must be re-evaluated. Callers use ConfigureAwait(false), so their code after
        /// this call continues on a pool thread.
        /// </summary>
        private async Task IncRequestCounter()
        {
            var currVal = Interlocked.Increment(ref _runningRequestsCounter);
            if (currVal == 1)
            {
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    RaisePropertyChanged<bool>(() => IsLoading);
                    RefreshCommand.RaiseCanExecuteChanged();
                });
            }
        }

        /// <summary>
        /// Only the transition back to 0 notifies IsLoading and Refresh. Every request method calls
        /// this before its callback, so a handler never sees its own request still counted.
        /// </summary>
        private async Task DecRequestCounter(string response)
        {
            var currVal = Interlocked.Decrement(ref _runningRequestsCounter);
            if (currVal == 0)
            {
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    RaisePropertyChanged<bool>(() => IsLoading);
                    RefreshCommand.RaiseCanExecuteChanged();
                });
            }
        }

        /// <summary>
        /// Same pattern as every request method: count, await the client, uncount, then pass the ID
        /// and error string to the callback. An empty or null string means success.
        /// </summary>
        private async Task GetScriptContentAsync(long id, Action<long, string> callback)
        {
            await IncRequestCounter().ConfigureAwait(false);

            string errorMsg = await this._HttpClient.GetPsScriptContentAsync(id);
            await DecRequestCounter(errorMsg);
            callback(id, errorMsg);
        }

        /// <summary>
        /// Like GetScriptContentAsync, but after a successful fetch it also raises UploadSucceeded,
        /// after the callback has run.
        /// </summary>
        private async Task GetUploadedScriptContentAsync(long id, Action<long, string> callback)
        {
            await IncRequestCounter().ConfigureAwait(false);

            string errorMsg = await _HttpClient.GetPsScriptContentAsync(id); 
            await DecRequestCounter(errorMsg);

            if (string.IsNullOrEmpty(errorMsg))
            {
                callback(id, errorMsg);
                UploadSucceeded?.Invoke(this, null);
            }
            else
            {
                callback(id, errorMsg);
            }
        }

        /// <summary>
        /// Its result gates the rest of InitAsync.
        /// </summary>
        private async Task<bool> GetAppStatsAsync(Action<string> callback)
        {
            await IncRequestCounter().ConfigureAwait(false);

            var errorMsg = await this._HttpClient.GetAppStatsAsync();
            var succeed = String.IsNullOrEmpty(errorMsg);   // ok

            await DecRequestCounter(errorMsg);
            callback(errorMsg);

            return succeed;
        }

        private async Task CheckOutScriptAsync(long id, Action<long, string> callback)
        {
            await IncRequestCounter().ConfigureAwait(false);

            var errorMsg = await this._HttpClient.CheckOutPsScriptAsync(id);
            await DecRequestCounter(errorMsg);
            callback(id, errorMsg);
        }

        private async Task SubmitScriptAsync(long id, string comment, Action<long, string> callback)
        {
            await IncRequestCounter().ConfigureAwait(false);

            var errorMsg = await _HttpClient.SubmitPsScriptAsync(id, comment);
            await DecRequestCounter(errorMsg);
            callback(id, errorMsg);
        }

        private async Task UnlockScriptAsync(long id, Action<long, string> callback)
        {
            await IncRequestCounter().ConfigureAwait(false);

            var errorMsg = await _HttpClient.UnlockPsScriptAsync(id);
            await DecRequestCounter(errorMsg);
            callback(id, errorMsg);
        }

        private async Task ReloadPSScriptAsync(long id, Action<long, string> callback)
        {
            await IncRequestCounter().ConfigureAwait(false);

            var errorMsg = await _HttpClient.GetPsScriptAsync(id);
            await DecRequestCounter(errorMsg);
            callback(id, errorMsg);
        }

        /// <summary>
        /// Loads the whole script list. The callback decides the follow-up: during init only errors
        /// are recorded, while on refresh OnUpdatedScripts rebuilds the wrappers.
        /// </summary>
        private async Task<bool> ReloadPSScriptsAsync(Action<string> callback)
        {
            await IncRequestCounter().ConfigureAwait(false);

            var errorMsg = await _HttpClient.GetPsScriptsAsync();
            await DecRequestCounter(errorMsg);
            callback(errorMsg);

            return String.IsNullOrEmpty(errorMsg);
        }

        /// <summary>
        /// Returns true when the upload reported no error; the follow-up work runs in the callback.
        /// </summary>
        private async Task<bool> UploadNewScriptAsync(string name, byte[] data, string tags, long ownerID, 
                                                        Action<string> callback)
        {
            await IncRequestCounter().ConfigureAwait(false);

            var errorMsg = await _HttpClient.UploadPSScriptAsync(name, data, tags, ownerID);
            await DecRequestCounter(errorMsg);
            callback(errorMsg);

            return String.IsNullOrEmpty(errorMsg);
        }

        private async Task UploadScriptAsync(long id, Action<string> callback)
        {
            await IncRequestCounter().ConfigureAwait(false);

            var errorMsg = await _HttpClient.UploadPSScriptAsync(id);
            await DecRequestCounter(errorMsg);
            callback(errorMsg);
        }

        private async Task<bool> GetTagItemsAsync(Action<string> callback)
        {
            await IncRequestCounter().ConfigureAwait(false);

            var errorMsg = await _HttpClient.GetTagItemsAsync();
            await DecRequestCounter(errorMsg);
            callback(errorMsg);

            return String.IsNullOrEmpty(errorMsg);
        }

        private async Task<bool> GetTeamsAsync(Action<string> callback)
        {
            await IncRequestCounter().ConfigureAwait(false);

            var errorMsg = await _HttpClient.GetTeamsAsync();
            await DecRequestCounter(errorMsg);
            callback(errorMsg);

            return String.IsNullOrEmpty(errorMsg);
        }

        #endregion

        #region result handlers

        /// <summary>
        /// Stores and announces only non-empty messages, so a later success never clears an earlier
        /// error. Returns true when there was an error, which is why every handler continues only
        /// on false.
        /// </summary>
        private bool RaiseError(string errorMsg)
        {
            bool hasErrMsg = !String.IsNullOrEmpty(errorMsg);
            if (hasErrMsg)
            {
                ErrorMessage = errorMsg;

                RaisePropertyChanged(() => ErrorMessage);
            }

            return hasErrMsg;
        }

        private void OnRequestDone(string errorMsg)
        {
            RaiseError(errorMsg);
        }

        /// <summary>
        /// Current user data is refreshed even when there is an error. With no error, the wrappers
        /// are rebuilt and the contents of the user's checked-out scripts are fetched in the
        /// background.
        /// </summary>
        private void OnInitialized(string errorMsg = null)
        {
            OnUpdatedCurrentUser();

            if (!RaiseError(errorMsg))
            {
                OnUpdatedScripts();
                Task.Run(() => ReloadCheckedOutScriptsAsync());
            }
        }

        /// <summary>
        /// Fetches the content of each script locked by the current user in parallel, and each
        /// result goes through OnScriptCheckedOut to build its content view model. When there are
        /// no such scripts, it completes at once.
        /// </summary>
        private async Task ReloadCheckedOutScriptsAsync()
        {
            await Task.WhenAll(GetMyLockedScriptIDs().Select(id => GetScriptContentAsync(id, OnScriptCheckedOut)));
        }

        /// <summary>
        /// HasConnection is true only when the backend returned a user display name. Super admin
        /// status comes from comparing the user's role ID with the well-known admin role ID.
        /// </summary>
        private void OnUpdatedCurrentUser()
        {
            CurrentUserDisplayName = _DataMgr.CurrentUser;
            CurrentUserAccounts = _DataMgr.CurrentUserAccounts;
            IsSuperAdmin = (_DataMgr.CurrentUserRoleID == _WellknownIDs.AdminRoleID);
            HasConnection = !String.IsNullOrEmpty(CurrentUserDisplayName);

            RaisePropertyChanged<bool>(() => HasConnection);
            RaisePropertyChanged<string>(() => CurrentUserDisplayName);
            RaisePropertyChanged<string>(() => CurrentUserAccounts);
            RaisePropertyChanged<bool>(() => IsSuperAdmin);
        }

        /// <summary>
        /// Rebuilds all wrappers synchronously on the UI thread, because the bound
        /// ObservableCollection is changed. A script whose owner is not among AdminTeams, or when
        /// AdminTeams is null, gets a gray placeholder team with ID 0.
        /// </summary>
        private void OnUpdatedScripts(string errorMsg = null)
        {
            if (!RaiseError(errorMsg))
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    PSScripts.Clear();

                    foreach (PSScript script in _DataMgr.Values.Values)
                    {
                        RoleAssignment team = _DataMgr.AdminTeams?.FirstOrDefault(x => x.ID == script.MyOwner_ID) 
                                            ?? new RoleAssignment() { ID = 0, TeamColor = TileColors.Gray };
                        PSScripts.Add(new PSScriptWrapper(script, CurrentUser, team.DisplayName, team.TeamColor));
                    }

                    RaisePropertyChanged<ICollectionView>(() => PSScriptVMs);
                    RaiseCanExecuteChanged();
                });
            }
        }

        /// <summary>
        /// Unlocks the wrapper locally at once and refreshes its content view model. It then
        /// reloads that script's metadata in the background and raises "Submit&lt;id&gt;".
        /// </summary>
        private void OnScriptSubmitted(long id, string errorMsg)
        {
            if (!RaiseError(errorMsg))
            {
                var item = PSScripts.FirstOrDefault(x => x.ID == id);
                if (item != null)
                {
                    item.RT_Locked = false;
                    RaisePropertyChanged<ObservableCollection<PSScriptWrapper>>(() => PSScripts);
                }

                UpdateScriptContentVM(id);
                Task.Run(() => ReloadPSScriptAsync(id, UpdatePSScriptVM));

                RaisePropertyChanged($"{PropertySubmit}{id}");
            }
        }

        /// <summary>
        /// Takes the first ID from LastUploads and removes it. A full refresh follows, and only if
        /// that succeeds is the content of the new script fetched, ending in OnViewScriptContent
        /// and UploadSucceeded.
        /// </summary>
        private void OnNewScriptUploaded(string errorMsg)
        {
            if (!RaiseError(errorMsg) && _DataMgr.LastUploads.Count > 0)
            {
                long lastItem = _DataMgr.LastUploads.FirstOrDefault();
                _DataMgr.LastUploads.Remove(lastItem);

                Task.Run(() => UpdatePsScriptVMsAsync().ContinueWith(x =>
                {
                    if (x.IsCompleted && x.Result)
                    {
                        Task.Run(() => GetUploadedScriptContentAsync(lastItem, OnViewScriptContent));
                    }
                }
                ));
            }
        }

        #endregion

        #region view

        /// <summary>
        /// Any wrapper can be viewed unless it is checked out.
        /// </summary>
        protected bool CanView(object obj)
        {
            return (obj is PSScriptWrapper) && ((obj as PSScriptWrapper).State != EditState.IsCheckedout);
        }

        /// <summary>
        /// Unlike the other handlers, this starts the request on the calling thread without
        /// Task.Run and does not await it.
        /// </summary>
        private void OnClickedView(object obj)
        {
            if (obj is PSScriptWrapper)
            {
                var item = obj as PSScriptWrapper;
                GetScriptContentAsync(item.ID, OnViewScriptContent);
            }
        }

        /// <summary>
        /// Creates or updates the content view model, then raises "View&lt;id&gt;" for that script.
        /// </summary>
        private void OnViewScriptContent(long id, string errorMsg)
        {
            if (!RaiseError(errorMsg))
            {
                UpdateScriptContentVM(id);

                RaisePropertyChanged($"{PropertyView}{id}");
            }
        }

        #endregion

        #region check-out

        /// <summary>
        /// Checkout needs an editable script that is not locked.
        /// </summary>
        protected bool CanCheckout(object obj)
        {
            bool res = false;

            if (obj is PSScriptWrapper)
            {
                var item = obj as PSScriptWrapper;
                res = (item.State == EditState.Editable) && !item.RT_Locked;
            }

            return res;
        }

        private void OnClickedCheckout(object obj)
        {
            if (obj is PSScriptWrapper)
            {
                var item = obj as PSScriptWrapper;

                Task.Run(() => CheckOutScriptAsync(item.ID, OnScriptCheckedOut));        // async
            }
        }

        /// <summary>
        /// Builds the content view model from the fetched content, reloads the script's metadata in
        /// the background and raises "Checkout&lt;id&gt;".
        /// </summary>
        private void OnScriptCheckedOut(long id, string errorMsg)
        {
            if (!RaiseError(errorMsg))
            {
                UpdateScriptContentVM(id);
                Task.Run(() => ReloadPSScriptAsync(id, UpdatePSScriptVM));

                RaisePropertyChanged($"{PropertyCheckout}{id}");
            }
        }

        #endregion

        #region unlock

        /// <summary>
        /// Only checked-out scripts can be unlocked. CanCheckin reuses this rule.
        /// </summary>
        protected bool CanUnlock(object obj)
        {
            bool res = false;

            if (obj is PSScriptWrapper)
            {
                res = (obj as PSScriptWrapper).State == EditState.IsCheckedout;
            }

            return res;
        }

        public bool CanCheckinScript(long id)
        {
            // Blocks the caller until the single-script reload has run, so the state checked below
            // reflects the server. StartNew returns the inner Task, unwrapped so Wait covers the
            // request itself completing.
            Task.Factory.StartNew<Task>(() => ReloadPSScriptAsync(id, UpdatePSScriptVM)).Unwrap().Wait();

            // Returns false when the ID is not in PSScripts or the script is not in the
            // checked-out state after the reload.
            var item = PSScripts.FirstOrDefault(x => x.ID == id);

            return (item != null) && (item.State == EditState.IsCheckedout);
        }

        /// <summary>
        /// Clears the lock locally before the server request so the list updates immediately. The
        /// server result arrives later in OnScriptUnlocked.
        /// </summary>
        private void OnClickedUnlock(object obj)
        {
            if (obj is PSScriptWrapper)
            {
                var item = obj as PSScriptWrapper;
                item.RT_Locked = false;

                RaisePropertyChanged<ObservableCollection<PSScriptWrapper>>(() => PSScripts);

                Task.Run(() => UnlockScriptAsync(item.ID, OnScriptUnlocked));        // async
            }
        }

        /// <summary>
        /// Refreshes the wrapper from _DataMgr, fetches the content again through the view path and
        /// raises "Unlock&lt;id&gt;".
        /// </summary>
        private void OnScriptUnlocked(long id, string errorMsg)
        {
            if (!RaiseError(errorMsg))
            {
                UpdatePSScriptVM(id);
                Task.Run(() => GetScriptContentAsync(id, OnViewScriptContent));

                RaisePropertyChanged($"{PropertyUnlock}{id}");
            }
        }

        #endregion

        #region view models

        /// <summary>
        /// Keeps one content view model per script ID, creating it on first use and updating its
        /// data afterwards. Expects the content for that ID to be loaded into _DataMgr.Content
        /// already.
        /// </summary>
        private void UpdateScriptContentVM(long id)
        {
            var contentVM = PSContentVMs.FirstOrDefault(x => x.ID == id);
            if (contentVM == null)
            {
                contentVM = new ScriptContentViewModel(id, _DataMgr.Content[id]);
                PSContentVMs.Add(contentVM);
            }
            else
            {
                contentVM.SetData(_DataMgr.Content[id]);
            }

            RaisePropertyChanged<ObservableCollection<ScriptContentViewModel>>(() => PSContentVMs);
        }

        /// <summary>
        /// Callback form: applies the update only when the request reported no error.
        /// </summary>
        private void UpdatePSScriptVM(long id, string errorMsg)
        {
            if (!RaiseError(errorMsg))
            {
                UpdatePSScriptVM(id);
            }
        }

        /// <summary>
        /// Copies the fresh data into the existing wrapper's script, so the same wrapper instance
        /// stays in the collection. An unknown ID gets a new wrapper with an empty team name and
        /// gray color.
        /// </summary>
        internal void UpdatePSScriptVM(long id)
        {
            var item = PSScripts.FirstOrDefault(x => x.ID == id);
            if (item != null)
            {
                BaseEntity.CopyData(item.Script, _DataMgr.Values[id], false);
            }
            else
            {
                PSScripts.Add(new PSScriptWrapper(_DataMgr.Values[id], CurrentUser, "", TileColors.Gray));
            }

            RaisePropertyChanged<ICollectionView>(() => PSScriptVMs);
            RaiseCanExecuteChanged();
        }

        #endregion

        #region check-in

        protected bool CanCheckin(object obj)
        {
            bool res = CanUnlock(obj);

            return res;
        }

        /// <summary>
        /// Only announces "Checkin&lt;id&gt;". The submit itself happens when Checkin is called
        /// with the edited bytes and a comment.
        /// </summary>
        private void OnClickedCheckin(object obj)
        {
            if (obj is PSScriptWrapper)
            {
                var item = obj as PSScriptWrapper;

                RaisePropertyChanged($"{PropertyCheckin}{item.ID}");
            }
        }

        /// <summary>
        /// Stores a clone of data, which must not be null, as the script's content so later changes
        /// to the caller's array do not affect it. It then submits in the background, and the
        /// result arrives in OnScriptSubmitted.
        /// </summary>
        public void Checkin(long id, byte[] data, string comment)
        {
            if (_DataMgr.Content.ContainsKey(id))
            {
                _DataMgr.Content[id] = data.Clone() as byte[];
            }
            else
            {
                _DataMgr.Content.Add(id, data.Clone() as byte[]);
            }

            Task.Run(() => SubmitScriptAsync(id, comment, OnScriptSubmitted));        // async
        }

        /// <summary>
        /// Stores the content like Checkin, then uploads it in the background, reporting only
        /// errors through OnRequestDone.
        /// </summary>
        public void UploadPSScript(long id, byte[] data)
        {
            if (_DataMgr.Content.ContainsKey(id))
            {
                _DataMgr.Content[id] = data.Clone() as byte[];
            }
            else
            {
                _DataMgr.Content.Add(id, data.Clone() as byte[]);
            }

            Task.Run(() => UploadScriptAsync(id, OnRequestDone));        // async
        }

        /// <summary>
        /// Ensures both marker tags are present, e.g. "" becomes "_UPLOAD_,_DEV_" and "ops,_DEV_"
        /// becomes "ops,_DEV_,_UPLOAD_". Contains is a substring test, so any tag text that
        /// includes a marker counts as having it. Returns the upload result, while the refresh and
        /// content fetch continue in the background.
        /// </summary>
        public async Task<bool> UploadNewScript(string name, byte[] data, string tags, long ownerID)
        {
            if (string.IsNullOrEmpty(tags))
            {
                tags = UPLOAD_TAG + "," + DEV_TAG;
            }
            else
            {
                if (!tags.Contains(UPLOAD_TAG))
                {
                    tags += "," + UPLOAD_TAG;
                }
                if (!tags.Contains(DEV_TAG))
                {
                    tags += "," + DEV_TAG;
                }
            }

            var succeed = await UploadNewScriptAsync(name, data, tags, ownerID, OnNewScriptUploaded);
            return succeed;
        }

        /// <summary>
        /// Returns the collections held by _DataMgr, not copies.
        /// </summary>
        public IEnumerable<TagItem> GetTagItems() { return _DataMgr.TagItems; }
        public IEnumerable<RoleAssignment> GetAdminTeams() { return _DataMgr.AdminTeams; }

        #endregion

        #region refresh

        /// <summary>
        /// The argument is ignored. Refresh is allowed only when no request is counted.
        /// </summary>
        protected bool CanRefresh(object obj = null)
        {
            bool res = _runningRequestsCounter == 0;

            return res;
        }

        /// <summary>
        /// Before a successful init, it runs the full init. Afterwards it reloads tags, teams and
        /// scripts one after another, and only the script callback rebuilds the wrappers. Any
        /// exception is swallowed and yields false.
        /// </summary>
        private async Task<bool> UpdatePsScriptVMsAsync(object obj = null)
        {
            var res = false;
            try
            {
                if (!this.IsInitialized) // still not initialized
                {
                    res = await InitAsync(OnRequestDone);
                    if (res)
                    {
                        IsInitialized = true;
                        OnInitialized(string.Empty);
                    }
                }
                else
                {
                    var tagsOK = await GetTagItemsAsync(OnRequestDone);
                    var teamsOK = await GetTeamsAsync(OnRequestDone);
                    var scriptsOK = await ReloadPSScriptsAsync(OnUpdatedScripts);

                    res = tagsOK && teamsOK && scriptsOK;
                }

            }
            catch (Exception)
            {

            }

            return res;
        }

        /// <summary>
        /// A wrapper is shown only when it passes both the editable filter and the search filter.
        /// </summary>
        private bool Filter(PSScriptWrapper item)
        {
            bool res = EditableFilter(item) && SearchTextBoxFilter(item);       // apply filter methods

            return res;
        }

        /// <summary>
        /// When ViewEditableOnly is on, scripts whose State is None are hidden.
        /// </summary>
        private bool EditableFilter(PSScriptWrapper script)
        {
            return !ViewEditableOnly || (script.State != EditState.None);
        }

        /// <summary>
        /// Splits the search on spaces, and every term must appear case-insensitively in the
        /// display name or the tag names. For example, "deploy prod" matches a script named
        /// "Deploy-App" tagged "prod", but not one without "prod". An empty or spaces-only search
        /// shows everything.
        /// </summary>
        private bool SearchTextBoxFilter(PSScriptWrapper script)
        {
            if (string.IsNullOrEmpty(SearchString))
            {
                return true;
            }

            string[] items = SearchString.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string item in items)
            {
                var x = item.ToLowerInvariant();
                // DisplayName
                if (!script.DisplayName.ToLowerInvariant().Contains(x))
                {
                    // Tags
                    if (!script.RT_LIST_TagNames.ToLowerInvariant().Contains(x))
                    {
                        // nothing has been found
                        return false;
                    }
                }
            }

            return true;
        }

        #endregion

        #endregion
    }
}
