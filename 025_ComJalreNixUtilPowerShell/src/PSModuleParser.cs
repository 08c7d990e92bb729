/*
 * Imports a PowerShell module into a private PowerShell instance and turns each exported function
 * and cmdlet into a ParseResult with its parameters, parameter sets, validation rules, source
 * path, version and help text. AnalyzeModule drives everything: it clears the reused instance,
 * runs Import-Module, falls back to Get-Command when the import returns nothing, and sends each
 * command to the function or cmdlet analyzer. Functions with a script block are parsed from their
 * AST first, and other commands are built from ParameterMetadata attributes. Every result then
 * passes through parameter-set normalization before it is returned.
 */
namespace Com.JalreNix.Util.PowerShell
{
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using System.Management.Automation;
   using Logging;
   using static ScriptParser;
   using Util;

   public class PSModuleParser : IDisposable
   {
      /// <summary>
      /// The one PowerShell instance reused by every AnalyzeModule call; Dispose sets it to null,
      /// so AnalyzeModule must not be called after Dispose or Close.
      /// </summary>
      private System.Management.Automation.PowerShell _PS;

      public PSModuleParser()
      {
         this._PS = System.Management.Automation.PowerShell.Create();
      }

      public void Close()
      {
         this.Dispose();
      }

      public void Dispose()
      {
         this.Dispose(true);
         GC.SuppressFinalize(this);
      }

      /// <summary>
      /// Repeated calls are harmless because the field is null-checked and then cleared.
      /// </summary>
      protected virtual void Dispose(bool disposing)
      {
         if (disposing)
         {
            if (null != this._PS)
            {
               this._PS.Dispose();
            }
            this._PS = null;
         }
      }

      /// <summary>
      /// modulename is used only in log text, while modulespec is what Import-Module and
      /// Get-Command receive; any exception is logged and rethrown, so callers get either the full
      /// list or an exception.
      /// </summary>
      public List<ParseResult> AnalyzeModule(string modulename, string modulespec)
      {
         // Started here so that _LogErrors can report how long the import took.
         ASRuntime start = new ASRuntime();
         var analyzed = new List<ParseResult>();
         var analyzed_names = new List<string>();
         Log.Util.InfoFormat("Analyzing module: {0} ({1})...", modulename, modulespec);

         try
         {
            // The instance keeps commands and stream records from earlier calls, so without these
            // clears the previous module's statements would run again and its errors would be
            // counted against this module.
            this._PS.Commands.Clear();
            this._PS.Streams.Error.Clear();
            this._PS.Streams.Warning.Clear();
            var cmds = new List<CommandInfo>();

            // PassThru makes Import-Module emit PSModuleInfo objects, which _AddCommandInfos
            // expands into exported functions and cmdlets; Force reloads a module that is already
            // imported.
            this._PS.AddStatement().AddCommand("Import-Module").AddParameter("Name", modulespec).AddParameter("PassThru").AddParameter("Force").AddParameter("Verbose");
            var res = this._PS.Invoke();

            if (res.Count > 0)
            {
               _AddCommandInfos(cmds, res);
               // Warnings take precedence in _LogErrors: if any warning was written, errors are
               // not examined and nothing is thrown.
               _LogErrors(modulespec, this._PS.Streams.Error, this._PS.Streams.Warning, start);
            }
            else
            {
               // Commands are not cleared first, so this Invoke runs the Import-Module statement
               // again, followed by Get-Command, and both outputs go to _AddCommandInfos.
               this._PS.AddStatement().AddCommand("Get-Command").AddParameter("Module", modulespec).AddParameter("CommandType", "Cmdlet,Function").AddParameter("ListImported");
               res = this._PS.Invoke();
               _AddCommandInfos(cmds, res);
               _LogErrors(modulespec, this._PS.Streams.Error, this._PS.Streams.Warning, start);
            }

            foreach (var cmdinfo in cmds)
            {
               ParseResult cmdanalyzed = null;
               // Collects set names case-insensitively from the parameter metadata and the default
               // set; __AllParameterSets is never added.
               var paramsets = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
               if (cmdinfo is FunctionInfo)
               {
                  cmdanalyzed = _AnalyzeCommand(cmdinfo as FunctionInfo, paramsets);
               }
               else if (cmdinfo is CmdletInfo)
               {
                  cmdanalyzed = _AnalyzeCommand(cmdinfo as CmdletInfo, paramsets);
               }

               // Any CommandInfo that is neither a FunctionInfo nor a CmdletInfo leaves
               // cmdanalyzed null and is skipped.
               if (null != cmdanalyzed)
               {
                  if (paramsets.Count > 0)
                  {
                     cmdanalyzed.ParameterSets.AddRange(paramsets);
                  }

                  _NormalizeParamSets(cmdanalyzed);

                  analyzed.Add(cmdanalyzed);
                  analyzed_names.Add(cmdanalyzed.Name);
               }
            }

            if (analyzed_names.Count > 0)
            {
               Log.Util.InfoFormat("...found {0} functions/cmdlets: {1}.", analyzed_names.Count, string.Join(", ", analyzed_names));
            }
         }
         catch (Exception ex)
         {
            Log.Util.ErrorFormat(ex, "Error importing module '{0}'.", modulespec);
            throw;
         }

         return analyzed;
      }

      /// <summary>
      /// An empty list means "all sets" after this runs. Example: with sets A and B, a parameter
      /// declared mandatory in both has MandatoryForParamSets {A,B}, which matches ForParameterSets
      /// {A,B} and is cleared; ForParameterSets then matches the command's 2 sets and is cleared
      /// too. A command with a single named set has that set dropped, so it is treated like a
      /// command with none.
      /// </summary>
      private static void _NormalizeParamSets(ParseResult result)
      {
         if (1 == result.ParameterSets.Count)
         {
            Log.DALVIREN.WarnFormat("{0}: Ignoring unexpected single ParameterSet: {1}", result.Name, string.Join(",", result.ParameterSets));
            result.ParameterSets.Clear();
         }
         else if (result.ParameterSets.Count > 1)
         {
            foreach (var param in result.Parameters.Values)
            {
               // If a parameter is mandatory in every set it belongs to, the per-set list is
               // redundant with Mandatory.
               if (param.MandatoryForParamSets.Count > 0) 
               {
                  if (param.MandatoryForParamSets.Count == param.ForParameterSets.Count) 
                  {
                     param.MandatoryForParamSets.Clear();
                  }
               }
               if (param.ForParameterSets.Count > 0)
               {
                  if (param.ForParameterSets.Count == result.ParameterSets.Count)
                  {
                     param.ForParameterSets.Clear();
                  }
               }
            }
         }
      }

      /// <summary>
      /// Appends commands from the invoke results and returns how many were added. A PSModuleInfo
      /// contributes its exported functions and then its cmdlets; a plain CommandInfo, as
      /// Get-Command returns, is added directly. Example: one module exporting 3 functions and 2
      /// cmdlets adds 5.
      /// </summary>
      private static int _AddCommandInfos(List<CommandInfo> cmdinfo, System.Collections.ObjectModel.Collection<PSObject> res)
      {
         int add = cmdinfo.Count;

         foreach (var r in res)
         {
            var mod = (r.BaseObject as PSModuleInfo);
            if (null != mod)
            {
               cmdinfo.AddRange(mod.ExportedFunctions.Values);
               cmdinfo.AddRange(mod.ExportedCmdlets.Values);
            }

            var ci = (r.BaseObject as CommandInfo);
            if (null != ci)
            {
               cmdinfo.Add(ci);
            }
         }

         return cmdinfo.Count - add;
      }

      /// <summary>
      /// Warnings are only logged. Errors are logged one by one, with activity, category and script
      /// stack trace, and then an exception is thrown that stops AnalyzeModule.
      /// </summary>
      private static void _LogErrors(string modulespec, PSDataCollection<ErrorRecord> errs, PSDataCollection<WarningRecord> warns, ASRuntime start)
      {
         if (null != warns && warns.Count > 0)
         {
            Log.Util.WarnFormat("{0} warnings from Import-Module '{1}': ({2})", warns.Count, modulespec, start.Elapsed);
            foreach (var warn in warns)
            {
               Log.JobO.Warn(warn.ToString());
            }
         }
         else if (null != errs && errs.Count > 0)
         {
            Log.Util.WarnFormat("{0} errors from Import-Module '{1}': ({2})", errs.Count, modulespec, start.Elapsed);
            var firsterr = "";
            foreach (var err in errs)
            {
               ErrorCategoryInfo errinfo = err.CategoryInfo;
               string stack = err.ScriptStackTrace;
               // Overwritten on each pass, so after the loop it holds the text of the last error
               // record, which goes into the thrown message.
               firsterr = err.ToString();
               if ((null != errinfo) && !string.IsNullOrEmpty(errinfo.Activity))
               {
                  firsterr = string.Format("{0}: {1} ({2})", errinfo.Activity, firsterr, errinfo.ToString());
               }
               Log.Util.Error(firsterr);
               if (null != stack)
               {
                  Log.Util.Error(stack);
               }
            }

            throw new Exception(string.Format("Importing module '{0}' failed ({1} errors): {2}", modulespec, errs.Count, firsterr));
         }
      }

      /// <summary>
      /// The AST parser is tried first; metadata is used only when there is no script block or the
      /// parser returns null. In that fallback path CmdletBinding decides whether common parameters
      /// are skipped, since only advanced functions receive them.
      /// </summary>
      private static ParseResult _AnalyzeCommand(FunctionInfo func, HashSet<string> paramSets)
      {
         var name = func.Name;
         ParseResult res = null;

         if (null != func.ScriptBlock)
         {
            res = PSScriptParser.AnalyzeAst(func.ScriptBlock.Ast, name);
         }

         if (null == res)
         {
            res = _AnalyzeParams(func.Parameters, name, paramSets, func.CmdletBinding);
         }

         // Adding the default set here means a command whose only named set is its default still
         // gets a set list, which normalization then clears as a single set.
         if (!string.IsNullOrEmpty(func.DefaultParameterSet))
         {
            res.DefaultParameterSet = func.DefaultParameterSet;
            _AddParamSet(paramSets, res.DefaultParameterSet);
         }

         var module = func.Module;
         if (null != module)
         {
            _AnalyzeModuleInfo(res, module);
         }
         // The function's Description fills Description and Synopsis only where the AST analysis
         // left them empty.
         _SetCommandValues(func, res, func.Description);
         return res;
      }

      /// <summary>
      /// Cmdlets always carry the common parameters, so they are always skipped, and no AST is
      /// available.
      /// </summary>
      private static ParseResult _AnalyzeCommand(CmdletInfo cmd, HashSet<string> paramSets)
      {
         var name = cmd.Name;
         ParseResult res = _AnalyzeParams(cmd.Parameters, name, paramSets, true);

         if (!string.IsNullOrEmpty(cmd.DefaultParameterSet))
         {
            res.DefaultParameterSet = cmd.DefaultParameterSet;
            _AddParamSet(paramSets, res.DefaultParameterSet);
         }

         var snapin = cmd.PSSnapIn;
         var module = cmd.Module;
         // Module information wins over snap-in information when both are present.
         if (null != module)
         {
            _AnalyzeModuleInfo(res, module);
         }
         else if (null != snapin)
         {
            _AnalyzeSnapinInfo(res, snapin);
         }
         _SetCommandValues(cmd, res);
         return res;
      }

      private static void _AnalyzeModuleInfo(ParseResult res, PSModuleInfo module)
      {
         if (!string.IsNullOrEmpty(module.Path))
         {
            res.FilePath = module.Path;
         }
         if (null != module.Version)
         {
            // Example: module "Tools" with version 1.2.0 gives "[Tools]1.2.0".
            res.Version = string.Format("[{0}]{1}", module.Name, module.Version.ToString());
         }
      }

      private static void _AnalyzeSnapinInfo(ParseResult res, PSSnapInInfo snapin)
      {
         if (!string.IsNullOrEmpty(snapin.AssemblyName))
         {
            res.FilePath = snapin.AssemblyName;
         }
         if (null != snapin.Version)
         {
            res.Version = string.Format("[{0}]{1}", snapin.Name, snapin.Version.ToString());
         }
      }

      /// <summary>
      /// Fills only empty fields, so values taken from the AST are kept. A non-empty desc is tried
      /// first, then Definition as a Description fallback, and output type names are appended after
      /// any existing ones.
      /// </summary>
      private static void _SetCommandValues(CommandInfo cmd, ParseResult res, string desc = "")
      {
         if (!string.IsNullOrEmpty(desc))
         {
            if (string.IsNullOrEmpty(res.Description))
            {
               res.Description = desc;
            }
            if (string.IsNullOrEmpty(res.Synopsis))
            {
               res.Synopsis = desc;
            }
         }
         if (string.IsNullOrEmpty(res.Description) && !string.IsNullOrEmpty(cmd.Definition))
         {
            res.Description = cmd.Definition;
         }
         if ((null != cmd.OutputType) && (cmd.OutputType.Count > 0))
         {
            res.OutputTypes.AddRange(cmd.OutputType.Select(t => t.Name));
         }
      }

      /// <summary>
      /// Builds a ParseResult from runtime metadata alone. Set names seen on each parameter are
      /// recorded in paramSets, and dynamic parameters are kept but logged as warnings.
      /// </summary>
      private static ParseResult _AnalyzeParams(IDictionary<string, ParameterMetadata> parms, string name, HashSet<string> paramSets, bool skipCmdletBindingParams)
      {
         var res = new ParseResult(name);

         foreach (var p in parms.Values)
         {
            if (skipCmdletBindingParams && _IsCmdletBindingParam(p.Name))
            {
               Log.Util.DebugFormat("Ignoring CmdletBinding parameter {0} for command {1}.", p.Name, res.Name);
               continue;
            }
            foreach (var set in p.ParameterSets.Keys)
            {
               _AddParamSet(paramSets, set);
            }
            if (p.IsDynamic)
            {
               Log.Util.WarnFormat("Found dynamic parameter {0}.{1}", res.Name, p.Name);
            }
            var psp = _AnalyzeParameter(p);
            res.Parameters.Add(psp.ParameterName, psp);
         }

         // Runs after all parameters are added, so ordering sees the complete dictionary.
         PSScriptParser.SetParamOrder(res);

         return res;
      }

      /// <summary>
      /// Returns true whenever the name is not __AllParameterSets, including when it was already
      /// present.
      /// </summary>
      private static bool _AddParamSet(HashSet<string> paramSets, string paramSet)
      {
         if (!paramSet.Equals("__AllParameterSets", StringComparison.OrdinalIgnoreCase))
         {
            paramSets.Add(paramSet);
            return true;
         }

         return false;
      }

      /// <summary>
      /// Case-insensitive match against the common parameter names that CmdletBinding adds to every
      /// cmdlet and advanced function.
      /// </summary>
      private static bool _IsCmdletBindingParam(string name)
      {
         if (name.Equals("Debug", System.StringComparison.OrdinalIgnoreCase) ||
             name.Equals("Verbose", System.StringComparison.OrdinalIgnoreCase) ||
             name.Equals("ErrorAction", System.StringComparison.OrdinalIgnoreCase) ||
             name.Equals("WarningAction", System.StringComparison.OrdinalIgnoreCase) ||
             name.Equals("InformationAction", System.StringComparison.OrdinalIgnoreCase) ||
             name.Equals("ErrorVariable", System.StringComparison.OrdinalIgnoreCase) ||
             name.Equals("WarningVariable", System.StringComparison.OrdinalIgnoreCase) ||
             name.Equals("InformationVariable", System.StringComparison.OrdinalIgnoreCase) ||
             name.Equals("OutVariable", System.StringComparison.OrdinalIgnoreCase) ||
             name.Equals("OutBuffer", System.StringComparison.OrdinalIgnoreCase) ||
             name.Equals("PipelineVariable", System.StringComparison.OrdinalIgnoreCase) ||
             name.Equals("Confirm", System.StringComparison.OrdinalIgnoreCase))
         {
            return true;
         }

         return false;
      }

      private static AnalyzedParameter _AnalyzeParameter(ParameterMetadata param)
      {
         // An Order of -1 stays in place when no ParameterAttribute gives a non-negative Position.
         var psParam = new AnalyzedParameter("", "", -1, "");

         psParam.ParameterName = param.Name;
         psParam.Type = param.ParameterType.Name;

         // Each attribute is applied in turn, so a parameter with several ParameterAttributes, one
         // per set, builds up its set lists across them.
         foreach (var attr in param.Attributes)
         {
            var typeId = attr.TypeId;

            if (attr is ParameterAttribute)
            {
               _AnalyzeParamParameter(psParam, attr as ParameterAttribute);
            }
            else if (attr is ValidateSetAttribute)
            {
               _AnalyzeParamValidateSet(psParam, attr as ValidateSetAttribute);
            }
            else if (attr is ValidatePatternAttribute)
            {
               _AnalyzeParamValidatePattern(psParam, attr as ValidatePatternAttribute);
            }
            else if (attr is ValidateRangeAttribute)
            {
               _AnalyzeParamValidateRange(psParam, attr as ValidateRangeAttribute);
            }
            else if  (attr is ValidateLengthAttribute)
            {
               _AnalyzeParamValidateLength(psParam, attr as ValidateLengthAttribute);
            }
            else if  (attr is ValidateNotNullOrEmptyAttribute)
            {
               _AnalyzeParamValidateNotNull(psParam, attr);
            }
            else if  (attr is ValidateNotNullAttribute)
            {
               _AnalyzeParamValidateNotNull(psParam, attr);
            }
            else if (attr is CredentialAttribute)
            {
               // Type was already set from ParameterType.Name, so this only fills in when that
               // name is empty.
               if (string.IsNullOrEmpty(psParam.Type))
               {
                  psParam.Type = typeof(PSCredential).Name;
               }
            }
         }

         return psParam;
      }

      /// <summary>
      /// Mandatory only ever changes from false to true, so a parameter that is mandatory in any
      /// set is marked mandatory overall. Negative positions, the non-positional default, leave
      /// Order alone.
      /// </summary>
      private static void _AnalyzeParamParameter(AnalyzedParameter psParam, ParameterAttribute parameterAttribute)
      {
         if (!string.IsNullOrEmpty(parameterAttribute.HelpMessage))
         {
            psParam.Description = parameterAttribute.HelpMessage;
         }
         if (0 <= parameterAttribute.Position)
         {
            psParam.Order = parameterAttribute.Position;
         }
         if (parameterAttribute.Mandatory)
         {
            psParam.Mandatory = true;
         }
         if (!string.IsNullOrEmpty(parameterAttribute.ParameterSetName) && 
             !parameterAttribute.ParameterSetName.Equals("__AllParameterSets", System.StringComparison.OrdinalIgnoreCase))
         {
            psParam.ForParameterSets.Add(parameterAttribute.ParameterSetName);
            if (parameterAttribute.Mandatory)
            {
               psParam.MandatoryForParamSets.Add(parameterAttribute.ParameterSetName);
            }
         }
      }

      /// <summary>
      /// Marks the parameter as mandatory in every set by emptying the per-set list; a
      /// ParameterAttribute handled later in the attribute loop can add sets to that list again.
      /// </summary>
      private static void _AnalyzeParamValidateNotNull(AnalyzedParameter psParam, Attribute attribute)
      {
         psParam.MandatoryForParamSets.Clear();
         psParam.Mandatory = true;
      }

      private static void _AnalyzeParamValidateSet(AnalyzedParameter psParam, ValidateSetAttribute validateSetAttribute)
      {
         var validSet = validateSetAttribute.ValidValues;
         psParam.SetValidateSet(validSet);
         psParam.ValidateIgnoreCase = validateSetAttribute.IgnoreCase;
      }

      private static void _AnalyzeParamValidatePattern(AnalyzedParameter psParam, ValidatePatternAttribute validatePatternAttribute)
      {
         if (!string.IsNullOrEmpty(validatePatternAttribute.RegexPattern))
         {
            psParam.ValidatePattern = validatePatternAttribute.RegexPattern;
            try
            {
               // RegexOptions is stored as its integer flag value.
               psParam.ValidatePatternOptions = (int)validatePatternAttribute.Options;
            }
            catch (Exception e)
            {
               Log.Util.ErrorFormat(e, "Ignoring ValidatePatternAttribute.Options '{0}' for parameter '{1}'", validatePatternAttribute.Options, psParam.ParameterName);
            }
         }
      }

      private static void _AnalyzeParamValidateRange(AnalyzedParameter psParam, ValidateRangeAttribute validateRangeAttribute)
      {
         try
         {
            // MinRange and MaxRange are objects; the explicit int cast succeeds only for a boxed
            // int, and anything else throws, so that range is logged and skipped. A range of [0,
            // 0] is treated as no range.
            int min = (int)validateRangeAttribute.MinRange;
            int max = (int)validateRangeAttribute.MaxRange;
            if (0 != min || 0 != max)
            {
               psParam.AddValidateRange(min, max);
            }
         }
         catch (Exception e)
         {
            Log.Util.ErrorFormat(e, "Ignoring ValidateRangeAttribute '[{0}, {1}]' for parameter '{2}'", 
               validateRangeAttribute.MinRange, validateRangeAttribute.MaxRange, psParam.ParameterName);
         }
      }

      private static void _AnalyzeParamValidateLength(AnalyzedParameter psParam, ValidateLengthAttribute validateLengthAttribute)
      {
         // Both bounds are copied as given, with no check that min does not exceed max.
         psParam.ValidateLengthMin = validateLengthAttribute.MinLength;
         psParam.ValidateLengthMax = validateLengthAttribute.MaxLength;
      }
   }
}
