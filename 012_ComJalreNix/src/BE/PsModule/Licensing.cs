/*
 * Provides three PowerShell cmdlets for the licensed user list: one lists names, one re-enables
 * disabled names after applying an activation key, and one disables names. Each cmdlet loads the
 * license in BeginProcessing through DALVIRENModule, after the output and admin checks, and keeps
 * it in fields for ProcessRecord. All license reads and changes go through the static
 * LicenseOperations wrappers, against the module that GetMainModule returns. The listing marks
 * disabled names with a " (disabled)" suffix, and the other two cmdlets recognise that suffix in
 * their input. Get-DalvirenLicensedUserEx ends the pipeline on any error, while the enable and
 * disable cmdlets report per-record errors and continue.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.Collections.Generic;
using Com.JalreNix.Shared.License;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Util;
using static Com.JalreNix.Shared.License.LicenseOperations;
using Com.JalreNix.Base.ModelData;

namespace Com.JalreNix.BE.PsModule
{

    /// <summary>
    /// <para type="description">Get a list of currently registered licensed user names.</para>
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "DalvirenLicensedUserEx")]
    [OutputType(typeof(string[]))]
    public class GetDalvirenLicensedUserEx : Cmdlet
    {
        private LicInfo    _lic;
        private LicenseModule _mod;
        /// <summary>
        /// Built once in BeginProcessing and reused for every ProcessRecord call, so the filter
        /// can't change partway through a pipeline.
        /// </summary>
        private WildcardPattern _wildcard;

        /// <summary>
        /// <para type="description">User name filter, wildcards enabled</para>
        /// </summary>
        [Parameter(Position = 0, HelpMessage = "User name filter, wildcards enabled")]
        public string Filter { get; set; }

        /// <summary>
        /// <para type="description">Show disabled users also</para>
        /// </summary>
        [Parameter(HelpMessage = "Show disabled users also")]
        public SwitchParameter ShowDisabled { get; set; }

        /// <summary>
        /// Prepares the state that ProcessRecord reads: the loaded license, its main module and the
        /// compiled name pattern.
        /// </summary>
        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);
            DALVIRENModule.CheckAdminPrivileges(this);
            DALVIRENModule.RegisterServerModel();

            WriteVerbose("Loading current settings...");
            _lic = DALVIRENModule.LoadLicense(this);
            _mod = LicenseOperations.GetMainModule(_lic);
            // A null or empty Filter becomes "*", which matches every name. IgnoreCase lets "bob*"
            // match "BOB1".
            var pattern = string.IsNullOrEmpty(Filter) ? "*" : Filter;
            _wildcard = new WildcardPattern(pattern, WildcardOptions.IgnoreCase);
            WriteVerbose("Filter is: " + pattern);
        }

        /// <summary>
        /// Returns a new list holding only the names the pattern matches, in their original order;
        /// an empty input gives an empty list.
        /// </summary>
        private List<string> _filter(IEnumerable<string> list, WildcardPattern wildcard)
        {
            return list.Where(s => wildcard.IsMatch(s)).ToList();

        }

        protected override void ProcessRecord()
        {
            try
            {
                WriteVerbose("Filtering licensed users...");
                // The one-argument call uses the default activated value of true.
                List<string> list = LicenseOperations.GetUserLicenses(_mod).ToList();
                list = _filter(list, _wildcard);

                if (ShowDisabled.IsPresent)
                {
                    WriteVerbose("Filtering disabled users...");
                    // Passing false for activated asks for the second list, whose names get the
                    // disabled suffix below.
                    List<string> list2 = LicenseOperations.GetUserLicenses(_mod, false).ToList();
                    list2 = _filter(list2, _wildcard);

                    // Disabled names get the " (disabled)" suffix, which is the same marker that
                    // Enable-DalvirenLicensedUser strips and Disable-DalvirenLicensedUser checks for.
                    list2.AddPrefix(null, " (disabled)");
                    list.AddRange(list2);
                }

                // An empty result is an error only when Filter names one exact user. For example,
                // "bob" with no match writes an ObjectNotFound error, while "b*" or no filter only
                // writes a verbose message. Either way the code goes on to write the empty list.
                if (list.Count == 0)
                {
                    if (string.IsNullOrEmpty(Filter) || WildcardPattern.ContainsWildcardCharacters(Filter))
                        WriteVerbose("No such licensed users.");
                    else WriteError(new ErrorRecord(new ArgumentException("No such licensed user: '" + Filter + "'."), "UserNameNotFound", ErrorCategory.ObjectNotFound, Filter));
                }

                // Sorts after the two lists are joined, so suffixed names sit among the plain
                // ones, e.g. "ANN", "BOB (disabled)", "CAROL".
                list.Sort();

                // With enumerateCollection set to true, each name is written as a separate string,
                // and an empty list writes nothing.
                WriteObject(list, true);
            }
            catch (Exception ex)
            {
                // Any failure, including the exception GetUserLicenses throws when the license
                // can't be read, ends the whole pipeline.
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(ex));
            }
        }

    }

    /// <summary>
    /// Re-enabling happens in two stages: BeginProcessing applies the activation key once, and each
    /// ProcessRecord then re-registers the named users only if that key was applied.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Enable, "DalvirenLicensedUser", SupportsShouldProcess = true, ConfirmImpact = ConfirmImpact.High)]
    public class EnableDalvirenLicensedUser : Cmdlet
    {
        /// <summary>
        /// Loaded once in BeginProcessing. ProcessRecord reads UsersRemaining and Comment from this
        /// same object for every user.
        /// </summary>
        private LicInfo    lic;

        /// <summary>
        /// <para type="description">Exact string (including case!) for the licensed user account to reactivate.</para>
        /// </summary>
        [Alias("User")]
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, HelpMessage = "Exact string (including case!) for the licensed user account to reactivate.")]
        public string[] ExactLicensedUserString { get; set; }

        /// <summary>
        /// <para type="description">License activation key to reactivate a previously disabled user account.</para>
        /// </summary>
        [Alias("LK", "Key")]
        [Parameter(Mandatory = true, Position = 1, HelpMessage = "License activation key to reactivate a previously disabled user account.")]
        public string ActivationKey { get; set; }

        /// <summary>
        /// <para type="description">Override confirmation.</para>
        /// </summary>
        [Parameter(HelpMessage = "Override confirmation.")]
        public SwitchParameter Force { get; set; }

        /// <summary>
        /// Set to true only after the key step was confirmed or forced. While it stays false,
        /// ProcessRecord refuses every user with an error.
        /// </summary>
        private bool activated = false;

        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);
            DALVIRENModule.CheckAdminPrivileges(this);
            DALVIRENModule.RegisterServerModel();

            WriteVerbose("Loading current settings...");
            lic = DALVIRENModule.LoadLicense(this);
            try
            {
                // These checks run in order (free seat, serial-number form, re-enable module,
                // expiry), and each failure becomes a terminating error before the key is applied.
                if (lic.UsersRemaining == 0)
                    throw new Exception("No more free licenses available.");
                if (!IsSerialNumber(ActivationKey))
                    throw new Exception(string.Format("Error: The activation key is not a valid serial number ({0}).", ActivationKey));
                if (!LicenseOperations.CheckKeyModules(new string[] { ActivationKey}, new LicenseModule[] { LicenseModule.licReEnable }))
                    throw new Exception(string.Format("Error: The activation key is not a valid for use with this cmdlet ({0}).", ActivationKey));
                if (!LicenseOperations.CheckKeyExpired(new string[] { ActivationKey }))
                    throw new Exception(string.Format("Error: The activation key is already expired ({0}).", ActivationKey));

                var errmsg = "";
                var reused = false;
                WriteVerbose("Applying license activation key: " + ActivationKey + "...");
                // The && binds first, so with -Force set ShouldProcess is never called. With
                // -Force:$false the confirmation prompt is still shown.
                if (Force.IsPresent && Force.ToBool() || ShouldProcess("License activation key", "apply"))
                {
                    // Set before the activation call. If that call fails, the throw reaches
                    // ThrowTerminatingError and the cmdlet stops, so the flag is never used.
                    activated = true;
                    if (!LicenseOperations.ActivateLicense(null, ActivationKey, out reused, out errmsg))
                        throw new Exception(string.Format("License activation failed: '{0}'", errmsg));
                    if (!string.IsNullOrEmpty(errmsg))
                        throw new Exception(string.Format("License activation failed: '{0}'", errmsg));
                    // A key that activates but is reported as reused still counts as a failure.
                    if (reused)
                        throw new Exception(string.Format("License activation failed: The activation key '{0}' has already been used.", ActivationKey));
                }
            }
            catch (Exception ex)
            {
                // Terminating, so no ProcessRecord call runs after a rejected or failed key.
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(ex));
            }
        }

        protected override void ProcessRecord()
        {
            try
            {
                LicenseModule mod = LicenseOperations.GetMainModule(lic);
                // Pipeline input arrives one value per ProcessRecord call, while a positional
                // array is handled in one loop here.
                foreach (var user in ExactLicensedUserString)
                {
                    // Trims the name, and upper-cases it when FORCENORMALIZE is set. A
                    // whitespace-only name becomes empty and is reported, and the loop moves on.
                    var userToUse = LicenseOperations.ToNormalized(user);
                    if (string.IsNullOrEmpty(userToUse))
                    {
                        WriteError(DALVIRENModule.CreateErrorRecord(string.Format("Invalid user string: '{0}'.", user)));
                        continue;
                    }

                    // If the exact name isn't registered, the only other accepted form is a
                    // registered name followed by the disabled suffix.
                    if (!LicenseOperations.ExistUserLicense(mod, lic, userToUse))
                    {
                        bool isDisabled = false;
                        // Accepts names copied from Get-DalvirenLicensedUserEx output, for example "BOB
                        // (disabled)" becomes "BOB", when the name without the suffix exists.
                        if (userToUse.EndsWith(" (disabled)", StringComparison.OrdinalIgnoreCase))
                        {
                            // With FORCENORMALIZE set, "bob (disabled)" first becomes "BOB
                            // (DISABLED)". The case-insensitive EndsWith still matches it, and
                            // cutting the 11-character suffix leaves "BOB".
                            var nameToUse = userToUse.Substring(0, userToUse.Length - " (disabled)".Length);
                            if (LicenseOperations.ExistUserLicense(mod, lic, nameToUse))
                            {
                                userToUse = nameToUse;
                                isDisabled = true;
                            }
                        }
                        if (!isDisabled)
                        {
                            WriteError(DALVIRENModule.CreateErrorRecord(string.Format("Error: The user '{0}' is not a registered user.", user)));
                            continue;
                        }
                    }

                    WriteWarning(string.Format("Caution: This will reserve a user license for name '{0}'!", userToUse));
                    // The confirmation runs unless -Force is given, and declining skips only this
                    // name.
                    if (!Force.IsPresent || !Force.ToBool())
                        if (!ShouldProcess(userToUse, "re-enable disabled licensed user"))
                            continue;

                    // Reached when the key prompt in BeginProcessing was declined, or when -WhatIf
                    // was used there.
                    if (!activated)
                    {
                        WriteError(DALVIRENModule.CreateErrorRecord(string.Format("Can't re-enable user '{0}' this time - license ActivationKey was not applied.", userToUse)));
                        continue;
                    }

                    // Checked again before each registration. The throw abandons the remaining
                    // names of this record, and the catch below turns it into a non-terminating
                    // error.
                    if (lic.UsersRemaining == 0)
                        throw new Exception("No more free licenses available.");
                    // The true argument is enableDeactivated. On failure, lic.Comment supplies the
                    // reason in the error text.
                    if (LicenseOperations.CheckUserLicense(mod, lic, userToUse, true))
                        WriteObject(userToUse);
                    else WriteError(DALVIRENModule.CreateErrorRecord(string.Format("Error registering a licensed user for '{0}': {1}", userToUse, lic.Comment)));
                }
            }
            catch (Exception ex)
            {
                // Non-terminating, so later pipeline records are still processed.
                WriteError(DALVIRENModule.CreateErrorRecord(ex));
            }
        }

        protected override void EndProcessing()
        {
        }
    }

    /// <summary>
    /// Disables named users (the "User" set), or with the hidden -Invalid and -Repair switches,
    /// disables names that aren't in upper-cased form and re-enables disabled names that are.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Disable, "DalvirenLicensedUser", SupportsShouldProcess = true, ConfirmImpact = ConfirmImpact.High, DefaultParameterSetName ="User")]
    [OutputType(typeof(string[]))]
    public class DisableDalvirenLicensedUser : PSCmdlet
    {
        private LicInfo _lic;
        private LicenseModule _mod;
        /// <summary>
        /// Read once in BeginProcessing and reused for every record. Names disabled earlier in the
        /// same pipeline are still in this list.
        /// </summary>
        private IEnumerable<string> _lics;


        /// <summary>
        /// <para type="description">Exact string (including case!) for the licensed user account to disable</para>
        /// </summary>
        [Alias("User")]
        [Parameter(Mandatory = true, ParameterSetName ="User", Position = 0, ValueFromPipeline = true, HelpMessage = "Exact string (including case!) for the licensed user account to disable")]
        public string[] ExactLicensedUserString { get; set; }


        /// <summary>
        /// <para type="description">Find all invalid licensed user entries.</para>
        /// </summary>
        [Parameter(DontShow = true, ParameterSetName = "Invalid", HelpMessage = "Disable all invalid licensed user entries.")]
        public SwitchParameter Invalid { get; set; }

        /// <summary>
        /// <para type="description">Repair disabled users with correct syntax.</para>
        /// </summary>
        [Parameter(DontShow = true, ParameterSetName = "Invalid", HelpMessage = "Repair disabled users with correct syntax.")]
        public SwitchParameter Repair { get; set; }


        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);
            DALVIRENModule.CheckAdminPrivileges(this);
            DALVIRENModule.RegisterServerModel();

            WriteVerbose("Loading current settings...");
            _lic = DALVIRENModule.LoadLicense(this);
            _mod = LicenseOperations.GetMainModule(_lic);
            _lics = LicenseOperations.GetUserLicenses(_mod);

        }

        /// <summary>
        /// Yields names whose trimmed form would change when upper-cased, such as "bob" but not
        /// "BOB". Without FORCENORMALIZE it yields nothing.
        /// </summary>
        private IEnumerable<string> _GetInvalidEntries(IEnumerable<string> lics)
        {
            if (FORCENORMALIZE)
                return lics.Where(user => WouldNormalize(user));

            return new List<string>();
        }

        /// <summary>
        /// The opposite selection: names already in normalized form. It is also empty without
        /// FORCENORMALIZE.
        /// </summary>
        private IEnumerable<string> _GetValidEntries(IEnumerable<string> lics)
        {
            if (FORCENORMALIZE)
                return lics.Where(user => !WouldNormalize(user));

            return new List<string>();
        }

        /// <summary>
        /// Returns the stored spelling of a name. An exact match comes first, then the first match
        /// ignoring case in the current culture ("bob" finds "BOB"), and an empty string means no
        /// match.
        /// </summary>
        private string _normalize(IEnumerable<string> users, string pn)
        {
            if (users.Contains(pn))
                return pn;

            foreach (var q in users)
                if (q.Equals(pn, StringComparison.CurrentCultureIgnoreCase))
                    return q;

            return "";
        }

        protected override void ProcessRecord()
        {
            List<string> userList;

            try
            {
                // In the Invalid set, leaving out -Invalid gives an empty list, so only the repair
                // step below can do any work.
                if (ParameterSetName.Equals("Invalid"))
                {
                    if (Invalid.IsPresent)
                        userList = _GetInvalidEntries(_lics).ToList();
                    else userList = new List<string>();
                    if (userList.Count == 0)
                        WriteWarning("Nothing to disable.");
                }
                else
                    userList = new List<string>(ExactLicensedUserString);

                // Written once per record, and only when there is something to disable.
                if (userList.Count > 0)
                {
                    WriteWarning("Caution: There is no way to re-enable a disabled licensed user!");
                }

                foreach (var user in userList)
                {
                    // The suffix check here is case-sensitive, unlike the one in
                    // Enable-DalvirenLicensedUser.
                    if (user.EndsWith(" (disabled)"))
                    {
                        WriteWarning("Already disabled: " + user);
                        continue;
                    }

                    // The stored spelling is used for ShouldProcess, for the call and for the
                    // output, not the typed one.
                    var pn = _normalize(_lics, user);

                    if (string.IsNullOrEmpty(pn))
                    {
                        WriteError(DALVIRENModule.CreateErrorRecord(new Exception(string.Format("No such licensed user: '{0}'.", user))));
                        continue;
                    }

                    // With -WhatIf, or when the prompt is declined, nothing is changed and nothing
                    // is written.
                    if (ShouldProcess(pn, "disable"))
                        if (LicenseOperations.DeactivateUserLicense(_mod, _lic, pn))
                            WriteObject(pn);
                        else WriteError(DALVIRENModule.CreateErrorRecord(new Exception(string.Format("Error disabling licensed user '{0}': {1}.", pn, _lic.Comment))));
                }

                // Repair re-enables disabled entries that are already in normalized form, using
                // the same CheckUserLicense path as Enable-DalvirenLicensedUser.
                if (ParameterSetName.Equals("Invalid") && Repair.IsPresent)
                {
                    // The query passes activated false, and only names that upper-casing wouldn't
                    // change are kept for repair.
                    var lics = GetUserLicenses(_mod, false);
                    var userList2 = _GetValidEntries(lics).ToList();
                    foreach (var user in userList2)
                    {
                        if (ShouldProcess(user, "repair"))
                        {
                            if (CheckUserLicense(_mod, _lic, user, true))
                                WriteVerbose("Repaired licensed user: " + user);
                            else WriteError(DALVIRENModule.CreateErrorRecord(new Exception(string.Format("Error repairing license for '{0}': {1}", user, _lic.Comment))));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Non-terminating. The rest of this record's list is skipped, but later records
                // still run.
                WriteError(DALVIRENModule.CreateErrorRecord(ex));
            }
        }
    }
}
