/*
 * Keeps the model entities for scripts, script functions, module cmdlets and their parameters in
 * step with script files and parser results. The Grant and FromRaw methods find or create an
 * entity by GUID and fill it from parsed data. In active mode they create a missing proxy; in
 * passive mode they return null when no proxy exists. They then connect the proxy and publish
 * instances that are new. CheckScripts unlinks and deletes entities whose file is gone, flagging
 * their proxies with RT_RefMissing, while the clone and ConnectProxies methods copy script trees
 * into another context or restore missing proxy links. Raw PowerShell type strings are mapped to
 * ParamType through the shared string constants, and Stats counters record each new entity and
 * proxy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.PowerShell;
using Com.JalreNix.BE.Backend.ScriptLibrary;
using AnalyzedParameter = Com.JalreNix.Util.PowerShell.ScriptParser.AnalyzedParameter;
using ParseResult = Com.JalreNix.Util.PowerShell.ScriptParser.ParseResult;


namespace Com.JalreNix.BE.Backend.ScriptLibrary
    {
    /// <summary>
    /// Automates model-specific functionality of ScriptRef-based objects
    /// </summary>
    public static partial class ScriptRefHelper
        {

        #region checking hook
        /// <summary>
        /// Check if all existing ScriptRef instances are still connected to a script 
        /// </summary>
        /// <param name="ctx">EntityContext</param>
        /// <returns>Count of removed instances</returns>
        public static int CheckScripts(EntityContext ctx)
            {
            // Counts only the scripts removed because their file vanished; this is the value
            // returned to the caller.
            int count = 0;

            // retrieve a copy becaused connection is discarded during iteration
            IList<ScriptRef> list = ctx.GetEntities<ScriptRef>().ToList();
            foreach (ScriptRef script in list)
                {
                // Plain ScriptRef instances, such as those built by CreateRawModuleFunction or
                // FromRawModuleFunction, are skipped. PSScript and ScriptFunction instances,
                // including any subclasses, pass the is-checks.
                if (!(script is PSScript || script is ScriptFunction)) continue; // only directly derived instances
                String path = script.FilePath;
                ScriptProxy proxy = script.MyScriptProxy;
                // All three conditions must hold. The script must still have a proxy, so already
                // unlinked scripts are not handled again. The path must not be blank, so path-less
                // entries are never deleted. The file must be absent, e.g. FilePath C:\lib\a.ps1
                // after that file was removed.
                if (null != proxy && !String.IsNullOrWhiteSpace(path) && !File.Exists(path)) 
                    {
                    Log.DALVIREN.WarnFormat("{0} missing: {1} ({2})", script, script.FQScriptName, path);
                    // Unlinking comes before deletion so the script proxy and each parameter proxy
                    // are flagged RT_RefMissing and detached while the proxies themselves remain.
                    UnlinkScript(script, proxy);
                    count++;

                    // The log treats the return value minus one as the parameter count, so a
                    // return of 4 is logged as 3 parameters deleted.
                    int ret = ctx.DeleteEntity(script); // delete scriptparameters first
                    Log.DALVIREN.WarnFormat("{0} with {1} parameters deleted.", script, ret - 1);
                    }
                }

            return count;
            }

        /// <summary>
        /// Break link between a ScriptRef instance and its definition
        /// </summary>
        /// <param name="script">a PSScript derived</param>
        /// <param name="proxy">the proxy it refers to</param>
        internal static void UnlinkScript(ScriptRef script, ScriptProxy proxy)
            {
            // The proxy is flagged before detaching it, so the proxy keeps a record that its
            // referent is gone; the proxy is not deleted here.
            proxy.RT_RefMissing = true;
            Log.DALVIREN.WarnFormat("Unlinking script {0}: {1}... ({2})", script.ToStringD(), script.GUID, script.FilePath);
            // With the proxy reference cleared, the null != proxy test in CheckScripts excludes
            // this script on later passes.
            script.SetMyScriptProxy(null);

            // Parameters are unlinked in the same step so no parameter stays connected to a
            // ParamProxy while its script has none.
            UnlinkScriptParameters(script.MyScriptParameters);
            }

        /// <summary>
        /// Break link between a script parameter instances and their definition proxy
        /// </summary>
        /// <param name="parms">a list of script parameters</param>
        public static void UnlinkScriptParameters(IEnumerable<ScriptParameter> parms)
            {
            // Parameters without a proxy are passed over, so a second call on the same list
            // changes nothing and logs nothing.
            foreach (ScriptParameter para in parms)
                {
                ParamProxy proxy = para.MyParamProxy;
                if (null != proxy)
                    {
                    proxy.RT_RefMissing = true;
                    Log.DALVIREN.WarnFormat("Unlinking parameter {0}... ({1})", para.ToStringD(), para.GUID);
                    para.SetMyParamProxy(null);
                    }
                }


            }


        #endregion

        #region checking source

        /// <summary>
        /// Scans every ScriptRef of the context, of any subclass, comparing GUIDs
        /// case-insensitively. More than one match raises a debug assertion that lists them, and
        /// the first match is returned; null means none exists.
        /// </summary>
        private static ScriptRef _GetScriptRef(EntityContext tgtCtx, String GUID)
            {
            var existing = tgtCtx.GetEntities<ScriptRef>().Where(s => s.GUID.Equals(GUID, StringComparison.OrdinalIgnoreCase)).ToList();
            Log.DALVIREN.DbgAssertFormat(existing.Count <= 1, "{0} ScriptRef instances matching GUID {1}: {2}", 
                existing.Count, GUID, StrHelper.AsLogList(existing, ", "));
            return existing.FirstOrDefault();
            }

        /// <summary>
        /// Copies the proxy's tag ID list onto the script. It returns false and leaves the script's
        /// tags as they are when the zombie assertion fails or the proxy's list is blank. The
        /// script is expected to be connected, since MyScriptProxy is read directly.
        /// </summary>
        internal static bool SetTagsFromProxy(ScriptRef script)
            {
            if (!Log.DALVIREN.DbgAssertFormat(!script.IsZombie(), "{0} ScriptRef instance zombie!", script)) return false;

            ScriptProxy proxy = script.MyScriptProxy;
            // A blank list on the proxy keeps whatever tags the script already has.
            if (String.IsNullOrWhiteSpace(proxy.IDLIST_Tags)) return false;

            script.IDLIST_Tags = proxy.IDLIST_Tags;
            return true;
            }

        /// <summary>
        /// Set tags based on naming convention
        /// </summary>
        /// <param name="script">script to tag</param>
        /// <param name="name">script name to check</param>
        /// <param name="initial">tags to start with</param>
        /// <returns>true if any tags are set</returns>
        internal static bool SetTagsFromName(ScriptRef script, String name, IEnumerable<TagItem> initial)
            {
            // The assertion result only gates the name test. For a zombie script or an empty name
            // the query tag is not added, but the tags below are still overwritten from initial.
            if (Log.DALVIREN.DbgAssertFormat(!script.IsZombie(), "{0} ScriptRef instance zombie!", script) && !String.IsNullOrEmpty(name))
                {
                // The prefix test ignores case, so qry_ListUsers and Quy_X both get the query tag;
                // QRYX does not, because the underscore is part of the prefix.
                if (name.StartsWith("QUY_", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("QRY_", StringComparison.OrdinalIgnoreCase))
                    {
                    initial = ModelHelper.AddTag(initial, WellKnownIDs.ID_TAG_QUERY, script.GetContext());
                    }
                }

            // Replaces the script's existing tags with the serialized result of initial plus any
            // query tag.
            script.IDLIST_Tags = IDList.ToSerializedIDs(initial, true);
            // True whenever the resulting set is non-empty, including when every tag came from
            // initial and none from the name.
            return initial.Count() > 0;
            }

        /// <summary>
        /// Markers of the script header annotation
        /// </summary>
        public static readonly String STR_TAG = "#DALVIREN";
        /// <summary>
        /// Labels that go with the STR_TAG marker in the script header annotation; MAX_LINES is the
        /// line limit kept alongside them.
        /// </summary>
        public static readonly String STR_PARAM = "Parameter:";
        public static readonly String STR_TYPE = "Type:";
        public static readonly String STR_DESC = "Description:";
        public static readonly int MAX_LINES = 50;

        /// <summary>
        /// PowerShell symbology for Types
        /// </summary>
        public static readonly String STR_CREDENTIALS = "Credentials";
        public static readonly String STR_VALIDATESET = "ValidateSet";
        public static readonly String STR_CHOICE = "Choice";

        /// <summary>
        /// Type names come in short and fully qualified pairs. SetParamType compares a raw type
        /// against both forms ignoring case, so string, String and System.String all map alike.
        /// </summary>
        public static readonly String STR_STRING = "String";
        public static readonly String STR_FSTRING = "System.String";
        public static readonly String STR_BOOL = "bool";
        public static readonly String STR_BOOLEAN = "Boolean";
        public static readonly String STR_FBOOLEAN = "System.Boolean";
        public static readonly String STR_SWITCH = "SwitchParameter";
        public static readonly String STR_FSWITCH = "System.Management.Automation.SwitchParameter";
        public static readonly String STR_PSSWITCH = "Switch";
        public static readonly String STR_PSCREDENTIAL = "PSCredential";
        public static readonly String STR_FPSCREDENTIAL = "System.Management.Automation.PSCredential";
        public static readonly String STR_PSSESSION = "PSSession";
        public static readonly String STR_FPSSESSION = "System.Management.Automation.Runspaces.PSSession";
        public static readonly String STR_CIMSESSION = "CimSession";
        public static readonly String STR_FCIMSESSION = "Microsoft.Management.Infrastructure.CimSession";
        public static readonly String STR_HASHTABLE = "Hashtable";
        public static readonly String STR_FHASHTABLE = "System.Collections.Hashtable";
        public static readonly String STR_PSCUSTOMOBJ = "PSCustomObject";
        public static readonly String STR_FPSCUSTOMOBJ = "System.Management.Automation.PSCustomObject";
        public static readonly String STR_SECURESTRING = "SecureString";
        public static readonly String STR_FSECURESTRING = "System.Security.SecureString";
        public static readonly String STR_DATETIME = "DateTime";
        public static readonly String STR_FDATETIME = "System.DateTime";
        public static readonly String STR_INT32 = "Int32";
        public static readonly String STR_FINT32 = "System.Int32";
        public static readonly String STR_UINT32 = "UInt32";
        public static readonly String STR_FUINT32 = "System.UInt32";
        public static readonly String STR_INT64 = "Int64";
        public static readonly String STR_FINT64 = "System.Int64";
        public static readonly String STR_UINT64 = "UInt64";
        public static readonly String STR_FUINT64 = "System.UInt64";
        public static readonly String STR_INT16 = "Int16";
        public static readonly String STR_FINT16 = "System.Int16";
        public static readonly String STR_UINT16 = "UInt16";
        public static readonly String STR_FUINT16 = "System.UInt16";
        /// <summary>
        /// Language keyword aliases; the integer ones join the sized names in the INT32 branch of
        /// SetParamType, while STR_BOOL is matched in the BOOL branch.
        /// </summary>
        public static readonly String STR_INT = "int";
        public static readonly String STR_UINT = "uint";
        public static readonly String STR_BYTE = "byte";
        public static readonly String STR_SBYTE = "sbyte";
        public static readonly String STR_SHORT = "short";
        public static readonly String STR_USHORT = "ushort";
        public static readonly String STR_LONG = "long";
        public static readonly String STR_ULONG = "ulong";

        /// <summary>
        /// Determine the script type from the file extension
        /// </summary>
        /// <param name="script">script to set the type for</param>
        private static void _GetType(PSScript script)
            {
            // The extension includes the dot and is lower-cased before the switch, so Run.PS1
            // yields .ps1 and SYS_POSH.
            String ext = Path.GetExtension(script.FilePath);
            ext = ext.ToLowerInvariant();
            switch (ext) 
                {
                case ".ps1": script.Type = ScriptType.SYS_POSH; break;
                case ".vbs": script.Type = ScriptType.SYS_VBSC; break;
                default:
                    {
                    // Every other extension, including none at all, gives SYS_UNKN and a debug
                    // assertion message naming the file.
                    script.Type = ScriptType.SYS_UNKN;
                    Log.DALVIREN.DbgAssertFormat("Found unknown script type in file: {0}", script.FilePath);
                    } break;
                }
            }


        /// <summary>
        /// Builds a private, unpublished PSScript whose CallableName is the full path, so the
        /// script is invoked by path. GrantScript publishes it when new. _GetType reads FilePath,
        /// so it has to follow that assignment.
        /// </summary>
        internal static PSScript CreateNewPSScript(EntityContext ctx, String path, String name, String GUID)
            {
            // PSScript
            PSScript script = ctx.CreatePrivateEntity<PSScript>();
            script.GUID = GUID;
            script.DisplayName = name;
            script.FilePath = path;
            script.CallableName = path;
            script.FQScriptName = name;

            _GetType(script);

            return script;
            }

        /// <summary>
        /// Maps one analyzed parameter onto a ScriptParameter supplied by ParamHandler under a GUID
        /// built from the script GUID and the parameter name. In passive mode it returns null,
        /// touching nothing, when no ParamProxy exists yet.
        /// </summary>
        public static ScriptParameter GrantParam(EntityContext tgtCtx, ScriptRef script, AnalyzedParameter item, ParamHandler parms, Stats stats, bool active)
            {
            String name = item.ParameterName;
            // Only PowerShell scripts drop a leading dollar, so $ComputerName is stored as
            // ComputerName; VBScript parameter names are kept as parsed.
            if (script.Type == ScriptType.SYS_POSH && name.StartsWith("$", StringComparison.Ordinal))
                name = name.Substring(1); // strip dollar sign prefix

            // The GUID is derived from the stripped name, so $X and X in the same PowerShell
            // script resolve to the same parameter.
            String GUID = ScriptFolder.CombineParamGUID(script.GUID, name);
            ParamProxy proxy = ProxyHelper.FindProxy<ParamProxy>(tgtCtx, GUID);
            // Passive mode only refreshes parameters already known through an existing proxy.
            if (!active && null == proxy) return null;

            // ScriptParameter
            bool isNew;
            // ParamHandler decides between reuse and creation; isNew only drives the counters here
            // and the publishing at the end.
            ScriptParameter para = parms.GetScriptParameter(tgtCtx, GUID, out isNew);
            if (isNew)
                {
                // New parameters are counted separately for functions and for top-level scripts.
                if (script is ScriptFunction) stats.NewFParamNum++;
                else stats.NewSParamNum++;
                }

            // For PowerShell the display name puts the dollar back, so Name Path is shown as
            // $Path; other script types show the bare name.
            String dispName = (script.Type == ScriptType.SYS_POSH) ? "$" + name : name;
            para.Name = name;
            para.DisplayName = dispName;
           // Besides copying fields, this derives ParamType and clears defaults that must not be
           // kept for password, date and switch types.
           _FillParam(tgtCtx, para, item);

            // do last to state that it has really been completed
            if (null == proxy)
                { proxy = ProxyHelper.CreateProxy<ParamProxy>(tgtCtx, para.GUID, true, 0); stats.NewProxyNum++; }

            // A proxy created here gets true and owner 0 as arguments, while GrantScript passes
            // false and the folder owner; the connection is labelled with the display name.
            ProxyHelper.ConnectProxy<ParamProxy>(proxy, para.DisplayName, para, ScriptParameter.SchemaProperties.MyParamProxy);

            // Existing parameters were updated in place, so only new ones are published.
            if (isNew) para.Publish(null, false);
            return para;
            }

        /// <summary>
        /// Order matters. The inner _FillParam writes RawType, SetParamType reads it to set
        /// ParamType, and the flag and default checks below read that ParamType.
        /// </summary>
        private static void _FillParam(EntityContext tgtCtx, ScriptParameter para, AnalyzedParameter item)
            {
            // DALVIRENChoice
            if (!String.IsNullOrEmpty(item.DALVIRENChoiceName))
                para.DALVIRENChoiceRef = item.DALVIRENChoiceName;
            else para.DALVIRENChoiceRef = String.Empty;
            // Para's own Name and DisplayName, set by GrantParam, are passed back in, so those two
            // fields are rewritten unchanged.
            _FillParam(para, para.Name, para.DisplayName, item);
            SetParamType(para);

            // help overriding raw type Password
            if (para.ParamType == ParamType.PWD)
                para.AddDALVIRENDisplayFlag(DALVIRENDisplayAttributes.Password);

            // remove direct defaults for certain types
            if (!String.IsNullOrEmpty(para.DefaultValue))
                {
                // Password and DateTime parameters lose any parsed default, so a default such as a
                // literal date expression is stored as an empty string.
                if (para.ParamType == ParamType.PWD || para.ParamType == ParamType.DATETIME) 
                    para.DefaultValue = "";

                // switch types get no default values
                else if (para.ParamType == ParamType.SWITCH) 
                    para.DefaultValue = "";
                }
            }

        /// <summary>
        /// Copies parsed attributes onto the parameter. Display flags are rebuilt from scratch by
        /// clearing them and re-adding one for each entry of DALVIRENDisplay.
        /// </summary>
        private static void _FillParam(ScriptParameter para, String paraName, String displayName, AnalyzedParameter item)
            {
            para.Name = paraName;
            para.DisplayName = displayName;
            para.Description = item.Description;
            para.Order = item.Order;
            para.IsMandatory = item.Mandatory;

            para.ClearDALVIRENDisplayFlags();
            for (int i = 0; i < item.DALVIRENDisplay.Count; ++i)
                {
                // Display names and their values are parallel lists matched by index; a shorter
                // values list yields null for the unmatched names.
                String display = item.DALVIRENDisplay.ElementAtOrDefault(i);
                String value = item.DALVIRENDisplayValues.ElementAtOrDefault(i);

                DALVIRENDisplayAttributes flag = para.AddDALVIRENDisplayFromString(display);
                // For an Alias flag the paired value is trimmed and leading dollars removed, so "
                // $Srv " becomes Srv.
                if (flag == DALVIRENDisplayAttributes.Alias)
                    para.DALVIRENAlias = value.GetTrimmed().TrimStart(new char[] { '$' });
                }

            para.ValidateSet = item.ValidateSet;
            para.ValidatePattern = item.ValidatePattern;
           para.ValidatePatternOptions = item.ValidatePatternOptions;
            para.ValidateRangeMin = item.ValidateRangeMin;
            para.ValidateRangeMax = item.ValidateRangeMax;
            para.ValidateLengthMin = item.ValidateLengthMin;
            para.ValidateLengthMax = item.ValidateLengthMax;
            // RawType and DefaultValueRawType are overwritten only when the parser supplied them,
            // so a stored type survives a parse without one. The validation fields above are
            // overwritten even with null.
            if (null != item.Type) para.RawType = item.Type;
            if (null != item.DefaultValueType) para.DefaultValueRawType = item.DefaultValueType;
            // FixDefaultValue reads para.RawType and DefaultValueRawType, so it has to follow the
            // two assignments above.
            para.DefaultValue = FixDefaultValue(item.DefaultValue, para);
            // Parameter set memberships go into two filter lists: the sets the parameter belongs
            // to and those where it is mandatory.
            para.CompileToParameterSetString(ScriptParameter.SchemaProperties.LIST_ParamSetFilter, item.ForParameterSets);
            para.CompileToParameterSetString(ScriptParameter.SchemaProperties.LIST_MandatoryParamSetFilter, item.MandatoryForParamSets);
            }


        /// <summary>
        /// Copies from an existing ScriptParameter, for FromRawParam. Unlike the analyzed variant,
        /// RawType and the display value are copied unconditionally and DALVIRENChoiceRef is left
        /// untouched.
        /// </summary>
        private static void _FillParam(ScriptParameter para, ScriptParameter rawSource)
            {
            para.Name = rawSource.Name;
            para.DisplayName = rawSource.DisplayName;
            para.Description = rawSource.Description;
            para.Order = rawSource.Order;
            para.IsMandatory = rawSource.IsMandatory;
            para.DALVIRENDisplay = rawSource.DALVIRENDisplay;

            para.ValidateSet = rawSource.ValidateSet;
            para.ValidatePattern = rawSource.ValidatePattern;
            para.ValidatePatternOptions = rawSource.ValidatePatternOptions;
            para.ValidateRangeMin = rawSource.ValidateRangeMin;
            para.ValidateRangeMax = rawSource.ValidateRangeMax;
            para.ValidateLengthMin = rawSource.ValidateLengthMin;
            para.ValidateLengthMax = rawSource.ValidateLengthMax;
            para.RawType = rawSource.RawType;
            para.DefaultValueRawType = rawSource.DefaultValueRawType;
            // The types read by FixDefaultValue come from rawSource, and they were just copied to
            // para, so the result matches what para itself would give.
            para.DefaultValue = FixDefaultValue(rawSource.DefaultValue, rawSource);
            para.LIST_ParamSetFilter = rawSource.LIST_ParamSetFilter;
            para.LIST_MandatoryParamSetFilter = rawSource.LIST_MandatoryParamSetFilter;
            }

        /// <summary>
        /// Strips a trailing [] to set IsArray and maps the base name to a ParamType. It adds
        /// implied ranges for small integer types and forces a $true/$false choice for bool and
        /// switch. For non-array UNKNOWN types it then falls back on validation hints.
        /// </summary>
        internal static void SetParamType(ScriptParameter para)
            {
            // detect array suffix
            String type = para.RawType.Trim();
            // Only one [] is removed. String[][] leaves String[], which matches no name, so the
            // result is UNKNOWN with IsArray true, and the hint override is skipped.
            if (type.EndsWith("[]"))
                {
                // strip square brackets
                para.IsArray = true;
                type = type.Substring(0, type.Length - 2);
                }
            else para.IsArray = false;

            // A RawType that is empty or just [] ends up UNKNOWN.
            if (!String.IsNullOrEmpty(type)) 
                {
                // First match wins in this chain and case is ignored, so pscredential, Credentials
                // and System.Management.Automation.PSCredential all give CRED.
                if (type.Equals(STR_CREDENTIALS, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_PSCREDENTIAL, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_FPSCREDENTIAL, StringComparison.OrdinalIgnoreCase)) para.ParamType = ParamType.CRED;
                else if (type.Equals(STR_PSSESSION, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_FPSSESSION, StringComparison.OrdinalIgnoreCase)) para.ParamType = ParamType.SESSION;
                else if (type.Equals(STR_CIMSESSION, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_FCIMSESSION, StringComparison.OrdinalIgnoreCase)) para.ParamType = ParamType.CIMSESSION;
                else if (type.Equals(STR_PSCUSTOMOBJ, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_FPSCUSTOMOBJ, StringComparison.OrdinalIgnoreCase)) para.ParamType = ParamType.CUSTOM;
                else if (type.Equals(STR_HASHTABLE, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_FHASHTABLE, StringComparison.OrdinalIgnoreCase)) para.ParamType = ParamType.HASHTABLE;
                else if (type.Equals(STR_SECURESTRING, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_FSECURESTRING, StringComparison.OrdinalIgnoreCase)) para.ParamType = ParamType.PWD;
                else if (type.Equals(STR_DATETIME, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_FDATETIME, StringComparison.OrdinalIgnoreCase)) para.ParamType = ParamType.DATETIME;

                else if (type.Equals(STR_STRING, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_FSTRING, StringComparison.OrdinalIgnoreCase)) para.ParamType = ParamType.STRING;

                else if (type.Equals(STR_BOOL, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_BOOLEAN, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_FBOOLEAN, StringComparison.OrdinalIgnoreCase))
                    {
                    // Any parsed ValidateSet is replaced by the two PowerShell literals separated
                    // by a newline.
                    para.ParamType = ParamType.BOOL;
                    para.ValidateSet = "$true\n$false";
                    }
                else if (type.Equals(STR_SWITCH, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_FSWITCH, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_PSSWITCH, StringComparison.OrdinalIgnoreCase))
                    {
                    // Same choice list as bool; _FillParam afterwards drops any default of a
                    // switch.
                    para.ParamType = ParamType.SWITCH;
                    para.ValidateSet = "$true\n$false";
                    }
                else if (type.Equals(STR_INT32, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_FINT32, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_UINT32, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_FUINT32, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_INT64, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_FINT64, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_UINT64, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_FUINT64, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_INT16, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_FINT16, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_UINT16, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_FUINT16, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_INT, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_UINT, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_LONG, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_ULONG, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_BYTE, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_SBYTE, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_SHORT, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(STR_USHORT, StringComparison.OrdinalIgnoreCase)
                    )
                    {
                    // Every integer width, including 64-bit and unsigned names, collapses to
                    // INT32; only byte, sbyte and the 16-bit names get a range added below.
                    para.ParamType = ParamType.INT32;

                    // simulate missing entries
                    if (type.Equals(STR_BYTE, StringComparison.OrdinalIgnoreCase)) para.AddValidateRange(0, 255);
                    // Example: sbyte adds -128..127 and byte adds 0..255, while Int32, Int64 and
                    // long add no range here.
                    if (type.Equals(STR_SBYTE, StringComparison.OrdinalIgnoreCase)) para.AddValidateRange(-128, 127);
                    // short, Int16 and System.Int16 add -32768..32767.
                    if (type.Equals(STR_SHORT, StringComparison.OrdinalIgnoreCase) ||
                        type.Equals(STR_INT16, StringComparison.OrdinalIgnoreCase) ||
                        type.Equals(STR_FINT16, StringComparison.OrdinalIgnoreCase)) para.AddValidateRange(-32768, 32767);
                    // ushort, UInt16 and System.UInt16 add 0..65535.
                    if (type.Equals(STR_USHORT, StringComparison.OrdinalIgnoreCase) ||
                        type.Equals(STR_UINT16, StringComparison.OrdinalIgnoreCase) ||
                        type.Equals(STR_FUINT16, StringComparison.OrdinalIgnoreCase)) para.AddValidateRange(0, 65535);
                    }

                else para.ParamType = ParamType.UNKNOWN; // unqualified value types can also be strings without outer quotes
                }
            else para.ParamType = ParamType.UNKNOWN;

            // override if other constraints are in place
            if (!para.IsArray && para.ParamType == ParamType.UNKNOWN)
                {
                // value constraints give a hint that this is an integer not a string
                if (para.HasValidateRange()) para.ParamType = ParamType.INT32;

                // value length constraints give a hint that this is a string
                if (para.HasValidateLength()) para.ParamType = ParamType.STRING;
                }
            }

        /// <summary>
        /// Quotes a default only when DefaultValueRawType is String or System.String and differs
        /// from RawType, ignoring case. With RawType Object, default type String and value abc the
        /// result is 'abc'; with RawType String it stays abc. An empty value or missing default
        /// type returns the value unchanged.
        /// </summary>
        private static String FixDefaultValue(String value, ScriptParameter para)
            {
            if (String.IsNullOrEmpty(value) || String.IsNullOrEmpty(para.DefaultValueRawType)) return value;

            String raw = para.DefaultValueRawType;
            if (raw.Equals(STR_STRING, StringComparison.OrdinalIgnoreCase) ||
                raw.Equals(STR_FSTRING, StringComparison.OrdinalIgnoreCase))
                {
                // The comparison is literal, so default type System.String with RawType String
                // still counts as different and gets quoted.
                if (!raw.Equals(para.RawType, StringComparison.OrdinalIgnoreCase) // type might be revised
                    ) return Quoted(value);
                }

            return value;
            }

        /// <summary>
        /// Values that already start or end with a quote are returned as they are, e.g. "x. A value
        /// containing a single quote is wrapped in double quotes, so it's becomes "it's"; anything
        /// else is wrapped in single quotes, so abc becomes 'abc'.
        /// </summary>
        private static String Quoted(String value)
            {
            if (String.IsNullOrEmpty(value)) return value; // don't quote empty values
            if(value.StartsWith("'") || value.StartsWith("\"") ||
                value.EndsWith("'") || value.EndsWith("\"")) return value; // don't double quote already quoted

            // contains already unbalanced quotes: quote value
            if (value.Contains("'")) return "\"" + value + "\"";

            // normal: quote value
            return "'" + value + "'";
            }



        /// <summary>
        /// Copies trimmed help sections onto the script. Comment takes the full synopsis, or
        /// failing that the description passed through Truncate(200), or failing both an empty
        /// string.
        /// </summary>
        internal static void SetDescriptionFields(ScriptRef script, ParseResult parse)
            {
            script.HelpSynopsis = StrHelper.GetTrimmed(parse.Synopsis);
            script.HelpDescription = StrHelper.GetTrimmed(parse.Description);
            script.HelpNotes = StrHelper.GetTrimmed(parse.Notes);
            script.HelpComponent = StrHelper.GetTrimmed(parse.Component);


            // fill generic comment with code help
            if (!String.IsNullOrEmpty(script.HelpSynopsis)) script.Comment = script.HelpSynopsis;
            else if (!String.IsNullOrEmpty(script.HelpDescription))
                script.Comment = script.HelpDescription.Truncate(200);
            else script.Comment = String.Empty;
            }


        /// <summary>
        /// Add a PSScript-derived instance mirroring the given filesystem file and its code
        /// </summary>
        /// <param name="tgtCtx">entity context to work in</param>
        /// <param name="fi">file system reference (.ps1 or .vbs typically)</param>
        /// <param name="folder">script folder this file belongs to (including path information)</param>
        /// <param name="stats">Statistics container to store gather info</param>
        /// <param name="active">Indicates whether only active script instances should be generated</param>
        /// <param name="isNew">true if the instance has been created</param>
        internal static PSScript GrantScript(EntityContext tgtCtx, FileInfo fi, ScriptFolder folder, Stats stats, bool active, out bool isNew)
            {
            // An out parameter must be assigned before any return, so a passive early exit reports
            // isNew true alongside a null result.
            isNew = true; // default

            // The identity comes from the folder and the file name rather than the full path.
            String GUID = folder.GetScriptGUID(fi.Name);
            String name = folder.GetScriptSpec(fi.Name);
            ScriptProxy proxy = ProxyHelper.FindProxy<ScriptProxy>(tgtCtx, GUID);
            // Passive mode ignores files that have no proxy yet.
            if (!active && null == proxy) return null;


            // has this file been processed before
            PSScript script = _GetScriptRef<PSScript>(tgtCtx, GUID, name);
            // A found instance is updated in place and not published again.
            if (null != script) isNew = false;
            else 
                { script = CreateNewPSScript(tgtCtx, fi.FullName, fi.Name, GUID); stats.NewPSScriptNum++; }
            
            script.DisplayName = fi.Name; // set anyway: filename might have changed
            script.FilePath = fi.FullName;
            script.CallableName = fi.FullName;
            script.FQScriptName = name;

            // derived categories
            String rootfolder = folder.Hierarchy.FirstOrDefault();
            // A root hierarchy folder named Sample, in any case, gives Samples. Failing that, a
            // name ending in .Tests.ps1 gives Pester, and anything else ScriptLibrary; so
            // Sample\x.Tests.ps1 still becomes Samples.
            if (!String.IsNullOrEmpty(rootfolder) && rootfolder.Equals("Sample", StringComparison.OrdinalIgnoreCase)) script.Category = "Samples";
            else if (fi.Name.EndsWith(".Tests.ps1", StringComparison.OrdinalIgnoreCase)) script.Category = "Pester";
            else script.Category = "ScriptLibrary";

            // Recomputed on every pass because FilePath was just reassigned and its extension may
            // differ.
            _GetType(script);


            if (null == proxy)
                {
                // A new script proxy takes its owner from the folder, and its appearance is logged
                // as a warning.
                Int64 owner_ID = folder.GetOwner();
                Log.DALVIREN.WarnFormat("Found new script {0} for owner {1} ({2}).",
                    script.GUID, owner_ID, folder.RootSubfolder);

                proxy = ProxyHelper.CreateProxy<ScriptProxy>(tgtCtx, script.GUID, false, owner_ID);
                stats.NewProxyNum++;
                }

            // connect AFTER GUID is set, CATG is set and owner_ID is set!
            ProxyHelper.ConnectProxy<ScriptProxy>(proxy, script.FQScriptName, script, ScriptRef.SchemaProperties.MyScriptProxy);

            // Only a newly created script is published; its proxy is already connected at this
            // point.
            if (isNew) script.Publish(null, false);

            return script;
            }

        /// <summary>
        /// The identity comes from the parent GUID and the function name, and FQScriptName joins
        /// them with a colon, so parent P and function F give P:F. Proxy handling and publishing
        /// follow GrantScript.
        /// </summary>
        internal static ScriptFunction GrantScriptFunction(EntityContext tgtCtx, ParseResult func, ScriptRef parent, Stats stats, bool active, out bool isNew)
            {
            String GUID = ScriptFolder.CombineToGUID(parent.GUID, func.Name);
            String name = String.Join(":", new String[] { parent.FQScriptName, func.Name });
            // Assigned before the passive early return below, as an out parameter requires.
            isNew = true; // default

            ScriptProxy proxy = ProxyHelper.FindProxy<ScriptProxy>(tgtCtx, GUID);
            if (!active && null == proxy) return null;

            // A found function is reused and isNew becomes false; otherwise a private one is
            // created with its GUID set at once.
            ScriptFunction sf = _GetScriptRef<ScriptFunction>(tgtCtx, GUID, name);
            if (null != sf) isNew = false;
            else
                {
                sf = tgtCtx.CreatePrivateEntity<ScriptFunction>();
                sf.GUID = GUID;
                stats.NewFunctionNum++;
                }

            // The display name pairs the parent's display name with the function name, e.g.
            // a.ps1:Get-X.
            sf.DisplayName = String.Join(":", new String[] { parent.DisplayName, func.Name });
            sf.FilePath = parent.FilePath;
            // The function lives in the parent's file but is called by its bare name.
            sf.CallableName = func.Name;
            sf.FQScriptName = name;

            sf.ParentScript = parent;    
            sf.Category = "ScriptLibrary"; // do not inherit to keep consistent with top-level scripts
            // Category and type are fixed for every function regardless of the parent's values.
            sf.Type = ScriptType.SYS_POSH;

            // ownership & category depend on parent's ownership, GUID must already be set
            if (null == proxy)
                {
                // A new proxy takes the parent's MyOwner_ID, so the parent's owner must already be
                // set.
                proxy = ProxyHelper.CreateProxy<ScriptProxy>(tgtCtx, sf.GUID, false, parent.MyOwner_ID);
                stats.NewProxyNum++;
                } 

            // connect AFTER GUID is set, CATG is set and owner_ID is set!
            ProxyHelper.ConnectProxy<ScriptProxy>(proxy, sf.FQScriptName, sf, ScriptRef.SchemaProperties.MyScriptProxy);

            // publish if new
            // NOTE: no more CreationFinisher required, because parent's (PS-)ScriptProxy will be connected for sure
            sf.ScriptVersion = parent.ScriptVersion;
            // Output types are stored as a comma-joined list, and parameter sets are compiled into
            // LIST_ParameterSets.
            ModelHelper.SetStrCollProp(sf, ScriptRef.SchemaProperties.LIST_OutputTypes, func.OutputTypes, ",");
            sf.CompileToParameterSetString(ScriptRef.SchemaProperties.LIST_ParameterSets, func.ParameterSets);
            // An empty parsed default set leaves any earlier DefaultParamSet in place.
            if (!String.IsNullOrEmpty(func.DefaultParameterSet))
                sf.DefaultParamSet = func.DefaultParameterSet;
            // A successful grant clears any earlier error message.
            sf.RT_ErrorMsg = "";

            SetDescriptionFields(sf, func); // last step!


            // The function inherits the parent's script owner after its proxy is connected.
            sf.SetScriptOwner(parent.GetScriptOwner(), tgtCtx);

            // New functions are published only after all fields, owner included, are set.
            if (isNew) sf.Publish(null, false);
            return sf;
            }


        #endregion

        #region cloning
        /// <summary>
        /// Clones a script and each of its functions into dstctx and returns the number of entities
        /// cloned, counting scripts, functions and parameters. Each copied function is re-parented
        /// to the script copy.
        /// </summary>
        internal static int CloneScriptTree(PSScript script, EntityContext dstctx, bool connect = false, bool active = false)
            {
            int ret = 0;

            PSScript scriptCopy;
            ret += CloneScriptRef<PSScript>(script, dstctx, out scriptCopy, connect, active);
            // If the script itself is not cloned, whether through passive mode without a proxy or
            // a failed CloneFrom, no functions are processed and 0 is returned.
            if (!Log.DALVIREN.DbgAssertFormat(null != scriptCopy, "Failed to clone {0}", script.ToStringD())) return 0;

            // The function list is taken as a snapshot before cloning starts.
            foreach (ScriptFunction scf in script.ScriptFunctions.ToList())
                {
                ScriptFunction scfCopy;
                ret += CloneScriptRef<ScriptFunction>(scf, dstctx, out scfCopy, connect, active);
                // Functions skipped in passive mode leave no copy; the rest point to the new
                // script copy.
                if(null != scfCopy) scfCopy.ParentScript = scriptCopy;
                }

            return ret;
            }

        /// <summary>
        /// Clears proxy, owner and tag references on a clone so it carries no IDs from the source
        /// context.
        /// </summary>
        private static void _CleanRefs(ScriptRef script)
            {
            script.MyScriptProxy_ID = 0;
            script.MyOwner_ID = 0;
            script.RT_OwnerName = String.Empty;
            script.IDLIST_Tags = String.Empty;
            script.RT_LIST_TagNames = String.Empty;
            }

        /// <summary>
        /// With connect set, a proxy is found in dstctx or, in active mode only, created with owner
        /// 0. Passive mode without a proxy returns 0 and leaves clone null. Otherwise the result is
        /// 1 plus the number of parameters cloned.
        /// </summary>
        internal static int CloneScriptRef<EntityType>(EntityType script, EntityContext dstctx, out EntityType clone, 
            bool connect = false, bool active = false)
            where EntityType : ScriptRef
            {
            clone = null;
            ScriptProxy proxy = null;
            if (connect)
                {
                proxy = ProxyHelper.FindProxy<ScriptProxy>(dstctx, script.GUID);
                if (null == proxy)
                    {
                    if (!active) return 0;
                    proxy = ProxyHelper.CreateProxy<ScriptProxy>(dstctx, script.GUID, false, 0);
                    }
                }

            clone = dstctx.CloneFrom<EntityType>(script);
            if (!Log.DALVIREN.DbgAssertFormat(null != clone, "Failed to clone {0}", script.ToStringD())) return 0;

            int ret = 1;
            // Cleaning comes before connecting so it cannot clear what ConnectProxy writes to
            // MyScriptProxy.
            _CleanRefs(clone);
            if(connect) ProxyHelper.ConnectProxy<ScriptProxy>(proxy, clone.FQScriptName, clone, ScriptRef.SchemaProperties.MyScriptProxy);


            // Parameters follow the same proxy rule as the script, but a missing proxy in passive
            // mode skips only that parameter.
            foreach (ScriptParameter para in script.MyScriptParameters)
                {
                ParamProxy paraProxy = null;
                if (connect)
                    {
                    paraProxy = ProxyHelper.FindProxy<ParamProxy>(dstctx, para.GUID);
                    if (null == paraProxy)
                        {
                        if (!active) continue;
                        paraProxy = ProxyHelper.CreateProxy<ParamProxy>(dstctx, para.GUID, false, 0);
                        }
                    }

                // Each parameter copy is attached to the new clone and its proxy ID zeroed before
                // any optional connection.
                ScriptParameter pclone = dstctx.CloneFrom<ScriptParameter>(para);
                if (null != pclone)
                    {
                    // Only parameters whose CloneFrom succeeded are counted.
                    ret++;
                    pclone.MyScriptSpec = clone;
                    pclone.MyParamProxy_ID = 0; // NULL
                    if (connect) ProxyHelper.ConnectProxy<ParamProxy>(paraProxy, pclone.DisplayName, pclone, ScriptParameter.SchemaProperties.MyParamProxy);
                    }


                }
            return ret;
            }
        #endregion

        #region pathway

        /// <summary>
        /// Find instances of given ScriptRef with missing proxy connection
        /// and either connect existing proxy or create a passive new one.
        /// </summary>
        /// <param name="ctx">entity context to work in</param>
        /// <param name="script">PSScript (or subclass) to check</param>
        /// <param name="active">Create new proxy if not existent</param>
        /// <returns>instances missing and processed</returns>
        internal static int ConnectProxies(EntityContext ctx, ScriptRef script, bool active)
            {
            // The return value counts only the script's own connection, 0 or 1; parameter
            // connections are not counted.
            int ret = 0;

            ScriptProxy scriptProxy = script.MyScriptProxy;
            // A script already linked is left alone, but its parameters are still checked.
            if (null == scriptProxy)
                {
                scriptProxy = ProxyHelper.FindProxy<ScriptProxy>(ctx, script.GUID);
                if (null == scriptProxy)
                    {
                    // Passive mode without a script proxy returns before any parameter is
                    // examined.
                    if (!active) return 0;
                    scriptProxy = ProxyHelper.CreateProxy<ScriptProxy>(ctx, script.GUID, false, 0);
                    }

                ProxyHelper.ConnectProxy<ScriptProxy>(scriptProxy, script.FQScriptName, script, ScriptRef.SchemaProperties.MyScriptProxy);
                ret++;
                }

            foreach (ScriptParameter para in script.MyScriptParameters)
                {
                ParamProxy paraProxy = para.MyParamProxy;
                // Parameters that are already linked are skipped.
                if (null == paraProxy)
                    {
                    paraProxy = ProxyHelper.FindProxy<ParamProxy>(ctx, para.GUID);
                    if (null == paraProxy)
                        {
                        // Passive mode without a ParamProxy skips just this parameter.
                        if (!active) continue;
                        paraProxy = ProxyHelper.CreateProxy<ParamProxy>(ctx, para.GUID, false, 0);
                        }

                    ProxyHelper.ConnectProxy<ParamProxy>(paraProxy, para.DisplayName, para, ScriptParameter.SchemaProperties.MyParamProxy);
                    }
                }
            

            return ret;
            }




        /// <summary>
        /// Appends .xml to the module name under the folder, so C:\cache and Az give
        /// C:\cache\Az.xml. An empty name returns an empty string, as does a failing Path.Combine,
        /// whose exception is logged.
        /// </summary>
        public static String GetModuleCacheName(String modulesfolder, String modulename)
            {
            try
                {
                if (!String.IsNullOrEmpty(modulename))
                    {
                    return (Path.Combine(modulesfolder, modulename + ".xml"));
                    }
                }
            catch (Exception e) 
                { Log.DALVIREN.ErrorFormat(e, "Module '{0}': Error combining module name to base path '{1}'", modulename, modulesfolder); }
            return "";
            }

        /// <summary>
        /// Determine module "unique" name part
        /// </summary>
        /// <param name="modulespec">module name or path</param>
        /// <returns>export base name</returns>
        public static String GetModuleName(String modulespec)
            {
            // A blank spec gives an empty string. Otherwise the trimmed spec is reduced to its
            // last path segment, so C:\Mods\Az.Accounts gives Az.Accounts; if that fails the
            // trimmed spec is logged and returned.
            if (String.IsNullOrWhiteSpace(modulespec)) return ""; // empty
            
            String module = modulespec.Trim();
            try
                {
                module = Path.GetFileName(module);
                }
            catch (Exception e)
                {
                Log.DALVIREN.ErrorFormat(e, "Error getting module name for '{0}' - use as-is.", module);
                }

            return module;
            }


        /// <summary>
        /// Builds a plain ScriptRef copied from a raw module function under the same GUID. An
        /// existing instance with that GUID only triggers a debug message, and a new one is still
        /// created.
        /// </summary>
        internal static ScriptRef FromRawModuleFunction(EntityContext tgtCtx, ScriptRef func, String modulename, Stats stats, bool active)
            {
            ScriptProxy proxy = ProxyHelper.FindProxy<ScriptProxy>(tgtCtx, func.GUID);
            if (!active && null == proxy) return null;

            ScriptRef sf = _GetScriptRef(tgtCtx, func.GUID);
            if (null != sf)
                {
                String prevFile = sf.FilePath;
                // The existing instance's file path is included in the message, but nothing is
                // done with that instance.
                Log.DALVIREN.DbgAssertFormat("Module {0}: Function {1} does already exist?! {2}", modulename, func.GUID, prevFile);
                }

            // create a new one from the scratch
            sf = tgtCtx.CreatePrivateEntity<ScriptRef>();
            sf.GUID = func.GUID;
            stats.NewCmdletNum++;
            sf.DisplayName = func.DisplayName;
            // Falls back to FQScriptName when the raw function has no CallableName.
            sf.CallableName = (!String.IsNullOrEmpty(func.CallableName)) ? func.CallableName : func.FQScriptName;
            sf.FQScriptName = func.FQScriptName;
            sf.Category = func.Category;
            sf.Type = ScriptType.SYS_POSH;
            sf.Comment = func.Comment;
            if (null == proxy)
                {
                // A new cmdlet proxy gets owner 0.
                proxy = ProxyHelper.CreateProxy<ScriptProxy>(tgtCtx, sf.GUID, false, 0);
                stats.NewProxyNum++;
                }

            // IMPORTANT: connect/publish AFTER GUID is set!
            ProxyHelper.ConnectProxy<ScriptProxy>(proxy, sf.FQScriptName, sf, ScriptRef.SchemaProperties.MyScriptProxy);
            // Identity fields and the proxy link are set before publishing, and the remaining
            // fields are filled afterwards.
            sf.Publish(null, false);

            sf.FilePath = func.FilePath;
            sf.ScriptVersion = func.ScriptVersion;
            sf.LIST_OutputTypes = func.LIST_OutputTypes;
            sf.LIST_ParameterSets = func.LIST_ParameterSets;
            sf.DefaultParamSet = func.DefaultParamSet;

            return sf;
            }

        /// <summary>
        /// A new parameter is always created, even when it is not connected. In active mode without
        /// a proxy it is created and published without any connection.
        /// </summary>
        internal static ScriptParameter FromRawParam(EntityContext tgtCtx, ScriptRef script, ScriptParameter rawSource, Stats stats, bool active)
            {
            ParamProxy proxy = ProxyHelper.FindProxy<ParamProxy>(tgtCtx, rawSource.GUID);
            if (!active && null == proxy) return null;

            // create a new one from the scratch
            ScriptParameter para = tgtCtx.CreatePrivateEntity<ScriptParameter>();
            // Counted as soon as the entity exists, before it is filled.
            stats.NewCParamNum++;
            para.SetMyScriptSpec(script);
            para.GUID = rawSource.GUID;
    
            // Type derivation and the password flag follow the analyzed path. The default clearing
            // for password, date and switch types is not applied here, so the raw default is kept.
            _FillParam(para, rawSource);
            SetParamType(para);

            // help overriding raw type Password
            if (para.ParamType == ParamType.PWD)
                para.AddDALVIRENDisplayFlag(DALVIRENDisplayAttributes.Password);

            if (null != proxy)
                {
                ProxyHelper.ConnectProxy<ParamProxy>(proxy, para.DisplayName, para, ScriptParameter.SchemaProperties.MyParamProxy);
                }
            // Published whether or not a proxy was connected.
            para.Publish(null, false);


            return para;
            }

        /// <summary>
        /// Creates and publishes a plain ScriptRef for one function parsed from a module, without
        /// any proxy. It then creates one parameter per analyzed parameter, counting each in
        /// NewCParamNum.
        /// </summary>
        public static ScriptRef CreateRawModuleFunction(EntityContext tgtCtx, Stats stats, 
            String modulename, ParseResult result)
            {
            // create a new one from the scratch
            ScriptRef sf = tgtCtx.CreatePrivateEntity<ScriptRef>();
            // The GUID combines the module name and the function name, so re-running this for the
            // same module yields the same GUID.
            sf.GUID = ScriptFolder.CombineToGUID(modulename, result.Name);
            sf.DisplayName = result.Name;
            // The callable and qualified names are module\function, e.g. Mod\Get-Thing; the @
            // before modulename changes nothing.
            sf.CallableName = @modulename + @"\" + result.Name;
            sf.FQScriptName = @modulename + @"\" + result.Name;
            sf.Category = modulename;
            sf.Type = ScriptType.SYS_POSH;
            // Published right after the identity fields; the file, version, output types and sets
            // below are set on the published entity.
            sf.Publish(null, false);
            stats.NewCmdletNum++;

            sf.FilePath = result.FilePath;
            sf.ScriptVersion = result.Version;
            ModelHelper.SetStrCollProp(sf, ScriptRef.SchemaProperties.LIST_OutputTypes, result.OutputTypes, ",");
            sf.CompileToParameterSetString(ScriptRef.SchemaProperties.LIST_ParameterSets, result.ParameterSets);
            if (!String.IsNullOrEmpty(result.DefaultParameterSet))
                sf.DefaultParamSet = result.DefaultParameterSet;
            // Tags and error message are reset to empty for the new cmdlet.
            sf.IDLIST_Tags = "";
            sf.RT_ErrorMsg = "";

            SetDescriptionFields(sf, result);

            // Parameters are created in the enumeration order of the parsed dictionary's values.
            foreach (AnalyzedParameter item in result.Parameters.Values)
                { CreateRawModuleParameter(tgtCtx, sf, item); stats.NewCParamNum++; }

            return sf;
            }

        /// <summary>
        /// Drops a leading dollar from every parameter name regardless of script type, stores $name
        /// as display name, and publishes at once. No ParamType derivation and no proxy connection
        /// take place here.
        /// </summary>
        internal static ScriptParameter CreateRawModuleParameter(EntityContext tgtCtx, ScriptRef script, AnalyzedParameter item)
            {
            String name = item.ParameterName;
            if (name.StartsWith("$", StringComparison.Ordinal))
                name = name.Substring(1); // drop preceeding dollar

            String GUID = ScriptFolder.CombineParamGUID(script.GUID, name);
            ScriptParameter para = tgtCtx.CreatePrivateEntity<ScriptParameter>();
            para.SetMyScriptSpec(script);
            para.GUID = GUID;

            _FillParam(para, name, "$" + name, item);

            para.Publish(null, false);

            return para;
            }
        #endregion
        }

    }
