// Stand-in for Microsoft.PowerShell.GPowerShell.dll, the PowerShell ISE's add-on interface and object
// model (namespace Microsoft.PowerShell.Host.ISE): only the members the add-on control calls. Plain
// objects: files are opened from disk and hold their text in memory; there is no ISE window.
using System.Collections.ObjectModel;
using System.IO;

namespace Microsoft.PowerShell.Host.ISE
{
    /// <summary>Implemented by an add-on tool; the ISE sets HostObject after creating the control.</summary>
    public interface IAddOnToolHostObject
    {
        ObjectModelRoot HostObject { get; set; }
    }

    public class ObjectModelRoot
    {
        public PowerShellTab CurrentPowerShellTab { get; } = new PowerShellTab();
        public ISEFile CurrentFile { get { return CurrentPowerShellTab.Files.SelectedFile; } }
    }

    public class PowerShellTab
    {
        public ISEFileCollection Files { get; } = new ISEFileCollection();
    }

    public class ISEFileCollection : ReadOnlyObservableCollection<ISEFile>
    {
        public ISEFileCollection() : base(new ObservableCollection<ISEFile>()) { }

        public ISEFile SelectedFile { get; private set; }

        /// <summary>Opens the file at fullPath (already open: that file) and selects it.</summary>
        public ISEFile Add(string fullPath)
        {
            foreach (var open in this)
                if (open.FullPath == fullPath)
                    return SelectedFile = open;
            var file = new ISEFile { FullPath = fullPath };
            file.Editor.Text = File.ReadAllText(fullPath);
            Items.Add(file);
            return SelectedFile = file;
        }

        /// <summary>Closes the file; without force only a saved one (here: always).</summary>
        public void Remove(ISEFile file, bool force)
        {
            Items.Remove(file);
            if (SelectedFile == file)
                SelectedFile = Count > 0 ? this[Count - 1] : null;
        }
    }

    public class ISEFile
    {
        public string FullPath { get; internal set; }
        public ISEEditor Editor { get; } = new ISEEditor();
    }

    public class ISEEditor
    {
        public string Text { get; internal set; }
    }
}
