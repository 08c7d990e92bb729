/*
 * Four PowerShell cmdlets read and change the CORS origin list that the app environment from
 * DALVIRENModule.GetAppEnv() holds. Get filters that list with a case-insensitive wildcard
 * pattern, while Set replaces it, Add appends to it and Remove deletes from it. The three changing
 * cmdlets pass each input through NormalizeCorsOrigin and store the result with SetCorsOrigins.
 * They check admin privileges in BeginProcessing and keep a changed flag across pipeline records.
 * EndProcessWithRestart receives that flag and the Restart switch once input ends, and an empty
 * stored list is reported as accepting all origins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.BE.PsModule
{
    #region GetDalvirenCorsOrigin-impl

    /// <summary>
    /// Writes the stored origins that match the optional Filter, one object per origin.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "DalvirenCorsOrigin")]
    [OutputType(typeof(string[]))]
    public class GetASRCORSOrigin : Cmdlet
    {
        [Parameter(Position = 0, HelpMessage = "Origins filter, wildcards enabled")]
        public String Filter { get; set; }

        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);
        }

        protected override void ProcessRecord()
        {
            // Trimming comes before the emptiness test, so a whitespace-only filter such as "  "
            // becomes "" and is replaced by "*", which matches every origin.
            if (Filter != null)
            {
                Filter = Filter.Trim();
            }
            bool nofilter = string.IsNullOrEmpty(Filter);
            string filter = nofilter ? "*" : Filter;
            var wildcardPattern = new WildcardPattern(filter, WildcardOptions.IgnoreCase);
            if (!nofilter)
            {
                WriteVerbose("Filter is: " + filter);
            }

            IEnumerable<string> origins = DALVIRENModule.GetAppEnv().GetCorsOrigins();
            // The origins sequence may be enumerated twice, here and by Count() below, when
            // nothing matches.
            List<string> matched = origins.Where(s => wildcardPattern.IsMatch(s)).ToList();
            // If the list has entries but none match, nothing is written and no warning is given;
            // the warning appears only when the stored list itself is empty.
            if (matched.Count > 0)
            {
                WriteObject(matched, true);
            }
            else if (origins.Count() == 0)
            {
                WriteWarning("No origins: JalreNix will accept all origins.");
            }
        }
    }

    #endregion

    #region SetDalvirenCorsOrigin-impl

    /// <summary>
    /// Replaces the whole stored origin list with the valid, normalized inputs.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "DalvirenCorsOrigin")]
    [OutputType(typeof(string[]))]
    public class SetASRCORSOrigin : Cmdlet
    {
        [Parameter(Mandatory=true, Position=0, ValueFromPipeline=true, HelpMessage="Set the CORS origins JalreNix is restricted to on Web App cross-origin requests (empty = no restriction).")]
        public String[] Origins { get; set; }

        [Parameter(HelpMessage = "Restart the JalreNix Service to apply changes immediately.")]
        public SwitchParameter Restart { get; set; }

        /// <summary>
        /// Lives for the whole invocation, so EndProcessing sees whether any record wrote the list.
        /// </summary>
        private bool changed = false;


        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);
            DALVIRENModule.CheckAdminPrivileges(this);
        }

        protected override void ProcessRecord()
        {
            try
            {
                // The parameter is mandatory, but an empty array still skips all work and leaves
                // changed false.
                if (Origins != null && Origins.Length > 0)
                {
                    List<string> added = new List<string>();
                    foreach (String s in Origins)
                    {
                        // Inputs that normalize to null or empty are rejected with a warning;
                        // wildcard origins are rejected after normalization.
                        string orig = DALVIRENModule.GetAppEnv().NormalizeCorsOrigin(s);
                        if (string.IsNullOrEmpty(orig))
                        {
                            WriteWarning("Invalid origin '" + s + "' - ignored.");
                        }
                        else if (orig.Contains('*'))
                        {
                            WriteWarning("Invalid origin '" + orig + "' - ignored: wildcards are not allowed for JalreNix.");
                        }
                        else
                        {
                            // The boolean result of AddIfNew is ignored here, whereas the Add
                            // cmdlet uses it to detect origins already listed.
                            added.AddIfNew(orig, false);
                        }
                    }

                    // The list is written even when no input was valid, so input made only of
                    // invalid origins stores an empty list and triggers the accept-all warning.
                    changed = true;
                    DALVIRENModule.GetAppEnv().SetCorsOrigins(added);

                    if (added.Count > 0)
                    {
                        WriteObject(added, true);
                    }
                    else
                    {
                        WriteWarning("No origins: JalreNix will accept all origins.");
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception becomes a terminating error, which stops the pipeline; changed may
                // already be true from an earlier record.
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(e));
            }
        }

        /// <summary>
        /// Runs once after all pipeline records, so the restart happens at most once per
        /// invocation.
        /// </summary>
        protected override void EndProcessing()
        {
            DALVIRENModule.EndProcessWithRestart(this, Restart, changed, false);
        }
    }

    #endregion

    #region AddDalvirenCorsOrigin-impl

    /// <summary>
    /// Appends new, valid, normalized origins to the stored list and writes out only the ones
    /// actually added.
    /// </summary>
    [Cmdlet(VerbsCommon.Add, "DalvirenCorsOrigin")]
    public class AddASRCORSOrigin : Cmdlet
    {
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, HelpMessage = "Add CORS origins JalreNix is restricted to on Web App cross-origin requests.")]
        public String[] Origin { get; set; }

        [Parameter(HelpMessage = "Restart the JalreNix Service to apply changes immediately.")]
        public SwitchParameter Restart { get; set; }

        private bool changed = false;


        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);
            DALVIRENModule.CheckAdminPrivileges(this);
        }

        protected override void ProcessRecord()
        {
            try
            {
                if (Origin != null && Origin.Length > 0)
                {
                    // The stored list is reread on every record, so an origin added by an earlier
                    // pipeline record counts as already listed.
                    List<string> existing = DALVIRENModule.GetAppEnv().GetCorsOrigins().ToList();
                    List<string> added = new List<string>();
                    foreach (String s in Origin)
                    {
                        string orig = DALVIRENModule.GetAppEnv().NormalizeCorsOrigin(s);
                        if (string.IsNullOrEmpty(orig))
                        {
                            WriteWarning("Invalid origin '" + s + "' - ignored.");
                        }
                        else if (orig.Contains('*'))
                        {
                            WriteWarning("Invalid origin '" + orig + "' - ignored: wildcards are not allowed for JalreNix.");
                        }
                        else if (!existing.AddIfNew(orig, false))
                        {
                            WriteWarning("Origin '" + orig + "' is already listed - ignored.");
                        }
                        else
                        {
                            added.Add(orig);
                        }
                    }

                    // Once any pipeline record has added an origin, changed stays set so that the
                    // restart still applies.
                    changed |= added.Count > 0;
                    // The list is stored only when at least one origin was added, so duplicate or
                    // invalid input leaves the configuration untouched.
                    if (added.Count > 0)
                    {
                        DALVIRENModule.GetAppEnv().SetCorsOrigins(existing);
                        WriteObject(added, true);
                    }

                    // For example, with an empty stored list and input "*", nothing is added and
                    // this warning follows the wildcard warning.
                    if (existing.Count == 0)
                    {
                        WriteWarning("No origins set: JalreNix will accept all origins.");
                    }
                }
            }
            catch (Exception e)
            {
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(e));
            }
        }

        protected override void EndProcessing()
        {
            DALVIRENModule.EndProcessWithRestart(this, Restart, changed, false);
        }
    }

    #endregion


    #region RemoveDalvirenCorsOrigin-impl

    /// <summary>
    /// Deletes listed origins, or with All clears the list; Origin is optional so that All can be
    /// used alone.
    /// </summary>
    [Cmdlet(VerbsCommon.Remove, "DalvirenCorsOrigin")]
    public class RemoveASRCORSOrigin : Cmdlet
    {
        [Parameter(Position = 0, ValueFromPipeline = true, HelpMessage = "Remove CORS origins JalreNix is restricted to on Web App cross-origin requests.")]
        public String[] Origin { get; set; }

        [Parameter(HelpMessage = "Remove all CORS origins, making JalreNix accept all origins.")]
        public SwitchParameter All { get; set; }

        [Parameter(HelpMessage = "Restart the JalreNix Service to apply changes immediately.")]
        public SwitchParameter Restart { get; set; }

        private bool changed = false;


        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);
            DALVIRENModule.CheckAdminPrivileges(this);
        }

        protected override void ProcessRecord()
        {
            try
            {
                // All takes precedence over any Origin values and clears the list by passing null;
                // with piped input this repeats for every record.
                if (All.IsPresent)
                {
                    DALVIRENModule.GetAppEnv().SetCorsOrigins(null);
                    WriteWarning("No origins set: JalreNix will accept all origins.");
                    changed = true;
                    return;
                }

                if (Origin != null)
                {
                    List<string> existing = DALVIRENModule.GetAppEnv().GetCorsOrigins().ToList();
                    List<string> removed = new List<string>();
                    foreach (String s in Origin)
                    {
                        string orig = DALVIRENModule.GetAppEnv().NormalizeCorsOrigin(s);
                        if (string.IsNullOrEmpty(orig))
                        {
                            orig = s == null ? "" : s.Trim();    // make sure something is there (will be reported as not found)
                        }
                        // The returned count is how many stored entries matched; a count above one
                        // means the stored list held duplicates, and all of them are removed.
                        int count = existing.RemoveAllContained(orig, false);
                        if (count == 0)
                        {
                            WriteWarning("Origin '" + orig + "' is not listed - ignored.");
                        }
                        else
                        {
                            removed.Add(orig);
                            if (count > 1)
                            {
                                WriteWarning(String.Format("Origin '{0}' was listed {1} times - all occurences removed.", orig, count));
                            }
                        }
                    }

                    // Records with nothing to remove leave changed as earlier records set it.
                    changed |= removed.Count > 0;
                    if (removed.Count > 0)
                    {
                        // The list is written only when something was removed, so input that
                        // matches nothing leaves the configuration untouched.
                        DALVIRENModule.GetAppEnv().SetCorsOrigins(existing);
                        WriteObject(removed, true);
                    }

                    // This also fires when the list was already empty and nothing could be
                    // removed.
                    if (existing.Count == 0)
                    {
                        WriteWarning("No origins set: JalreNix will accept all origins.");
                    }
                }
            }
            catch (Exception e)
            {
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(e));
            }
        }

        protected override void EndProcessing()
        {
            DALVIRENModule.EndProcessWithRestart(this, Restart, changed, false);
        }
    }

    #endregion
}
