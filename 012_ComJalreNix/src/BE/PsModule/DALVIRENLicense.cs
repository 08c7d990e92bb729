/*
 * Four cmdlets inspect and change the product license through DALVIRENModule, LicenseOperations
 * and LicStore. Each one runs InitOutput, the admin check and RegisterServerModel in
 * BeginProcessing, then loads the license with LoadLicense before acting on it. Get writes the
 * status as text or as an object. Initialize activates serial-number keys online, or offline with
 * an unlock key. Update first stores the non-serial update keys and then activates the serial
 * numbers. Register reserves user licenses after confirmation. Initialize and Update print the
 * status again in EndProcessing and pass the Restart switch to EndProcessWithRestart.
 */
using System;
using System.Management.Automation;

using Com.JalreNix.Shared.CredStore;

using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Shared.License;
using Com.JalreNix.Util.Util;


namespace Com.JalreNix.BE.PsModule
{
    /// <summary>
    /// Cmdlet Get-DalvirenLicense: shows the license status as text, or as an object with -AsObject.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "DalvirenLicense")]
    public class GetDalvirenLicense : Cmdlet
    {
        [Parameter(HelpMessage = "Return a value hashmap object, instead of print string output.")]
        public SwitchParameter AsObject { get; set; }



        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);

            // Must be admin
            DALVIRENModule.CheckAdminPrivileges(this);
            
            DALVIRENModule.RegisterServerModel();
        }


        protected override void ProcessRecord()
        {
            try
            {
                // -AsObject:$false is present but false, so it falls through to the text output.
                if(AsObject.IsPresent && AsObject.ToBool())
                {
                    WriteVerbose("Loading license...");
                    var lic = DALVIRENModule.LoadLicense(null);

                    object obj = DALVIRENModule.GetLicenseStatusObject(this, lic);

                    WriteObject(obj);

                    return;
                }


                WriteVerbose("Loading license...");
                var li = DALVIRENModule.LoadLicense(null);

                string product = DALVIRENModule.GetLicProductString(li);

                // The product header is written before the status lines, so both outputs start
                // with it.
                WriteObject($"*** {product} ***:");

                DALVIRENModule.WriteLicenseStatus(this, li);
            }
            catch (Exception ex)
            {
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(ex));
            }
        }

    } // GetDALVIRENLicense






    // --------------------------------------------------------------------------






    [Cmdlet(VerbsData.Initialize, "DalvirenLicense")]
    public class InitializeDalvirenLicense : Cmdlet
    {
        /// <summary>
        /// Created in BeginProcessing. Only its Elapsed value is used, in the verbose line of
        /// EndProcessing.
        /// </summary>
        private ASRuntime _start;
        private bool _changed = false;



        [Parameter(Mandatory = true, HelpMessage = "Email address")]
        public string Email { get; set; }


        [Parameter(Mandatory = true, HelpMessage = "Company / license owner")]
        public string Company { get; set; }


        [Parameter(Mandatory = false, HelpMessage = "First name")]
        public string Firstname { get; set; }


        [Parameter(Mandatory = false, HelpMessage = "Last name")]
        public string Lastname { get; set; }


        /// <summary>
        /// Each entry is handled in order, while the OEM check below tests the whole array at once.
        /// </summary>
        [Alias("LK", "Key")]
        [Parameter(Mandatory = true, HelpMessage = "License activation key to initialize your JalreNix license.")]
        public string[] ActivationKey { get; set; }


        [Alias("UK")]
        [Parameter(HelpMessage = "Unlock Key, for offline license activation only.")]
        public string UnlockKey { get; set; }


        [Parameter(HelpMessage = "Restart the JalreNix Service to apply changes immediately.")]
        public SwitchParameter Restart { get; set; }




        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);

            // Must be admin:
            DALVIRENModule.CheckAdminPrivileges(this);

            DALVIRENModule.RegisterServerModel();

            _start = new ASRuntime();
        }


        protected override void ProcessRecord()
        {
            try
            {
                // Check license:
                WriteVerbose("Loading license...");
                var li = DALVIRENModule.LoadLicense(null);

                string product = DALVIRENModule.GetLicProductString(li);

                WriteObject($"*** {product} ***:");


                // Gather data:
                LicFull lcff = new LicFull()
                {
                    LastName    = Lastname ?? "",
                    FirstName   = Firstname ?? "",
                    Company     = Company,
                    MailAddress = Email
                };


                // Check OEM before:
                if (li.IsOEM())
                {
                    // For an OEM license, the whole key array must pass CheckKeyModules against
                    // the base, OEM and eval modules, otherwise the cmdlet stops before any key is
                    // activated.
                    LicenseModule[] mods = { LicenseModule.licBase, LicenseModule.licOEM, LicenseModule.licEval };

                    if (!LicenseOperations.CheckKeyModules(ActivationKey, mods))
                        throw new Exception("Error: The license key is not applicable to this product version.");
                }

                
                // Starts false and turns true after the first successful offline activation, so
                // the unlock key is used for one key only and every later key goes through
                // ActivateLicense.
                bool needsOffline = false;
                // Used only as the label in the verbose message of the ActivateLicense branch.
                string activation = string.IsNullOrEmpty(UnlockKey) ? "Online" : "Offline";

                // A key that is not a serial number or is a re-enable key is skipped with a
                // warning, but a failed activation throws and leaves the remaining keys
                // unprocessed.
                foreach (string activationKey in ActivationKey)
                {
                    // Validate:
                    if (!LicenseOperations.IsSerialNumber(activationKey))
                    {
                        WriteWarning($"Ignoring license key '{activationKey}' - not a valid serial number.");
                        continue;
                    }

                    // SrvxTools3034: Check key before!
                    if (LicenseOperations.CheckKeyModules(new string[] { activationKey }, LicenseModule.licReEnable))
                    {
                        WriteWarning($"Ignoring license key '{activationKey}' - valid for the Enable-DalvirenLicensedUser cmdlet only!");
                        continue;
                    }




                    // Try activate:
                    string failure = "";
                    // Filled by whichever activation call runs, and read below to skip keys that
                    // were already used.
                    bool wasBefore = false;


                    // Try offline first, if set:
                    if (!needsOffline && !string.IsNullOrEmpty(UnlockKey))
                    {
                        WriteVerbose($"Offline license activation for '{Email}' at '{Company}': {activationKey} with unlock key {UnlockKey}...");
                        // A false return means the offline activation failed, and its failure text
                        // ends the cmdlet.
                        needsOffline = LicenseOperations.ActivateOfflineLicense(lcff, UnlockKey, activationKey, out wasBefore, out failure);

                        if (!needsOffline)
                            throw new Exception("Error: " + failure);
                    }
                    else // We dont know yet if activation is possible online - so try:
                    {
                        WriteVerbose($"{activation} license activation for '{Email}' at '{Company}': {activationKey}...");

                        if (!LicenseOperations.ActivateLicense(lcff, activationKey, out wasBefore, out failure))
                            throw new Exception("Error: " + failure);
                    }
                    


                    // An already-used key is not an error. It is skipped after the activation
                    // call, and end-user data is not initialized for it.
                    if (wasBefore)
                    {
                        WriteWarning($"Ignoring license key '{activationKey}' - has already been used.");
                        continue;
                    }




                    // First activation?
                    if (LicenseOperations.CanInitEndUserData(activationKey, out failure))
                    {
                        WriteVerbose("Init EndUser license...");

                        // A failed initialization writes a non-terminating error carrying the
                        // failure text from CanInitEndUserData, and the loop moves on to the next
                        // key.
                        if (LicStore.InitEndUserData())
                            WriteVerbose("EndUser license initialized.");
                        else
                            WriteError(DALVIRENModule.CreateErrorRecord(new Exception("Init EndUser license failed: " + failure)));
                    }
                }
            }
            catch (Exception ex)
            {
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(ex));
            }


            // Reached only when no terminating error was thrown, including when every key was
            // skipped with a warning.
            _changed = true;
        }


        protected override void EndProcessing()
        {
            if (!_changed)
                return;

            WriteVerbose($"...done ({_start.Elapsed}).");

            // Check license:
            var li = DALVIRENModule.LoadLicense(null);

            // The license is reloaded after activation, so the status shows the resulting state
            // rather than the one loaded in ProcessRecord.
            DALVIRENModule.WriteLicenseStatus(this, li);


            // Passes true as the change flag, so restart handling always sees a change once any
            // record completed.
            DALVIRENModule.EndProcessWithRestart(this, Restart, true);
        }

    } // InitializeDalvirenLicense






    // --------------------------------------------------------------------------






    [Cmdlet(VerbsData.Update, "DalvirenLicense")]
    public class UpdateDalvirenLicense : Cmdlet
    {
        /// <summary>
        /// Cmdlet Update-DalvirenLicense: the key list may mix update keys and serial-number activation
        /// keys.
        /// </summary>
        [Alias("LK")]
        [Parameter(Mandatory = true, Position = 0, HelpMessage = "License update key for your JalreNix license.")]
        public string[] Key { get; set; }


        [Parameter(HelpMessage = "Restart the JalreNix Service to apply changes immediately.")]
        public SwitchParameter Restart { get; set; }




        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);

            // Must be admin:
            DALVIRENModule.CheckAdminPrivileges(this);

            DALVIRENModule.RegisterServerModel();
        }


        protected override void ProcessRecord()
        {
            try
            {
                // Check license for info:
                WriteVerbose("Loading license...");
                var li = DALVIRENModule.LoadLicense(null);

                string product = DALVIRENModule.GetLicProductString(li);

                WriteObject($"*** {product} ***:");




                // Check requirement first:
                if (!LicenseOperations.IsLicenseInitialized())
                    throw new Exception("Error: License initialization missing. Use the Initialize-DALVIRENLicense cmdlet for the first license key!");


                // Check OEM before:
                if (li.IsOEM())
                {
                    // Same OEM rule as Initialize: the whole key array must match the base, OEM or
                    // eval modules before anything is stored.
                    LicenseModule[] mods = { LicenseModule.licBase, LicenseModule.licOEM, LicenseModule.licEval };

                    if (!LicenseOperations.CheckKeyModules(Key, mods))
                        throw new Exception("Error: The license key not applicable to this product version.");
                }







                // Do key first, so we can check all licenses afterwards...
                string failure = "";
                // Shared by both loops, and each call overwrites them.
                bool wasBefore = false;

                // First pass: serial numbers are skipped and every other key is stored with
                // AddActivationKey, and one failure ends the cmdlet before any serial number is
                // activated. For example, with keys U1, S1 where only S1 is a serial number, U1 is
                // stored here and S1 is activated in the second pass.
                foreach (var key in Key)
                {
                    if (LicenseOperations.IsSerialNumber(key))
                        continue;


                    WriteVerbose("Set license update key: " + key + "...");

                    if (!LicenseOperations.AddActivationKey(key, out wasBefore, out failure))
                        throw new Exception("License update failed: " + failure);
                }




                // Second pass: only serial numbers are handled, after all update keys are in
                // place.
                foreach (var key in Key)
                {
                    if (LicenseOperations.IsSerialNumber(key))
                    {
                        // SrvxTools3034: Check key before!
                        if (LicenseOperations.CheckKeyModules(new string[] { key }, LicenseModule.licReEnable))
                        {
                            WriteWarning($"Ignoring license key '{key}' - valid for the Enable-DalvirenLicensedUser cmdlet only!");
                            continue;
                        }

                        
                        // Validate online license status:
                        WriteVerbose("Set license activation key: " + key + "...");
                        
                        // No LicFull is passed, unlike in Initialize. Activation counts as failed
                        // on a false return, and also on a non-empty failure text when the call
                        // returned true.
                        if (!LicenseOperations.ActivateLicense(null, key, out wasBefore, out failure))
                            throw new Exception("License activation failed: " + failure);

                        if (!string.IsNullOrEmpty(failure))
                            throw new Exception("License activation failed: " + failure);

                        if (wasBefore)
                        {
                            WriteWarning($"Ignoring license key '{key}' - has already been used.");
                            continue;
                        }





                        // First activation?
                        if (LicenseOperations.CanInitEndUserData(key, out failure))
                        {
                            WriteVerbose("Init EndUser license...");

                            // As in Initialize, a failed end-user initialization is reported
                            // without stopping the loop.
                            if (LicStore.InitEndUserData())
                                WriteVerbose("EndUser license initialized.");
                            else
                                WriteError(DALVIRENModule.CreateErrorRecord(new Exception("Init EndUser license failed: " + failure)));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(ex));
            }
        }


        /// <summary>
        /// There is no change guard here: the license is reloaded and shown, and true is passed as
        /// the change flag whenever EndProcessing runs.
        /// </summary>
        protected override void EndProcessing()
        {
            // Check license:
            var li = DALVIRENModule.LoadLicense(null);

            DALVIRENModule.WriteLicenseStatus(this, li);


            DALVIRENModule.EndProcessWithRestart(this, Restart, true);
        }

    } // UpdateDalvirenLicense






    // --------------------------------------------------------------------------

    [Cmdlet(VerbsLifecycle.Register, "DalvirenLicensedUser", SupportsShouldProcess = true, ConfirmImpact = ConfirmImpact.High)]
    public class RegisterDalvirenLicensedUser : Cmdlet
    {
        /// <summary>
        /// Loaded once in BeginProcessing and shared by every pipeline record. Its Comment supplies
        /// the error text when a registration fails.
        /// </summary>
        private LicInfo lic;




        [Alias("User")]
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, HelpMessage = "Exact string (including case!) for the licensed user account to register")]
        public string[] ExactLicensedUserString { get; set; }


        [Parameter(HelpMessage = "Override confirmation.")]
        public SwitchParameter Force { get; set; }



        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);

            // Must be admin:
            DALVIRENModule.CheckAdminPrivileges(this);

            DALVIRENModule.RegisterServerModel();


            WriteVerbose("Loading current settings...");
            // This is the only LoadLicense call that receives the cmdlet instead of null.
            lic = DALVIRENModule.LoadLicense(this);
        }



        protected override void ProcessRecord()
        {
            try
            {
                var main = LicenseOperations.GetMainModule(lic);

                foreach (string name in ExactLicensedUserString)
                {
                    // A name that normalizes to empty is reported as an error and skipped, and the
                    // rest of the names are still processed.
                    string mod = LicenseOperations.ToNormalized(name);

                    if (string.IsNullOrEmpty(mod))
                    {
                        WriteError(DALVIRENModule.CreateErrorRecord($"Invalid user string: '{name}'."));
                        continue;
                    }

                    // The warning is written before the prompt, so it also appears for names that
                    // are then declined.
                    WriteWarning($"Caution: This will reserve a user license for name '{mod}'!");
                    // With -Force, ShouldProcess is never called because of short-circuit
                    // evaluation, so neither a prompt nor -WhatIf stops the registration.
                    if (!Force.ToBool() && !ShouldProcess(mod, "register as licensed user"))
                        continue;

                    // On success the normalized name is output, not the string that was passed in.
                    if (LicenseOperations.CheckUserLicense(main, lic, mod, false))
                        WriteObject(mod);
                    else
                        WriteError(DALVIRENModule.CreateErrorRecord($"Error registering a licensed user for '{mod}': {lic.Comment}"));
                }
            }
            catch (Exception ex)
            {
                // Unlike the other cmdlets, an exception here is a non-terminating error: the
                // remaining names of this record are skipped, but later pipeline records are still
                // processed.
                WriteError(DALVIRENModule.CreateErrorRecord(ex));
            }
        }

    } // RegisterDALVIRENLicensedUser


}
