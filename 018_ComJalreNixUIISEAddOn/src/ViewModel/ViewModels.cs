/*
 * Supplies the view models for script content and for the upload dialog. ScriptContentViewModel
 * keeps its own copy of a script's bytes under an ID, and its comparer treats instances with the
 * same ID as equal. UploadViewModel fills an owner list and a sorted tag list from the provider.
 * It either preselects an existing script's tags or takes the name from a file path. It enables
 * uploading only for valid .ps1 or .vbs names, and then sends the file bytes with the selected
 * tags joined by commas. Tags equate and sort by title, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Com.JalreNix.UI.ClientModel;
using System.Diagnostics;
using System.IO;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.UI.ISEAddOn.Model;
using Com.JalreNix.Util.CommonClientCode.Model;


namespace Com.JalreNix.UI.ISEAddOn.ViewModel
{
    public class ScriptContentViewModel : BaseViewModel
    {
        /// <summary>
        /// SetData runs before ID is assigned. Null content leaves Data null.
        /// </summary>
        public ScriptContentViewModel(long id, byte[] content)
        {
            SetData(content);
            ID = id;
        }

        public long ID { get; private set; }

        public  byte[] Data { get; set; }

        public void SetData(byte[] data)
        {
            if (data != null)
            {
                // Cloning means later writes to the caller's array do not change Data.
                Data = data.Clone() as byte[];
            }
        }
    }

    public class ScriptContentViewModelComparer : IEqualityComparer<ScriptContentViewModel>
    {
        /// <summary>
        /// Only IDs are compared, so two instances with different bytes but the same ID count as
        /// duplicates.
        /// </summary>
        public bool Equals(ScriptContentViewModel x, ScriptContentViewModel y)
        {
            if (x.ID == y.ID)
            {
                return true;
            }

            return false;
        }

        public int GetHashCode(ScriptContentViewModel obj)
        {
            return obj.ID.GetHashCode();
        }
    }
    
    public class UploadViewModel : BaseViewModel
    {
        public event EventHandler UploadSucceeded;

        private PSScriptDataProvider _provider;
        private string _scriptName;
        private RoleAssignment _selectedOwner;
        private string _scriptPath { get; set; }
        public string ScriptName
        {
            get
            {
                return _scriptName;
            }
            set
            {
                // A change only in letter case, such as "a.ps1" to "A.PS1", keeps the old value
                // and raises nothing.
                if (!string.Equals(value, _scriptName, StringComparison.OrdinalIgnoreCase))
                {
                    _scriptName = value;
                    this.RaisePropertyChanged(() => this.ScriptName);
                }
            }
        }

        public string UploadTitle { get; set; }
        public ObservableTagCollection Tags { get; set; }
        
        public ObservableCollection<RoleAssignment> AdminTeams { get; private set; }
        public bool HasTeams
        {
            // The constructor always inserts a placeholder entry, so one real team makes a count
            // of 2 and gives true. In the design-time constructor AdminTeams is null, and null > 1
            // is false.
            get { return (AdminTeams?.Count > 1); }
        }
        public RoleAssignment SelectedOwner
        {
            get
            {
                return this._selectedOwner;
            }
            set
            {
                if (value != this._selectedOwner)
                {
                    this._selectedOwner = value;
                    RaisePropertyChanged(() => this.SelectedOwner);
                }
            }
        }

        #region We need this default ctor due to XAML design mode

        public UploadViewModel() { }

        #endregion

        public UploadViewModel(string scriptPath, PSScriptDataProvider provider, long? id = null)
        {
            _scriptPath = scriptPath;
            _provider = provider;

            AdminTeams = new ObservableCollection<RoleAssignment>(_provider.GetAdminTeams());
            var _tmp = new RoleAssignment() {ID = 0, TeamColor = TileColors.Zinc};
            // Sorting by DisplayName before inserting the placeholder at index 0 keeps the
            // placeholder first. Because it is preselected, the default owner ID is 0.
            AdminTeams = new ObservableCollection<RoleAssignment>(AdminTeams.OrderBy(x => x.DisplayName));
            AdminTeams.Insert(0, _tmp);

            // HasTeams is computed from AdminTeams, so its change has to be raised by hand.
            this.RaisePropertyChanged(() => this.HasTeams);
            
            SelectedOwner = _tmp;
            
            Tags = new ObservableTagCollection();

            // With an existing script ID the name starts empty, so the command stays disabled
            // until a name is entered. Each provider tag is marked selected if it appears in the
            // script's comma-separated tag list. For example, "DEMO, _DEV_" splits and trims to
            // "DEMO" and "_DEV_".
            if (id != null)
            {
                ScriptName = String.Empty;

                var tnames = _provider.PSScripts.FirstOrDefault(x => x.ID == id.Value).RT_LIST_TagNames
                    .Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim());


                foreach (var item in _provider.GetTagItems())
                {
                    // A match returns the non-empty tag name. No match returns null, which leaves
                    // the tag unselected.
                    if (string.IsNullOrEmpty(tnames.FirstOrDefault(x => string.Equals(x, item.DisplayName, StringComparison.OrdinalIgnoreCase))))
                    {
                        Tags.Add(new TagItemWrapper(item.DisplayName));
                    }
                    else
                    {
                        Tags.Add(new TagItemWrapper(item.DisplayName)
                        {
                            IsSelected = true
                        });
                    }
                }
            }
            else
            {
                // The name is the file part of the path, so "C:\x\Get-Foo.ps1" gives
                // "Get-Foo.ps1".
                var fi = new FileInfo(_scriptPath);
                ScriptName = fi.Name;

                foreach (var item in _provider.GetTagItems())
                {
                    Tags.Add(new TagItemWrapper(item.DisplayName));
                }
            }

            Tags.Sort();
            
            UploadCommand = new DelegateCommand<object>(UploadAction, CanUpdate);
            // The handler is attached after ScriptName's initial assignment, so that first
            // assignment does not trigger a CanExecuteChanged.
            PropertyChanged += UploadViewModel_PropertyChanged;
        }

        private void UploadViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(string.Equals(e.PropertyName, this.ExtractPropertyName(() => this.ScriptName), StringComparison.OrdinalIgnoreCase))
            {
                UploadCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// A name needs more than 4 characters, a .ps1 or .vbs ending in any case, and no invalid
        /// file name characters. "a.ps1" passes; ".ps1" (length 4) and "x/y.ps1" fail.
        /// </summary>
        private bool CanUpdate(object obj)
        {
            if(!string.IsNullOrEmpty(ScriptName) && ScriptName.Length > 4)
            {
                if(ScriptName.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase) || ScriptName.EndsWith(".vbs", StringComparison.OrdinalIgnoreCase))
                {
                    return (-1 == ScriptName.IndexOfAny(Path.GetInvalidFileNameChars()));
                }
            }

            return false;
        }

        /// <summary>
        /// If the file does not exist, nothing happens. Read and upload exceptions are only written
        /// to debug output. A null owner sends owner ID 0, and the succeeded event is raised only
        /// when the provider returns true.
        /// </summary>
        private async void UploadAction(object obj)
        {
            if (File.Exists(_scriptPath))
            {
                try
                {
                    byte[] content = File.ReadAllBytes(_scriptPath);
                    long ownerID = 0;
                    if(SelectedOwner!=null)
                    {
                      ownerID = SelectedOwner.ID;
                    }
                    if (await _provider.UploadNewScript(ScriptName, content, SelectedTagNames, ownerID))
                    {
                        this.OnUploadSucceeded(EventArgs.Empty);
                    }

                }
                catch (Exception exc)
                {
                    Debug.Print(exc.Message);
                }
            }
        }

        /// <summary>
        /// Selected titles are joined in collection order with a bare comma, for example
        /// "DEMO,_DEV_". ObservableTagCollection.ToString uses ", " instead.
        /// </summary>
        public string SelectedTagNames
        {
            get
            {
                var selected = Tags.Where(x => x.IsSelected);
                StringBuilder sb = new StringBuilder();

                foreach (var item in selected)
                {
                    if (sb.Length == 0)
                    {
                        sb.Append(item.Title);
                    }
                    else
                    {
                        sb.AppendFormat(",{0}", item.Title);
                    }
                }

                return sb.ToString();
            }
        }

        protected virtual void OnUploadSucceeded(EventArgs e)
        {
            this.UploadSucceeded?.Invoke(this, e);
        }

        public DelegateCommand<object> UploadCommand { get; set; }
    }

    public class TagItemWrapper : IComparable
    {
        public TagItemWrapper(string title)
        {
            this.Title = title;
        }

        public string Title { get; set; }
        public bool IsSelected { get; set; }

        public override string ToString()
        {
            return this.Title;
        }

        public override bool Equals(object obj)
        {
            if(obj is TagItemWrapper)
            {
                TagItemWrapper other = obj as TagItemWrapper;
                return string.Equals(this.Title, other.Title, StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        public override int GetHashCode()
        {
            return this.Title.GetHashCode();
        }

        /// <summary>
        /// Any argument that is not a TagItemWrapper, including null, throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if(obj is TagItemWrapper)
            {
                TagItemWrapper other = obj as TagItemWrapper;
                return string.Compare(this.Title, other.Title, StringComparison.OrdinalIgnoreCase);
            }

            throw new ArgumentException("Object is not a TagItemWrapper");
        }
    }

    public class ObservableTagCollection : ObservableCollection<TagItemWrapper>
    {
        public ObservableTagCollection()
            :base()
        {

        }

        /// <summary>
        /// Each selected title is followed by ", ", and the trailing separator is trimmed. "A, B, "
        /// becomes "A, B", and no selection gives "".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var tagitem in this.Items.Where(x => x.IsSelected))
            {
                sb.Append(tagitem.Title);
                sb.Append(", ");
            }

            return sb.ToString().TrimEnd(new[] { ',', ' ' });
        }
    }

    internal static class Extensions
    {
        /// <summary>
        /// Makes a sorted copy, then moves the matching item into each position i in turn. For
        /// [c,a,b]: at i=0, a moves from 1 to 0, giving [a,c,b]; at i=1, b moves from 2 to 1,
        /// giving [a,b,c]. Using Move raises one move notification per item instead of replacing
        /// the collection.
        /// </summary>
        public static void Sort<T>(this ObservableCollection<T> collection) where T : IComparable
        {
            List<T> sorted = collection.OrderBy(x => x).ToList();
            for (int i = 0; i < sorted.Count(); i++)
                collection.Move(collection.IndexOf(sorted[i]), i);
        }
    }

}
