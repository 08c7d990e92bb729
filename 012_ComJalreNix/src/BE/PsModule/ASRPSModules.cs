/*
 * Four PowerShell cmdlets that read and edit the import module list held by the environment object
 * returned by DALVIRENModule.GetAppEnv(). The Get cmdlet filters that list by wildcard, Set
 * replaces it, Add appends to it and Remove deletes from it. Each cmdlet first calls InitOutput in
 * BeginProcessing, and the three that change the list then call CheckAdminPrivileges before any
 * record is handled. Those three keep a per-invocation changed flag that ProcessRecord sets for
 * each pipeline record, and EndProcessing passes it with the Restart switch to
 * EndProcessWithRestart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;


using Com.JalreNix.Util.Util;



namespace Com.JalreNix.BE.PsModule
{
    /// <summary>
    /// Cmdlet Get-DalvirenPsModule: lists configured import modules whose names match a case-insensitive
    /// wildcard.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "DalvirenPsModule")]
    [OutputType(new Type[] { typeof(string[]) })]
    public class GetASRPSModule : Cmdlet
    {
        // Optional; a null or empty value is treated as "*", so every configured module is
        // returned.
        [Parameter(Position=0, HelpMessage = "Module name filter, wildcards enabled")]
        public string Filter { get; set; }



        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);
        }


        protected override void ProcessRecord()
        {
            string filter = string.IsNullOrEmpty(Filter) ? "*" : Filter;
            // Matching ignores case, so a filter of "net*" matches a module named "NetTCPIP".
            WildcardPattern w = new WildcardPattern(filter, WildcardOptions.IgnoreCase);
            

            WriteVerbose("Filter is: " + filter);

            var impLst = DALVIRENModule.GetAppEnv().GetImportModules().Where(s => w.IsMatch(s)).ToList();

            // Passing true enumerates the list, so each matching name goes to the pipeline as its
            // own object rather than as one array.
            WriteObject(impLst, true);

        } // ProcessRecord()
    }




    /// <summary>
    /// Cmdlet Set-DalvirenPsModule: replaces the whole module list with the given names.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "DalvirenPsModule")]
    [OutputType(new Type[] { typeof(string[]) })]
    public class SetASRPSModule : Cmdlet
    {
        // Set to true once any record changes the list, and never reset, so a later record with no
        // effect cannot hide an earlier change from EndProcessing.
        private bool changed = false;


        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, HelpMessage = "Set the module functions of these PowerShell modules, as the module functions directly provided for Actions.")]
        public string[] Modules { get; set; }


        [Parameter(HelpMessage = "Restart the JalreNix Service to apply changes immediately.")]
        public SwitchParameter Restart { get; set; }



        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);

            // Must be admin:
            DALVIRENModule.CheckAdminPrivileges(this);
        }


        // Each call builds its list from this record's names alone and replaces the stored list
        // with it, so when names arrive over several pipeline records, each later record
        // overwrites the list written by the one before.
        protected override void ProcessRecord()
        {
            if (Modules == null || Modules.Length==0)
                return;

            var newList = new List<string>();

            foreach (var m in Modules)
                if (!string.IsNullOrWhiteSpace(m))
                    newList.AddIfNew(m, false);


            // The list is written and echoed only when it differs from the stored one, so a
            // repeated Set with the same names outputs nothing and does not mark a change.
            bool wouldChange = DALVIRENModule.GetAppEnv().WouldChangeImportModules(newList);
            changed |= wouldChange;

            if(wouldChange)
            {
                DALVIRENModule.GetAppEnv().SetImportModules(newList);
                WriteObject(newList, true);
            }
        }


        protected override void EndProcessing()
        {
            // Runs once after all records, using the changed flag collected across them.
            DALVIRENModule.EndProcessWithRestart(this, Restart, changed);
        }
    } // SetASRPSModule






    /// <summary>
    /// Cmdlet Add-DalvirenPsModule: appends normalized module names to the configured list.
    /// </summary>
    [Cmdlet(VerbsCommon.Add, "DalvirenPsModule")]
    public class AddASRPSModule : Cmdlet
    {
        private bool changed = false;


        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, HelpMessage = "Add the module functions of these PowerShell modules, to the module functions directly provided for Actions.")]
        public string[] Modules { get; set; }


        [Parameter(HelpMessage = "Restart the JalreNix Service to apply changes immediately.")]
        public SwitchParameter Restart { get; set; }



        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);

            // Must be admin:
            DALVIRENModule.CheckAdminPrivileges(this);
        }


        protected override void ProcessRecord()
        {
            try
            {
                if (Modules == null || Modules.Length == 0)
                    return;


                // Works on a copy of the current list; the stored list is updated only at the end
                // of this record, and only if at least one name was added.
                var impLst = DALVIRENModule.GetAppEnv().GetImportModules().ToList();
                var changeLst = new List<string>();


                foreach (var m in Modules)
                {
                    // Names are normalized before they are compared, so the duplicate check and
                    // the stored list both use the normalized form; names that normalize to blank
                    // are skipped.
                    string mod = DALVIRENModule.GetAppEnv().NormalizeImportModule(m);

                    if (string.IsNullOrWhiteSpace(mod))
                        continue;

                    // A false return is treated as the name already being listed: it draws a
                    // warning and is left out of the output.
                    if (!impLst.AddIfNew(mod, true))
                    {
                        WriteWarning("Module '" + mod + "' is already listed - ignored.");
                        continue;
                    }


                    changeLst.Add(mod);
                }


                changed |= changeLst.Count > 0;
                if (changeLst.Count > 0)
                {
                    DALVIRENModule.GetAppEnv().SetImportModules(impLst);

                    WriteObject(changeLst, true);
                }
            }
            catch (Exception ex)
            {
                // Any failure in this record stops the whole cmdlet with a terminating error, and
                // EndProcessing does not run afterwards.
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(ex));
            }
        }


        protected override void EndProcessing()
        {
            DALVIRENModule.EndProcessWithRestart(this, Restart, changed);
        }
    } // AddASRPSModule







    /// <summary>
    /// Cmdlet Remove-DalvirenPsModule: removes named modules, or all of them with -All.
    /// </summary>
    [Cmdlet(VerbsCommon.Remove, "DalvirenPsModule")]
    public class RemoveASRPSModule : Cmdlet
    {
        private bool changed = false;


        /// <summary>
        /// Not mandatory, because -All can be given without names.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, HelpMessage = "Remove the module functions of these PowerShell modules, from the module functions directly provided for Actions.")]
        public string[] Modules { get; set; }


        [Parameter(HelpMessage = "Remove all modules from the provided module functions.")]
        public SwitchParameter All { get; set; }


        [Parameter(HelpMessage = "Restart the JalreNix Service to apply changes immediately.")]
        public SwitchParameter Restart { get; set; }



        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);

            // Must be admin:
            DALVIRENModule.CheckAdminPrivileges(this);
        }


        protected override void ProcessRecord()
        {
            try
            {
                // Once only - and cant be combined:
                if (All.IsPresent)
                {
                    // Clears the list through the string overload, returns at once and ignores any
                    // names passed in Modules.
                    DALVIRENModule.GetAppEnv().SetImportModules("");
                    changed = true;

                    return;
                }

                if (Modules == null)
                    return;

                var impLst = DALVIRENModule.GetAppEnv().GetImportModules().ToList();
                var changeLst = new List<string>();


                foreach (var m in Modules)
                {
                    string mod = DALVIRENModule.GetAppEnv().NormalizeImportModule(m);

                    if (string.IsNullOrWhiteSpace(mod))
                        continue;


                    // The return value is taken as the number of entries removed. For example,
                    // with a list of A, B, A, removing A gives 2, leaves B and adds the
                    // multiple-occurrence warning.
                    int oldcount = impLst.RemoveAllContained(mod, false);

                    if (oldcount==0)
                    {
                        WriteWarning("Module '" + mod + "' is not listed - ignored.");
                        continue;
                    }


                    changeLst.Add(mod);
                    if(oldcount>1)
                        WriteWarning($"Module '{mod}' was listed {oldcount} times - all occurences removed.");

                }


                // As in Add, the list is saved and the removed names echoed only when at least one
                // name was found.
                changed |= changeLst.Count > 0;
                if (changeLst.Count > 0)
                {
                    DALVIRENModule.GetAppEnv().SetImportModules(impLst);

                    WriteObject(changeLst, true);
                }
            }
            catch (Exception ex)
            {
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(ex));
            }
        }


        protected override void EndProcessing()
        {
            // The changed flag is also true when -All was given, even if the list was already
            // empty.
            DALVIRENModule.EndProcessWithRestart(this, Restart, changed);
        }

    } // RemoveASRPSModule


}
