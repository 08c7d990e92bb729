/*
 * Runs a console tool that picks one of ten commands from the first argument and ends the process
 * with that command's result as the exit code. Each command defines its own parameters on a
 * CommandLine parser. If only the command word is given, the command prints its usage and returns
 * -1; otherwise it parses the arguments, sets up logging with _InitLogging and does its work. The
 * work covers license activation, signing and checking, EntityXML editing, ActionPack export and
 * import, EventLog and performance-counter setup, and a ping. Logging and the RuntimeFeedback
 * sinks are process-wide state set once per run. The EntityXML commands share the load and store
 * helpers at the end, and export and import share one folder layout for the pack XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Base.WinPerfMon;

using Com.JalreNix.Shared.License;

using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.Crypto;
using Com.JalreNix.Util.INI;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.Helper;
using Com.JalreNix.Util.Log4net;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Windows;
using Com.JalreNix.Util.Util;


namespace DrataNex
{
    /// <summary>
    ///   Simple EntityXML manipulation functions to support JalreNix setups.
    /// </summary>
    internal class Program
    {
        /// <summary>
        ///   Program entry-point.
        /// </summary>
        /// <param name="args">Command-line arguments.</param>
        private static void Main(string[] args)
        {
            // Holds the selected command's result, which becomes the process exit code; every
            // recognized command overwrites it before the final exit.
            var statCode = 0;
            // With no arguments there is no command word; Environment.Exit ends the process here,
            // so args[0] below is never read on an empty array.
            if (args.Length == 0)
            {
                PrintUsage();
                Environment.Exit(-1);
            }

            // Lowercasing makes the command word case-insensitive, so "IMPORT", "Import" and
            // "import" all reach the same branch as the upper-case names shown in the usage text.
            switch (args[0].ToLowerInvariant())
            {
                // Each handler receives the whole args array with the command word still at index
                // 0, which is why the handlers treat args.Length <= 1 as a bare command word and
                // print their own usage.
                case "activate":
                    statCode = ExecActivate(args);
                    break;
                case "admins":
                    statCode = ExecADMINS(args);
                    break;
                case "import":
                    statCode = ExecIMPORT(args);
                    break;
                case "export":
                    statCode = ExecEXPORT(args);
                    break;
                case "pm":
                    statCode = ExecPM(args);
                    break;
                case "eventlog":
                    statCode = ExecEVENTLOG(args);
                    break;
                // "lic" signs the INI file and then verifies the result, while "chk" below only
                // verifies a signature that is already there.
                case "lic":
                    statCode = ExecLicFixed(args);
                    break;
                case "chk":
                    statCode = ExecLicCheck(args);
                    break;
                case "shrink":
                    statCode = ExecSHRINK(args);
                    break;
                case "wmiping":
                    statCode = ExecWmiPing(args);
                    break;

                // An unknown command word prints the general usage and exits with -1, the same
                // code the handlers return after their own usage screens.
                default:
                    PrintUsage();
                    Environment.Exit(-1);
                    break;
            } // switch

            // The handler's return value is passed through unchanged; for example, ACTIVATE with
            // an expired-type license exits with 2, and WMIPING exits with the ping status.
            Environment.Exit(statCode);
        }


        /// <summary>
        /// Prints the version and process bitness header that starts the general usage screen and
        /// every per-command usage screen.
        /// </summary>
        private static void PrintUsageInitializer()
        {
            var v = WinHelper.GetVersion();
            Console.WriteLine("DrataNex v{0} ({1})", v, WinHelper.GetProcessBitness());
            Console.WriteLine("USAGE: DrataNex.exe command [options]");
        }

        private static void PrintUsage()
        {
            PrintUsageInitializer();
            Console.WriteLine("       Commands: ACTIVATE, ADMINS, EXPORT, IMPORT, PM, EVENTLOG, LIC, CHK, SHRINK, WMIPING");
        }

        /// <summary>
        /// Sets the global log and feedback sinks for the whole process; each command calls it
        /// once, after parsing its arguments. With a logfile, it writes drataNex.log in the current
        /// directory and appends to it.
        /// </summary>
        private static void _InitLogging(bool logfile)
        {
            if (logfile)
            {
                // with logfile
                var currentDir = new DirectoryInfo(Environment.CurrentDirectory);
                // The log path is built from the current working directory, not from the
                // executable's folder, so running the tool from another folder puts drataNex.log
                // there.
                var pathLogFile = System.IO.Path.Combine(currentDir.FullName, "drataNex.log");
                Log.InitializeLogging(new LoggerFactory(pathLogFile, 5, append: true));
                // With a logfile, feedback events are routed both into the log and to the console
                // feedback; the branch below sends them to the console only.
                RuntimeFeedback.SetEventCallbacks(Com.JalreNix.Util.Util.LogCallbacks.CreateLogCallbacks(Log.DALVIREN, WinHelper.GetConsoleOutFeedback()));
            }
            else
            {
                // console only
                Log.InitializeLogging(new LoggerFactory(LoggerFactory.LoggerType.ConsoleOut));
                RuntimeFeedback.SetEventCallbacks(WinHelper.GetConsoleOutFeedback());
            }

            // Debug is the level this leaves in place; most commands lower it to Info straight
            // after the call, SHRINK sets Data, and EVENTLOG, PM and WMIPING keep Debug.
            Log.SetLogLevel(Log.Level.Debug);
        }

        /// <summary>
        /// Reads the license file named by -lic, optionally through a proxy, and turns the outcome
        /// into an exit code: 0 for a valid license, 1 when no license object comes back, 2 when
        /// its type is Expired, 3 when its Expired flag is set, and -1 for the usage screen or a
        /// missing file.
        /// </summary>
        private static int ExecActivate(string[] args)
        {
            var cmdLine = new CommandLine();
            cmdLine.DefineStringParameter("-lic", "LicProtector license file", "");
            cmdLine.DefineStringParameter("-proxy", "Optional: Internet proxy (proxyhost:port)", "");
            cmdLine.DefineBoolParameter("-log", "Optional: Write logfile", false);

            if (args.Length <= 1)
            {
                PrintUsageInitializer();
                Console.WriteLine("       DrataNex.exe ACTIVATE -lic <licensefile> [-proxy <proxyhost:port>] [-log]");
                Console.WriteLine("          Activate initial TRIAL license.");
                Console.WriteLine(cmdLine.GetParameterDescription());
                return -1;
            }

            cmdLine.Load(args);
            var pathLic = cmdLine.GetStringParameter("-lic");
            var proxy = cmdLine.GetStringParameter("-proxy");
            var log = cmdLine.GetBoolParameter("-log");
            _InitLogging(log);

            // Overrides the Debug level that _InitLogging has just set.
            Log.SetLogLevel(Log.Level.Info);
            // An empty -lic, which is the default, fails in the same way as a path that does not
            // exist, with exit code -1.
            if (string.IsNullOrEmpty(pathLic) || !File.Exists(pathLic))
            {
                RuntimeFeedback.ErrorEvent("Failed to find license file - file does not exist: " + pathLic);
                return -1;
            }

            // An empty proxy string is turned into null, so the single null test further down
            // decides whether SetProxy is called at all.
            if (string.IsNullOrEmpty(proxy))
            {
                proxy = null;
            }
            else
            {
                RuntimeFeedback.InfoEvent("Using Internet proxy: " + proxy);
            }
            
            // Registration runs before the license operations start; unlike in the EntityXML
            // commands, its return value is not kept.
            Generated.Register(true);
            LicenseOperations.Initialize(pathLic, false, false, false);
            if (proxy != null)
            {
                // SetProxy is called only after Initialize, so the proxy is applied to operations
                // that have already been set up with the license file.
                LicenseOperations.SetProxy(proxy);
            }

            var str = string.Empty;
            // The text returned through the out parameter is not used; str is reused below to
            // build the success message.
            var licInfo = LicenseOperations.ReadLicense(out str, false);
            if (null == licInfo)
            {
                RuntimeFeedback.ErrorEvent("Error activating license: NULL license");
                return 1;
            }
            // The type test runs before the Expired flag test, so a license whose type is Expired
            // always exits with 2 and its comment, even when the flag is also set.
            if (licInfo.LicenseType == LicenseTypes.Expired)
            {
                RuntimeFeedback.ErrorEvent("Error activating license: " + licInfo.Comment);
                return 2;
            }
            if (licInfo.Expired)
            {
                RuntimeFeedback.ErrorEvent("License is expired ({0}).", licInfo.LicenseType);
                return 3;
            }

            // The message has the form "License is <type>, until <expiry> (<n> days left)", filled
            // from the license object's own fields.
            str = string.Format("License is {0}, until {1} ({2} days left)", licInfo.LicenseType, licInfo.ExpiresOn, licInfo.RemainingDays);
            RuntimeFeedback.SuccessEvent(str);
            return 0;
        }

        /// <summary>
        /// Signs the INI file in place with the key from -KEY, then reads the file back and
        /// verifies it in a separate pass. Exit codes: -1 usage, -2 INI missing, -3 key missing, -4
        /// empty signature, -5 signing error, -6 invalid after writing, -7 verification error, 0
        /// done.
        /// </summary>
        private static int ExecLicFixed(string[] args)
        {
            var cmdLine = new CommandLine();
            cmdLine.DefineBoolParameter("-log", "Optional: Write logfile", false);
            // When -INI or -KEY is omitted, the defaults are resolved relative to the current
            // directory; the usage screen still appears unless at least one argument follows the
            // command word.
            cmdLine.DefineStringParameter("-INI", "JalreNix LicFixed INI file", "licfixed.ini");
            cmdLine.DefineStringParameter("-KEY", "JalreNix License Key file", "priv.key");

            if (args.Length <= 1)
            {
                PrintUsageInitializer();
                Console.WriteLine("       DrataNex.exe LIC [-log] -INI <licfixed-file> -KEY <private-key-file>");
                Console.WriteLine("          Sign JalreNix LicFixed INI file.");
                Console.WriteLine(cmdLine.GetParameterDescription());
                return -1;
            }

            cmdLine.Load(args);
            var log = cmdLine.GetBoolParameter("-log");
            var pathLicFixedINI = cmdLine.GetStringParameter("-INI");
            var pathKeyFile = cmdLine.GetStringParameter("-KEY");

            _InitLogging(log);
            Log.SetLogLevel(Log.Level.Info);
            if (string.IsNullOrEmpty(pathLicFixedINI) || !File.Exists(pathLicFixedINI))
            {
                RuntimeFeedback.ErrorEvent("Failed to find license INI - file does not exist.");
                return -2;
            }
            if (string.IsNullOrEmpty(pathKeyFile) || !File.Exists(pathKeyFile))
            {
                RuntimeFeedback.ErrorEvent("Failed to find key file - file does not exist.");
                return -3;
            }

            try
            {
                var ini = WinHelper.CreateINIFromFile(pathLicFixedINI);
                // This SerializeContents call, with exactly these arguments, is repeated in the
                // check below and in ExecLicCheck, so signing and checking work on identical text;
                // changing the arguments on only one side makes every check fail.
                var contents = ini.SerializeContents(true, true, "Signature");

                // The whole text of the key file is passed to CryptoDSA as the key string,
                // unparsed.
                var key = File.ReadAllText(pathKeyFile);
                var sig = CryptoDSA.CreateSignature(contents, key);
                // An empty signature counts as failure; the INI is left untouched and no backup
                // file is written.
                if (!string.IsNullOrEmpty(sig))
                {
                    WriteToFile(pathLicFixedINI, ini, sig);
                }
                else
                {
                    RuntimeFeedback.ErrorEvent("Failed to sign data.");
                    return -4;
                }
            }
            catch (Exception e)
            {
                Log.DALVIREN.ErrorFormat(e, "Error signing licFixed INI");
                RuntimeFeedback.ErrorEvent(ILog.GetInnerExceptionsString(e, "Error signing licFixed INI"));
                return -5;
            }

            // The second block reloads the INI from disk, so it checks what WriteToFile actually
            // wrote rather than the in-memory object that was signed.
            try
            {
                var ini = WinHelper.CreateINIFromFile(pathLicFixedINI);
                var contents = ini.SerializeContents(true, true, "Signature");

                var key = File.ReadAllText(pathKeyFile);
                // Sig1 is read from the Signature section; when it is absent, the empty default is
                // what gets checked.
                var sig = ini.GetString("Signature", "Sig1", "");
                if (!CryptoDSA.CheckSignature(contents, sig, key))
                {
                    RuntimeFeedback.ErrorEvent("Signature is not valid.");
                    return -6;
                }
            }
            catch (Exception e)
            {
                Log.DALVIREN.ErrorFormat(e, "Error verifying licFixed signature");
                RuntimeFeedback.ErrorEvent(ILog.GetInnerExceptionsString(e, "Error verifying licFixed signature"));
                return -7;
            }

            RuntimeFeedback.SuccessEvent("Done.");
            return 0;
        }

        /// <summary>
        /// Rewrites the INI as raw text lines instead of serializing the INIFile object, so the
        /// file's other lines keep their original form. A copy named &lt;path&gt;.bak is written
        /// first and is replaced on every run.
        /// </summary>
        private static void WriteToFile(string pathINI, INIFile ini, string signature)
        {
            // s is the Sig1 value currently stored in the file; an empty value means a new entry
            // is appended, otherwise the existing lines are replaced.
            var s = ini.GetString("Signature", "Sig1", "");
            // closingLine is true when any section is named Signature, compared
            // case-insensitively, which stops a second [Signature] header from being added.
            var closingLine = ini.GetSections().Any(a => a.Equals("Signature", System.StringComparison.OrdinalIgnoreCase));

            var lines = File.ReadAllLines(pathINI).ToList();
            File.WriteAllLines(pathINI + ".bak", lines);
            // Example: with no Sig1 and no Signature section, the file gains "[Signature]" and
            // "Sig1=<sig>" as its last two lines; with the section present but empty, only the
            // Sig1 line is appended at the end of the file.
            if (string.IsNullOrEmpty(s))
            {
                if (!closingLine)
                {
                    lines.Add("[Signature]");
                }
                lines.Add("Sig1=" + signature);
            }
            else
            {
                // Every line whose trimmed text starts with "Sig1", in any letter case and in any
                // section, is replaced; for example "  sig1 = old" becomes "Sig1=<sig>".
                for (int i = 0; i < lines.Count(); i++)
                {
                    if (lines[i].Trim().StartsWith("Sig1", System.StringComparison.OrdinalIgnoreCase))
                    {
                        lines[i] = "Sig1=" + signature;
                    }
                }
            }
            File.WriteAllLines(pathINI, lines);
        }

        /// <summary>
        /// Verifies an existing signature without changing any file, using the same steps as the
        /// second block of ExecLicFixed. Exit codes: -2 INI missing, -3 key missing, -4 invalid, -5
        /// error while checking, 0 valid.
        /// </summary>
        private static int ExecLicCheck(string[] args)
        {
            var cmdLine = new CommandLine();
            cmdLine.DefineBoolParameter("-log", "Optional: Write logfile", false);
            cmdLine.DefineStringParameter("-INI", "JalreNix LicFixed INI file", "licfixed.ini");
            cmdLine.DefineStringParameter("-KEY", "JalreNix License Key file", "priv.key");

            if (args.Length <= 1)
            {
                PrintUsageInitializer();
                Console.WriteLine("       DrataNex.exe LIC [-log] -INI <licfixed-file> -KEY <private-key-file>");
                Console.WriteLine("          Check JalreNix LicFixed INI signature.");
                Console.WriteLine(cmdLine.GetParameterDescription());
                return -1;
            }

            cmdLine.Load(args);
            var log = cmdLine.GetBoolParameter("-log");
            var pathLicFixedINI = cmdLine.GetStringParameter("-INI");
            var pathKeyFile = cmdLine.GetStringParameter("-KEY");

            _InitLogging(log);
            Log.SetLogLevel(Log.Level.Info);
            if (string.IsNullOrEmpty(pathLicFixedINI) || !File.Exists(pathLicFixedINI))
            {
                RuntimeFeedback.ErrorEvent("Failed to find license INI - file does not exist.");
                return -2;
            }
            if (string.IsNullOrEmpty(pathKeyFile) || !File.Exists(pathKeyFile))
            {
                RuntimeFeedback.ErrorEvent("Failed to find key file - file does not exist.");
                return -3;
            }

            try
            {
                var ini = WinHelper.CreateINIFromFile(pathLicFixedINI);
                var contents = ini.SerializeContents(true, true, "Signature");

                var key = File.ReadAllText(pathKeyFile);
                var sig = ini.GetString("Signature", "Sig1", "");
                if (!CryptoDSA.CheckSignature(contents, sig, key))
                {
                    RuntimeFeedback.ErrorEvent("Signature is not valid!");
                    return -4;
                }
            }
            catch (Exception e)
            {
                Log.DALVIREN.ErrorFormat(e, "Error verifying licFixed signature");
                RuntimeFeedback.ErrorEvent(ILog.GetInnerExceptionsString(e, "Error verifying licFixed signature"));
                return -5;
            }

            RuntimeFeedback.SuccessEvent("Signature is valid.");
            return 0;
        }

        /// <summary>
        /// Loads an EntityXML file, grants the default roles, finds the admin role assignment and,
        /// when a SID is given, replaces its claim and saves the file back to the same path. Exit
        /// codes: -1 usage, -2 load failure, -3 no admin assignment, 0 otherwise.
        /// </summary>
        private static int ExecADMINS(string[] args)
        {
            var cmdLine = new CommandLine();
            cmdLine.DefineBoolParameter("-log", "Optional: Write logfile", false);
            cmdLine.DefineStringParameter("-XML", "JalreNix EntityXML file", "scrEntities.xml");
            cmdLine.DefineStringParameter("-SID", "JalreNix Admins SID", "");
            cmdLine.DefineStringParameter("-Group", "optional: JalreNix Admins group name", "");
            // The allowed strings are the names of four ClaimScope members, so -Scope takes only
            // these values and falls back to Local.
            var allowedStrings = new[] { nameof(ClaimScope.Local), nameof(ClaimScope.Domain), nameof(ClaimScope.Forest), nameof(ClaimScope.Global) };
            cmdLine.DefineEnumParameter("-Scope", "optional: JalreNix Admins claim scope", allowedStrings, nameof(ClaimScope.Local));

            if (args.Length <= 1)
            {
                PrintUsageInitializer();
                Console.WriteLine("       DrataNex.exe ADMINS [-log] -XML <entityXMLFile> -SID <admins-SID> [-Group <group name> -Scope <group scope>]");
                Console.WriteLine("          Set JalreNix Admins SID/Group name/Scope to the given EntityXML file.");
                Console.WriteLine(cmdLine.GetParameterDescription());
                return -1;
            }

            cmdLine.Load(args);
            var log = cmdLine.GetBoolParameter("-log");
            var pathEntityXML = cmdLine.GetStringParameter("-XML");
            var sid = cmdLine.GetStringParameter("-SID");
            var grp = cmdLine.GetStringParameter("-Group");
            var scope = cmdLine.GetEnumParameter("-Scope");

            _InitLogging(log);
            Log.SetLogLevel(Log.Level.Info);

            var model = Generated.Register(true);
            IEntityXMLStreamProvider provider = new EntityXMLFileStreamProvider();
            var ctx = _LoadConfig(pathEntityXML, provider, model);
            if (null == ctx)
            {
                RuntimeFeedback.ErrorEvent("Failed to load config - unable to proceed.");
                return -2;
            }
            // The default roles are granted before the admin assignment is looked up, but the file
            // is written only when a SID is given, so without -SID this change stays in memory.
            ConfigHelper.GrantDefaultRoles(ctx);
            var rassm = ctx.GetEntity<RoleAssignment>(WellKnownIDs.ID_ROLEASSIGN_ADMIN);
            if (null == rassm)
            {
                RuntimeFeedback.ErrorEvent("Admin RoleAssignment entity missing.");
                return -3;
            }

            // This prints the assignment's own ClaimValue field; ReplaceOldClaim writes that field
            // only when the assignment has no role claims.
            RuntimeFeedback.InfoEvent("Previous SID entry: {0}", rassm.ClaimValue);
            // A blank or whitespace-only SID changes and saves nothing, yet the command still
            // reports success and returns 0.
            if (!string.IsNullOrWhiteSpace(sid))
            {
                sid = StrHelper.GetTrimmed(sid, "");
                grp = StrHelper.GetTrimmed(grp, "");
                ClaimScope cscope;
                // Enum.TryParse is called with ignoreCase set to true, so "domain" yields Domain;
                // any value that does not parse falls back to Local.
                var ok = Enum.TryParse(scope, true, out cscope);
                ReplaceClaims(rassm, sid, grp, ok ? cscope : ClaimScope.Local);
                // The context is saved to the path it was loaded from, through the same provider.
                EntityXMLHandler.SaveEntityXML(ctx, provider, pathEntityXML, true);
            }
            RuntimeFeedback.SuccessEvent("New SID entry: {0}", rassm.ClaimValue);

            return 0;
        }

        // Disables all claims and creates a new single claim for the supplied sid, group name
        private static void ReplaceClaims(RoleAssignment rassm, string sid, string group, ClaimScope scope)
        {
            // The snapshot is taken before NewRoleClaim runs, so only the claims that existed
            // beforehand are disabled and the new one stays enabled.
            var claims = rassm.MyRoleClaims.ToList();
            if (claims.Count == 0)
            {
                // With no role claims, the SID goes into the assignment's own claim fields instead
                // of into a new RoleClaim entity.
                ReplaceOldClaim(rassm, sid, group, scope);
            }
            else
            {
                foreach (var c in claims)
                {
                    // Old claims are disabled, not deleted, so they remain in the saved EntityXML.
                    c.Disabled = true;
                }
                NewRoleClaim(rassm, sid, group, scope);
            }
        }

        /// <summary>
        /// Writes all four claim fields of the assignment itself; the claim type is always the
        /// Windows-group constant.
        /// </summary>
        private static void ReplaceOldClaim(RoleAssignment rassm, string sid, string group, ClaimScope scope)
        {
            rassm.ClaimValue = sid;
            rassm.ClaimType = Com.JalreNix.Base.Settings.AppStrings.RBAC.CLAIMTYPE_WINGROUP;
            rassm.Scope = scope;
            rassm.ClaimName = group;
        }

        private static RoleClaim NewRoleClaim(RoleAssignment rassm, string sid, string group, ClaimScope scope)
        {
            // The claim is created in the assignment's own context, which is the context
            // ExecADMINS saves, and is linked back to the assignment through MyRoleAssignment
            // below.
            var newClaim = rassm.GetContext().CreatePublishedEntity<RoleClaim>();
            newClaim.DisplayName = AppStrings.WINROLECUSTOMCLAIM_DISPLAYNAME;
            // Example: group "Ops" gives the display name "<WINROLECUSTOMCLAIM_DISPLAYNAME>: Ops",
            // while an empty group leaves the base name unchanged.
            if (!string.IsNullOrEmpty(group))
            {
                newClaim.DisplayName = newClaim.DisplayName + ": " + group;
            }
            newClaim.ClaimType = AppStrings.RBAC.CLAIMTYPE_WINGROUP;
            newClaim.ClaimName = group;
            newClaim.ClaimValue = sid;
            newClaim.Scope = scope;
            newClaim.Disabled = false;
            newClaim.MyRoleAssignment = rassm;

            return newClaim;
        }

        /// <summary>
        /// Shows usage or parses the arguments and hands off to _ExecEXPORT. Any exception,
        /// including the ones it throws for an invalid ID list or when nothing matches, becomes
        /// exit code -99 with the inner-exception text.
        /// </summary>
        private static int ExecEXPORT(string[] args)
        {
            var cmdLine = new CommandLine();
            cmdLine.DefineBoolParameter("-log", "Optional: Write logfile", false);
            cmdLine.DefineStringParameter("-ActionPack", "ActionPack name", "ActionPack");
            cmdLine.DefineStringParameter("-Folder", "Base folder to export the ActionPack to", ".");
            cmdLine.DefineBoolParameter("-FromTag", "Export what's tagged for the ActionPack", false);
            cmdLine.DefineBoolParameter("-FromActionPack", "Export scripts from ActionPack folder", false);
            cmdLine.DefineStringParameter("-ActionIDs", "Comma separated list of Action IDs to export", "");
            cmdLine.DefineStringParameter("-QueryIDs", "Comma separated list of additional Query IDs to export", "");
            cmdLine.DefineBoolParameter("-WhatIf", "Optional: WhatIf mode", false);

            if (args.Length <= 1)
            {
                PrintUsageInitializer();
                Console.WriteLine("       DrataNex.exe EXPORT -ActionPack <name> -Folder <target folder> [-FromTag] [-FromActionPack] [-ActionIDs <action-IDs>] [-QueryIDs <query-IDs>] [-WhatIf] [-log]");
                Console.WriteLine("          Export the specified Actions/Queries/Scripts with their dependencies as an ActionPack structure.");
                Console.WriteLine(cmdLine.GetParameterDescription());
                return -1;
            }

            cmdLine.Load(args);
            try
            {
                return _ExecEXPORT(cmdLine);
            }
            catch (Exception e)
            {
                RuntimeFeedback.ErrorEvent(ILog.GetInnerExceptionsString(e, "Error"));
                return -99;
            }
        }

        /// <summary>
        /// Collects actions, queries and scripts from up to three sources: the ID lists, scripts
        /// selected by ExtRef, and tagged entities. It then creates the pack folder and runs four
        /// passes: dependency analysis, script file copy, entity transfer into a new context, and
        /// saving the pack XML. It returns -2 if the installed configuration cannot be loaded and
        /// lets the other errors propagate as exceptions.
        /// </summary>
        private static int _ExecEXPORT(CommandLine cmdline)
        {
            var log = cmdline.GetBoolParameter("-log");
            var strActionpack = cmdline.GetStringParameter("-ActionPack");
            var strFolder = cmdline.GetStringParameter("-Folder");
            var fromtag = cmdline.GetBoolParameter("-FromTag");
            var fromscriptfolder = cmdline.GetBoolParameter("-FromActionPack");
            var strActionIds = cmdline.GetStringParameter("-ActionIDs");
            var strQueryIds = cmdline.GetStringParameter("-QueryIDs");
            var whatif = cmdline.GetBoolParameter("-WhatIf");

            _InitLogging(log);
            Log.SetLogLevel(Log.Level.Info);
            Log.DALVIREN.Info("=========================");

            // get source instances
            var model = Generated.Register(true);
            IEntityXMLStreamProvider provider = new EntityXMLFileStreamProvider();
            // The export source is always the installed configuration found through the registry,
            // never a file named on the command line.
            var appEnv = _GetAppEnv();
            var srcctx = _LoadInstalledConfig(appEnv, provider, model);
            if (null == srcctx)
            {
                RuntimeFeedback.ErrorEvent("Failed to load config - unable to proceed.");
                return -2;
            }

            var srcActions = new List<ActionContextItem>();
            var srcQueries = new List<ISelection>();
            var srcScripts = new List<ScriptProxy>();
            // Example: -ActionPack MyPack with -FromActionPack gives extref "actionpack.mypack";
            // without the flag extref stays empty and the script step below is skipped.
            var extref = fromscriptfolder ? string.Format("actionpack.{0}", strActionpack.ToLowerInvariant()) : "";
            if (!string.IsNullOrEmpty(strActionIds))
            {
                srcActions = IDList.ToEntities<ActionContextItem>(strActionIds, srcctx).ToList();
                // A list that resolves to nothing, or that has any null entry, aborts the export
                // with an exception, which ExecEXPORT turns into -99.
                if ((srcActions.Count == 0) || srcActions.Contains(null))
                    throw new Exception("Invalid action list '" + strActionIds + "'.");
                RuntimeFeedback.InfoEvent("Actions: {0} instances given.", srcActions.Count());
            }
            if (!string.IsNullOrEmpty(strQueryIds))
            {
                srcQueries = IDList.ToEntities<ISelection>(strQueryIds, srcctx).ToList();
                if ((srcQueries.Count == 0) || srcQueries.Contains(null))
                    throw new Exception("Invalid query list '" + strQueryIds + "'.");
                RuntimeFeedback.InfoEvent("Queries: {0} instances given.", srcQueries.Count());
            }

            // get scripts by extref from config
            if (!string.IsNullOrEmpty(extref))
            {
                var basefolder = appEnv.GetScriptMgrFolder();

                RuntimeFeedback.InfoEvent("Scripts: Checking for ExtRef={0}...", extref);
                // Finding no script at all aborts the export; a script that is found but whose
                // file is missing only produces a warning below.
                var matching = ImportHelper.GetMatchingScripts(srcctx, extref);
                if (matching.Count == 0)
                    throw new Exception("No scripts found matching ExtRef prefix '" + extref + "'.");

                foreach (var proxy in matching)
                {
                    // The library names subfolders with a backslash; as a path it takes this system's separator.
                    var entry = proxy.DisplayName.Replace('\\', Path.DirectorySeparatorChar);
                    var path = Path.Combine(basefolder, entry);
                    // A script whose file is missing is skipped entirely, so its actions and
                    // scripted queries are not added either.
                    if (!File.Exists(path))
                    {
                        RuntimeFeedback.ErrorEvent("WARNING: Script file to export does not exist - will ignore: " + path);
                    }
                    else
                    {
                        srcScripts.Add(proxy);

                        // The actions and scripted queries linked to each script found are
                        // appended after any that came from the ID lists.
                        var actions = proxy.MyActionItems;
                        if (actions.Count() > 0)
                        {
                            srcActions.AddRange(actions);
                            RuntimeFeedback.InfoEvent("Script {0}: {1} actions.", proxy.ExtRef, actions.Count());
                        }

                        var querys = proxy.MyQueryScripteds;
                        if (querys.Count() > 0)
                        {
                            srcQueries.AddRange(querys);
                            RuntimeFeedback.InfoEvent("Script {0}: {1} scripted queries.", proxy.ExtRef, querys.Count());
                        }
                    }
                }
            }

            // get entities tagged for the actionpack
            if (fromtag)
            {
                // AddTaggedEntities adds to the three lists in place, and its result is reported
                // as the number of tagged entities; a result of zero aborts the export.
                var addtagged = ImportHelper.AddTaggedEntities(srcctx, strActionpack, srcActions, srcQueries, srcScripts);
                if (addtagged == 0)
                    throw new Exception("No entities found with tag '" + strActionpack + "'.");
                RuntimeFeedback.InfoEvent("Tag '{0}': {1} entities to export.", strActionpack, addtagged);
            }

            RuntimeFeedback.InfoEvent("ActionPack '{0}': {1} Actions, {2} Queries, {3} Scripts to analyze.", strActionpack, srcActions.Count, srcQueries.Count, srcScripts.Count);

            // create the actionpack structure on disk
            var exportpath = Path.Combine(strFolder, strActionpack);
            // An existing folder is not treated as a failure: the export merges into it, and the
            // message is sent through the error channel as a warning.
            if (Directory.Exists(exportpath))
            {
                RuntimeFeedback.ErrorEvent("ActionPack folder does already exist - merging: {0}", exportpath);
            }
            else
            {
                RuntimeFeedback.InfoEvent("Creating ActionPack folder {0}...", exportpath);
                // In WhatIf mode the folder is only announced, not created.
                if (!whatif) Directory.CreateDirectory(exportpath);
            }

            // create destination context to copy instances to
            var dstctx = new EntityContext(srcctx);
            // Pass 1 works on copies of the query and script lists plus an empty parameter list;
            // the counts logged after it come from these, and the later passes use them.
            var querys2 = new List<ISelection>(srcQueries);
            var scripts2 = new List<ScriptProxy>(srcScripts);
            var params2 = new List<ParamProxy>();
            RuntimeFeedback.InfoEvent("Pass 1: Analyse dependent instances...");
            ImportHelper.AnalyzeDependencies(srcActions, querys2, scripts2, params2);
            RuntimeFeedback.InfoEvent("        ...ActionPack '{0}': {1} Actions, {2} Queries, {3} Scripts (with {4} ScriptParameters).", strActionpack, srcActions.Count, querys2.Count, scripts2.Count, params2.Count);

            // copy script files
            RuntimeFeedback.InfoEvent("Pass 2: Exporting {0} script files... {1}", scripts2.Count, whatif ? "(WhatIf)" : "");

            // The copy count that Pass2 returns is not used; the scripts copied are those in the
            // dependency-extended scripts2 list.
            Pass2(appEnv, srcctx, scripts2, exportpath, whatif);
            
            // copy entities to XML
            RuntimeFeedback.InfoEvent("Pass 3: Exporting: {0} Actions, {1} Queries, {2} Proxies...", srcActions.Count, querys2.Count, scripts2.Count + params2.Count);
            // The pack name is passed as typed, whereas IMPORT passes it lowercased; the result n
            // is reported as the number of additional ParamValueItems.
            var n = ImportHelper.Transfer(dstctx, srcActions.ToArray(), querys2.ToArray(), scripts2.ToArray(), params2.ToArray(), strActionpack, whatif);
            RuntimeFeedback.InfoEvent("        ...plus {0} ParamValueItems.", n);

            //
            // pass 4: save our actionpack definition XML and we're done
            //
            if (!whatif)
            {
                // Pass 4 is skipped in WhatIf mode, so no XML is written and the earlier passes
                // only report what they would do.
                Pass4(provider, exportpath, strActionpack, dstctx);
            }

            RuntimeFeedback.SuccessEvent("ActionPack '{0}' exported.", strActionpack);
            return 0;
        }

        private static void Pass4(IEntityXMLStreamProvider provider, string basefolder, string actionpack, EntityContext dstctx)
        {
            // The XML goes to <folder>/<pack>/ActionPack/<pack>/<pack>.dalviren.xml; the IMPORT lookup
            // of the ActionPack subfolder uses the same layout.
            var path = Path.Combine(basefolder, "ActionPack", actionpack);
            // The ActionPack subfolder is created on demand, including when the pack folder
            // already existed and the export is merging into it.
            if (!Directory.Exists(path))
            {
                RuntimeFeedback.InfoEvent("  Creating {0}...", path);
                Directory.CreateDirectory(path);
            }
            path = Path.Combine(path, actionpack + ".dalviren.xml");

            // SaveEntityXML returns the count that is reported as the number of entities written.
            var n = EntityXMLHandler.SaveEntityXML(dstctx, provider, path, true);
            RuntimeFeedback.InfoEvent("Pass 4: Writing Action Pack Info {0}... {1} entities.", path, n);
        }

        /// <summary>
        /// Copies each script file from the script manager folder into the export folder and
        /// returns how many it copied, or in WhatIf mode how many it would copy. Missing source
        /// files are skipped with a warning.
        /// </summary>
        private static int Pass2(AppEnv appEnv, EntityContext ctx, List<ScriptProxy> srcScripts, string folder, bool whatif = false)
        {
            var basefolder = appEnv.GetScriptMgrFolder();
            int n = 0;
            foreach (var a in srcScripts)
            {
                // DisplayName is used as a path relative to the script folder, so any subfolders
                // in it (named with a backslash by the library) are recreated under the export folder.
                var entry = a.DisplayName.Replace('\\', Path.DirectorySeparatorChar);
                // Example: DisplayName "sub\a.ps1" gives <scriptfolder>/sub/a.ps1 as the source
                // and <exportpath>/sub/a.ps1 as the target.
                var srcfile = Path.Combine(basefolder, entry);
                var dstfile = Path.Combine(folder, entry);
                var dstfolder = Path.GetDirectoryName(dstfile);
                // A missing source file is reported and not counted; the loop goes on with the
                // next script.
                if (!File.Exists(srcfile))
                {
                    RuntimeFeedback.ErrorEvent("WARNING: Script file to export does not exist - will ignore: " + srcfile);
                }
                else
                {
                    if (!Directory.Exists(dstfolder))
                    {
                        RuntimeFeedback.InfoEvent("  Creating {0}...", dstfolder);
                        if (!whatif) Directory.CreateDirectory(dstfolder);
                    }

                    // Success is reported only for new files; an existing target is reported as a
                    // warning and then overwritten, because File.Copy is called with overwrite set
                    // to true.
                    if (File.Exists(dstfile)) RuntimeFeedback.ErrorEvent("WARNING: Exported script file does already exist - will overwrite: " + entry);
                    else RuntimeFeedback.SuccessEvent("  -> " + entry);
                    if (!whatif) File.Copy(srcfile, dstfile, true);
                    // The counter also grows in WhatIf mode, where no file is copied.
                    ++n;
                }
            }
            return n;
        }

        /// <summary>
        /// Shows usage or parses the arguments and hands off to _ExecIMPORT; any exception it
        /// throws becomes exit code -99 with the inner-exception text.
        /// </summary>
        private static int ExecIMPORT(string[] args)
        {
            var cmdLine = new CommandLine();
            cmdLine.DefineBoolParameter("-log", "Optional: Write logfile", false);
            cmdLine.DefineStringParameter("-EntityXML", "EntityXML file to import to", "");
            cmdLine.DefineStringParameter("-ActionPack", "ActionPack to import (folder or XML)", "");
            cmdLine.DefineBoolParameter("-WhatIf", "Optional: WhatIf mode", false);

            if (args.Length <= 1)
            {
                PrintUsageInitializer();
                Console.WriteLine("       DrataNex.exe IMPORT -ActionPack <xml file> [-EntityXML <xmlfilepath>] [-WhatIf] [-log]");
                Console.WriteLine("          Import the specified ActionPack XML into an explicit EntityXML file, or ");
                Console.WriteLine("          into the installed configuration (JalreNix service MUST be stopped!!!)");
                Console.WriteLine(cmdLine.GetParameterDescription());
                return -1;
            }

            cmdLine.Load(args);
            try
            {
                return _ExecIMPORT(cmdLine);
            }
            catch (Exception e)
            {
                RuntimeFeedback.ErrorEvent(ILog.GetInnerExceptionsString(e, "Error"));
                return -99;
            }
        }

        /// <summary>
        /// Accepts either the XML file itself or a pack folder. For a folder, it tries
        /// &lt;dir&gt;/&lt;dirname&gt;.dalviren.xml first and then
        /// &lt;dir&gt;/ActionPack/&lt;dirname&gt;.dalviren.xml.
        /// </summary>
        private static int _ExecIMPORT(CommandLine cmdline)
        {
            var log = cmdline.GetBoolParameter("-log");
            var whatif = cmdline.GetBoolParameter("-WhatIf");
            var pathActionPack = cmdline.GetStringParameter("-ActionPack");
            var disppathActionPack = pathActionPack;
            var pathEntityXML = cmdline.GetStringParameter("-EntityXML");
            _InitLogging(log);
            Log.SetLogLevel(Log.Level.Info);
            Log.DALVIREN.Info("=========================");

            // A path that is an existing file is used as given, whatever its name.
            if (File.Exists(pathActionPack))
            {
                disppathActionPack = pathActionPack;
            }
            else if (Directory.Exists(pathActionPack))
            {
                // Taking the file name of "path.dalviren.xml" gives the folder name with the suffix.
                // For example, "C:\p\Foo" gives "Foo.dalviren.xml".
                var filename = Path.GetFileName(pathActionPack + ".dalviren.xml");
                disppathActionPack = Path.Combine(pathActionPack, filename);
                if (!File.Exists(disppathActionPack))
                {
                    disppathActionPack = Path.Combine(pathActionPack, "ActionPack", filename);
                }
                if (!File.Exists(disppathActionPack))
                {
                    // Third candidate example: the folder "C:\x\Foo" gives
                    // "C:\x\Foo\ActionPack\Foo\Foo.dalviren.xml", which is the layout EXPORT's
                    // Pass4 writes when -Folder is C:\x and the pack is Foo.
                    disppathActionPack = Path.Combine(pathActionPack, "ActionPack", Path.GetFileName(pathActionPack), filename);
                }
            }
            // If the path is neither a file nor a folder, disppathActionPack still holds it
            // unchanged and the command stops here with -2.
            if (!File.Exists(disppathActionPack))
            {
                RuntimeFeedback.ErrorEvent("Specified ActionPack XML '{0}' not found - unable to proceed.", pathActionPack);
                return -2;
            }

            // The extension is stripped twice to remove both parts of ".dalviren.xml". For example,
            // "Foo.dalviren.xml" gives "Foo".
            var ynameActionPack = Path.GetFileNameWithoutExtension(disppathActionPack);
            ynameActionPack = Path.GetFileNameWithoutExtension(ynameActionPack);

            RuntimeFeedback.InfoEvent("Importing ActionPack '{0}' from '{1}'...", ynameActionPack, disppathActionPack);

            // load the actionpack
            var model = Generated.Register(true);
            IEntityXMLStreamProvider provider = new EntityXMLFileStreamProvider();
            // The pack file is loaded with the same schema model that is later used to load the
            // destination.
            var srcctx = _LoadConfig(disppathActionPack, provider, model);
            if (null == srcctx)
            {
                RuntimeFeedback.ErrorEvent("Failed to load actionpack - unable to proceed.");
                return -2;
            }
            var provider2 = new EntityXMLFileStreamProvider();
            // A -EntityXML that is empty or names a missing file falls back to the installed
            // configuration instead of failing.
            if (!string.IsNullOrEmpty(pathEntityXML) && File.Exists(pathEntityXML))
            {
                // explicit destination EntityXML
                var dstctx = _LoadConfig(pathEntityXML, provider2, model);
                // The result of _Import is not checked; in WhatIf mode the destination file is not
                // written.
                _Import(ynameActionPack, srcctx, dstctx, whatif);
                if (!whatif) _StoreConfig(pathEntityXML, provider2, dstctx);
            }
            else
            {
                // installed configuration
                var appEnv = _GetAppEnv();
                var dstctx = _LoadInstalledConfig(appEnv, provider2, model);
                if (null == dstctx)
                {
                    RuntimeFeedback.ErrorEvent("Failed to load config - unable to proceed.");
                    return -2;
                }

                // Import the actionpack
                _Import(ynameActionPack, srcctx, dstctx, whatif);
                // The installed configuration is written to the path that _StoreInstalledConfig
                // reads from the registry again.
                if (!whatif) _StoreInstalledConfig(appEnv, provider2, dstctx);
            }

            RuntimeFeedback.SuccessEvent("ActionPack '{0}' imported.", ynameActionPack);
            return 0;
        }

        /// <summary>
        /// Takes every entity of five kinds from the pack context and transfers the actions,
        /// queries, scripts and parameters into dstctx. ParamValueItems are only counted for the
        /// message and are not passed to Transfer. A null destination gives -2.
        /// </summary>
        private static int _Import(string actionpack, EntityContext srcctx, EntityContext dstctx, bool whatif)
        {
            if (null == dstctx)
            {
                RuntimeFeedback.ErrorEvent("Failed to load config - unable to proceed.");
                return -2;
            }

            var actions = srcctx.GetEntities<ActionContextItem>().ToList();
            var avals = srcctx.GetEntities<ParamValueItem>().ToList();
            var querys = srcctx.GetEntities<ISelection>().ToList();
            var scripts = srcctx.GetEntities<ScriptProxy>().ToList();
            var params2 = srcctx.GetEntities<ParamProxy>().ToList();
            RuntimeFeedback.InfoEvent("Importing {0} Actions with {1} ParamValues, {2} Queries, {3} Scripts with {4} Parameters...", actions.Count, avals.Count, querys.Count, scripts.Count, params2.Count);

            // import from sources to destination
            return ImportHelper.Transfer(dstctx, actions.ToArray(), querys.ToArray(), scripts.ToArray(), params2.ToArray(), actionpack.ToLowerInvariant(), whatif);
        }

        /// <summary>
        /// Loads an EntityXML file and rewrites it in place with a serializer in shrink mode. Exit
        /// codes: -1 usage, -2 load failure, 0 done.
        /// </summary>
        private static int ExecSHRINK(string[] args)
        {
            var cmdLine = new CommandLine();
            cmdLine.DefineBoolParameter("-log", "Optional: Write logfile", false);
            cmdLine.DefineStringParameter("-XML", "JalreNix EntityXML file", "scrEntities.xml");

            if (args.Length <= 1)
            {
                PrintUsageInitializer();
                Console.WriteLine("       DrataNex.exe SHRINK [-log] -XML <entityXMLFile>");
                Console.WriteLine("          Shrink JalreNix EntityXML file.");
                Console.WriteLine(cmdLine.GetParameterDescription());
                return -1;
            }

            cmdLine.Load(args);
            var log = cmdLine.GetBoolParameter("-log");
            var pathEntityXML = cmdLine.GetStringParameter("-XML");

            _InitLogging(log);
            // Data is the log level chosen for this command instead of the Info level most other
            // commands use.
            Log.SetLogLevel(Log.Level.Data);

            var model = Generated.Register(true);
            IEntityXMLStreamProvider provider = new EntityXMLFileStreamProvider();
            var ctx = _LoadConfig(pathEntityXML, provider, model);
            if (null == ctx)
            {
                RuntimeFeedback.ErrorEvent("Failed to load config - unable to proceed.");
                return -2;
            }

            // ShrinkMode is set before saving; the whole context is already loaded above, which
            // has to finish before a write stream is opened on the same path.
            var ser = new SerializerXML(pathEntityXML);
            ser.ShrinkMode = true;
            // The using block disposes the writer when SaveEntities finishes or throws.
            using (var writer = provider.GetEntityXMLStreamToWrite(pathEntityXML))
            {
                ser.SaveEntities(ctx, writer, true);
            }

            RuntimeFeedback.SuccessEvent("Done.");
            return 0;
        }

        /// <summary>
        /// Registers or unregisters an EventLog source, by default AppStrings.EventlogSource. It
        /// returns -1 for the usage screen or a blank source and 0 otherwise.
        /// </summary>
        private static int ExecEVENTLOG(string[] args)
        {
            var cmdLine = new CommandLine();
            cmdLine.DefineBoolParameter("-install", "Register EventLog source to the Windows/Application EventLog", false);
            cmdLine.DefineBoolParameter("-uninstall", "Unregister EventLog source from the Windows/Application EventLog", false);
            cmdLine.DefineBoolParameter("-log", "Optional: Write logfile", false);
            cmdLine.DefineStringParameter("-source", "Optional: Explicit Eventlog 'source' string, default JalreNix", AppStrings.EventlogSource);

            if (args.Length <= 1)
            {
                PrintUsageInitializer();
                Console.WriteLine("       DrataNex.exe EVENTLOG -install|-uninstall [-log] [-source <eventlog source>]");
                Console.WriteLine("          Register/unregister JalreNix Eventlog source.");
                Console.WriteLine(cmdLine.GetParameterDescription());
                return -1;
            }

            cmdLine.Load(args);
            var pathInstall = cmdLine.GetBoolParameter("-install");
            var pathUninstall = cmdLine.GetBoolParameter("-uninstall");
            var log = cmdLine.GetBoolParameter("-log");
            var source = cmdLine.GetStringParameter("-source");

            _InitLogging(log);

            if (string.IsNullOrWhiteSpace(source))
            {
                RuntimeFeedback.ErrorEvent("Invalid Eventlog source parameter");
                return -1;
            }

            // With neither flag only a hint is shown, and the command still exits with 0.
            if (!pathUninstall && !pathInstall)
            {
                RuntimeFeedback.InfoEvent("Use at least one of -install or -uninstall.");
            }

            // Uninstall runs before install, so passing both flags removes the source and then
            // registers it again; only a true result produces a message.
            if (pathUninstall && EventlogWriter.UnregisterEventSource(source))
            {
                RuntimeFeedback.SuccessEvent("Eventlog source '{0}' successfully unregistered.", source);
            }
            if (pathInstall && EventlogWriter.RegisterEventSource(source))
            {
                RuntimeFeedback.SuccessEvent("Eventlog source '{0}' successfully registered.", source);
            }
            return 0;
        }

        /// <summary>
        /// Installs or uninstalls performance counter categories through PMInstaller and reports
        /// the number of categories it handled; it always returns 0 after parsing.
        /// </summary>
        private static int ExecPM(string[] args)
        {
            var cmdLine = new CommandLine();
            cmdLine.DefineBoolParameter("-install", "Install counters", false);
            cmdLine.DefineBoolParameter("-uninstall", "Uninstall counters", false);
            cmdLine.DefineBoolParameter("-log", "Optional: Write logfile", false);

            if (args.Length <= 1)
            {
                PrintUsageInitializer();
                Console.WriteLine("       DrataNex.exe PM -install|-uninstall [-log]");
                Console.WriteLine("          Install/uninstall current performance counters.");
                Console.WriteLine(cmdLine.GetParameterDescription());
                return -1;
            }

            cmdLine.Load(args);
            var uninstall = cmdLine.GetBoolParameter("-uninstall");
            var install = cmdLine.GetBoolParameter("-install");
            var log = cmdLine.GetBoolParameter("-log");

            _InitLogging(log);

            // Uninstall runs before install, so passing both flags removes the counters and then
            // recreates them.
            if (uninstall)
            {
                var n1 = PMInstaller.Uninstall();
                RuntimeFeedback.SuccessEvent("{0} counter categories uninstalled.", n1);
            }

            if (install)
            {
                var n1 = PMInstaller.Install();
                RuntimeFeedback.SuccessEvent("{0} counter categories installed.", n1);
            }

            return 0;
        }

        /// <summary>
        /// Pings -address with -timeout in milliseconds and uses the returned status as the exit
        /// code, where 0 is reported as success and any other value as an error.
        /// </summary>
        private static int ExecWmiPing(string[] args)
        {
            var cmdLine = new CommandLine();
            cmdLine.DefineStringParameter("-address", "Machine name or IP address to ping", "localhost");
            cmdLine.DefineIntParameter("-timeout", "Timeout [ms] (default 100ms)", 100);
            cmdLine.DefineBoolParameter("-log", "Optional: Write logfile", false);

            // The defaults, localhost and 100 ms, apply only when at least one argument follows
            // the command word; otherwise usage is shown.
            if (args.Length <= 1)
            {
                PrintUsageInitializer();
                Console.WriteLine("       DrataNex.exe WmiPing -address <machine> [-timeout <ms>] [-log]");
                Console.WriteLine("          Ping a computer name or IP address.");
                Console.WriteLine(cmdLine.GetParameterDescription());
                return -1;
            }

            cmdLine.Load(args);
            var address = cmdLine.GetStringParameter("-address");
            var timeout = cmdLine.GetIntParameter("-timeout");
            var log = cmdLine.GetBoolParameter("-log");

            _InitLogging(log);

            var ret = NetworkInfo.DoPing(address, timeout);
            if (ret.Status == 0)
            {
                RuntimeFeedback.SuccessEvent(ret.Message);
            }
            else
            {
                RuntimeFeedback.ErrorEvent(ret.Message);
            }
            return ret.Status;
        }

        /// <summary>
        /// Builds the AppEnv that the installed-config helpers use to find the EntityXML path and
        /// the script manager folder.
        /// </summary>
        private static AppEnv _GetAppEnv()
        {
            // SetServiceVariant runs before AppStrings.Variant is read for the registry keys
            // below.
            AppStrings.SetServiceVariant();

            // Settings are read under HKEY_CURRENT_USER, with the registry key names for 64-bit
            // and 32-bit taken from the variant.
            var ini = new INIRegistry(INIRegistry.RegistryHive.CurrentUser, AppStrings.Variant.Registry, AppStrings.Variant.Registry32);
            return new AppEnv(ini);
        }

        /// <summary>
        /// Returns null, after reporting an error, when the install has no EntityXML path set or
        /// the file is missing; callers turn null into exit code -2. Otherwise it loads the context
        /// with the given provider and model.
        /// </summary>
        private static EntityContext _LoadInstalledConfig(AppEnv appEnv, IEntityXMLStreamProvider provider, SchemaRegistry model)
        {
            var xmlpath = appEnv.GetEntityXMLPath();
            if (string.IsNullOrEmpty(xmlpath))
            {
                RuntimeFeedback.ErrorEvent("DrataNex: {0} not properly installed - no EntityXML setting.", AppStrings.Variant.ServiceName);
                return null;
            }
            else if (!File.Exists(xmlpath))
            {
                RuntimeFeedback.ErrorEvent("DrataNex: Installed {0} EntityXML not found: '{1}'", AppStrings.Variant.ServiceName, xmlpath);
                return null;
            }
            
            var ver = WinHelper.GetVersion();
            RuntimeFeedback.InfoEvent("DrataNex: Loading {0} {1} config from: {2}...", AppStrings.Variant.ServiceName, ver, xmlpath);
            var ctx = EntityXMLHandler.LoadEntityXML(provider, xmlpath, model);
            RuntimeFeedback.InfoEvent("... {0} elements loaded.", ctx.Size);
            return ctx;
        }

        /// <summary>
        /// Writes ctx over the installed EntityXML and returns the save result. It returns -1
        /// without writing when the path setting is missing or the file does not already exist, so
        /// it never creates the file.
        /// </summary>
        private static int _StoreInstalledConfig(AppEnv appEnv, IEntityXMLStreamProvider provider, EntityContext ctx)
        {
            var xmlpath = appEnv.GetEntityXMLPath();
            if (string.IsNullOrEmpty(xmlpath))
            {
                RuntimeFeedback.ErrorEvent("DrataNex: {0} not properly installed - no EntityXML setting.", AppStrings.Variant.ServiceName);
                return -1;
            }
            else if (!File.Exists(xmlpath))
            {
                RuntimeFeedback.ErrorEvent("DrataNex: Installed {0} EntityXML not found: '{1}'", AppStrings.Variant.ServiceName, xmlpath);
                return -1;
            }

            var ver = WinHelper.GetVersion();
            RuntimeFeedback.InfoEvent("DrataNex: Storing {0} {1} config to: {2}...", AppStrings.Variant.ServiceName, ver, xmlpath);
            var res = EntityXMLHandler.SaveEntityXML(ctx, provider, xmlpath, true);
            RuntimeFeedback.InfoEvent("... {0} elements stored.", ctx.Size);
            return res;
        }

        /// <summary>
        /// Loads an EntityXML file from an explicit path; an empty or missing path gives null after
        /// an error message. It is used both for pack files and for destination files.
        /// </summary>
        private static EntityContext _LoadConfig(string entityXMLPath, IEntityXMLStreamProvider provider, SchemaRegistry model)
        {
            if (string.IsNullOrEmpty(entityXMLPath) || !File.Exists(entityXMLPath))
            {
                RuntimeFeedback.ErrorEvent("DrataNex: Destination EntityXML not found: '{0}'", entityXMLPath);
                return null;
            }
            RuntimeFeedback.InfoEvent("DrataNex: Loading config from: {0}...", entityXMLPath);
            var ctx = EntityXMLHandler.LoadEntityXML(provider, entityXMLPath, model);
            RuntimeFeedback.InfoEvent("... {0} elements loaded.", ctx.Size);
            return ctx;
        }

        /// <summary>
        /// Saves ctx over an existing EntityXML file and returns the save result; an empty or
        /// missing path gives -1 without writing.
        /// </summary>
        private static int _StoreConfig(string entityXMLPath, IEntityXMLStreamProvider provider, EntityContext ctx)
        {
            if (string.IsNullOrEmpty(entityXMLPath) || !File.Exists(entityXMLPath))
            {
                RuntimeFeedback.ErrorEvent("DrataNex: Destination EntityXML path missing! Can't write.");
                return -1;
            }

            var ver = WinHelper.GetVersion();
            RuntimeFeedback.InfoEvent("DrataNex: Storing config to: {0}...", entityXMLPath);
            var res = EntityXMLHandler.SaveEntityXML(ctx, provider, entityXMLPath, true);
            RuntimeFeedback.InfoEvent("... {0} elements stored.", ctx.Size);
            return res;
        }
    }
}
