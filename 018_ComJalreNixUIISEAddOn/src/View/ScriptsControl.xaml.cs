using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Com.JalreNix.UI.ISEAddOn.ViewModel;
using Microsoft.PowerShell.Host.ISE;

namespace Com.JalreNix.UI.ISEAddOn.View
{
    /// <summary>
    /// The add-on tool the ISE hosts, e.g. $psISE.CurrentPowerShellTab.VerticalAddOnTools.Add("JalreNix",
    /// [Com.JalreNix.UI.ISEAddOn.View.ScriptsControl], $true). It binds the provider's script list and
    /// commands and answers the provider's notifications in the ISE's editor: a script's content is
    /// opened there as the file ScriptDir\FileName.
    /// </summary>
    public partial class ScriptsControl : UserControl, IAddOnToolHostObject
    {
        private readonly PSScriptDataProvider _provider;

        public ScriptsControl()
        {
            InitializeComponent();

            _provider = new PSScriptDataProvider();
            _provider.PropertyChanged += Provider_PropertyChanged;
            DataContext = _provider;
        }

        /// <summary>
        /// Set by the ISE after it has created the control.
        /// </summary>
        public ObjectModelRoot HostObject { get; set; }

        private void Provider_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Most notifications come from request threads; the ISE's objects are used on the UI
            // thread. "Unlock{id}" needs nothing here: the provider reloads the content and raises
            // "View{id}".
            string name = e.PropertyName;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                long id;
                if (IsFor(name, PSScriptDataProvider.PropertyView, out id) || IsFor(name, PSScriptDataProvider.PropertyCheckout, out id))
                {
                    OpenInEditor(id);
                }
                else if (IsFor(name, PSScriptDataProvider.PropertyCheckin, out id))
                {
                    CheckinFromEditor(id);
                }
                else if (IsFor(name, PSScriptDataProvider.PropertySubmit, out id))
                {
                    Comment.Clear();
                }
            }));
        }

        private static bool IsFor(string propertyName, string prefix, out long id)
        {
            id = 0;
            return propertyName.StartsWith(prefix) && long.TryParse(propertyName.Substring(prefix.Length), out id);
        }

        private string ScriptPath(long id)
        {
            var script = _provider.PSScripts.FirstOrDefault(x => x.ID == id);
            return Path.Combine(PSScriptDataProvider.ScriptDir, script?.FileName ?? id + ".ps1");
        }

        private ISEFile OpenFile(string path)
        {
            return HostObject?.CurrentPowerShellTab.Files.FirstOrDefault(x => string.Equals(x.FullPath, path, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Writes the content the provider has just fetched to the script's file and (re)opens it, so
        /// an open copy shows the server's content.
        /// </summary>
        private void OpenInEditor(long id)
        {
            var content = _provider.PSContentVMs.FirstOrDefault(x => x.ID == id);
            if (content == null || HostObject == null)
            {
                return;
            }

            string path = ScriptPath(id);
            var open = OpenFile(path);
            if (open != null)
            {
                HostObject.CurrentPowerShellTab.Files.Remove(open, true);
            }
            File.WriteAllBytes(path, content.Data);
            HostObject.CurrentPowerShellTab.Files.Add(path);
        }

        /// <summary>
        /// Checks in the editor's text of the script's file with the comment typed in the control; a
        /// script not open in the editor is opened first.
        /// </summary>
        private void CheckinFromEditor(long id)
        {
            var file = OpenFile(ScriptPath(id));
            if (file == null)
            {
                OpenInEditor(id);
                return;
            }

            // UTF-8 with BOM as the ISE saves scripts; Windows PowerShell reads a file without BOM as ANSI.
            byte[] data = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(file.Editor.Text)).ToArray();
            _provider.Checkin(id, data, Comment.Text);
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The commands are asked again only on RaiseCanExecuteChanged.
            _provider.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Shows the upload fields for the ISE's current file (its saved content is uploaded); the
        /// provider then opens the new script (View).
        /// </summary>
        private void OnUpload(object sender, RoutedEventArgs e)
        {
            var file = HostObject?.CurrentFile;
            if (file == null)
            {
                return;
            }

            var upload = new UploadViewModel(file.FullPath, _provider);
            upload.UploadSucceeded += (s, a) => UploadPanel.Visibility = Visibility.Collapsed;
            UploadPanel.DataContext = upload;
            UploadPanel.Visibility = Visibility.Visible;
        }
    }
}
