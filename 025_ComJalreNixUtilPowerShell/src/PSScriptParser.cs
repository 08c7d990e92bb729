/*
 * Turns PowerShell scripts, from a file or a string, into ParseResult objects describing their
 * parameters, parameter sets, output types, required PowerShell version and comment-based help.
 * Text is first parsed by the PowerShell language Parser, and its parse errors are checked against
 * the script's #Requires version. The syntax tree is then walked from the param block, or from
 * each top-level function, down through every parameter and its attributes to single argument
 * expressions. A case-insensitive set of parameter-set names is filled along the way and copied
 * into the result at the end. Comment help is applied last, so it can only fill parameter
 * descriptions the attributes left empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Management.Automation.Language;
using System.IO;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.Util.PowerShell
{
/// <summary>
/// Each public entry point parses its input and then builds a fresh ParseResult, so one instance
/// can analyze many scripts one after another.
/// </summary>
public class PSScriptParser : ScriptParser {

    public PSScriptParser() {

    }

    /// <summary>
    /// Parses a powershell script file to a ParseResult structure
    /// </summary>
    /// <param name="fileName">The powershell script file to be parsed</param>
    /// <returns>ParseResult structure with all parsed infos</returns>
    public override ParseResult AnalyzeScriptFile(string fileName) {

        // A missing file makes ParseFile return null, and AnalyzeParamBlock then yields an empty
        // ParseResult with no parameters, not an exception.
        try {
            var ast = ParseFile(fileName);
            var psValues = AnalyzeParamBlock(ast);
            // The version comes from the script's #Requires -Version statement; when there is
            // none, the result's RequiredPSVersion is left unchanged.
            var reqPSVersion = PSScriptParser.GetRequiredPSVersion(ast);
            if (reqPSVersion != null) {
                psValues.RequiredPSVersion = reqPSVersion;
            }
            // A script counts as a function script when it has no param, begin or process block
            // and at least one top-level function definition (see _isFunctionScript).
            if (_isFunctionScript(ast)) {
                psValues.IsFunctionScript = true;
            }
            // FilePath is set only here, after a successful analysis; any failure above is logged
            // with the file name and rethrown unchanged.
            psValues.FilePath = fileName;
            return psValues;
        }
        catch (Exception ex) {
            Log.Util.ErrorFormat(ex, "Error parsing script file '{0}'.", fileName);
            throw;
        }
    }


    /// <summary>
    /// Parses a powershell script file containing function definitions
    /// </summary>
    /// <param name="fileName">The powershell script file to be parsed</param>
    /// <returns>One ParseResult per function in the script</returns>
    public List<ParseResult> AnalyzeFunctionScript(string fileName) {

        // Treats each top-level function in the script's end block as its own command and returns
        // one ParseResult per function, named after that function.
        ASRuntime aSRuntime = new ASRuntime();
        var results = new List<ParseResult>();
        var paramSetNames = new List<string>();

        Log.Util.InfoFormat("Analyzing function script: {0}...", fileName);
        try {
            ScriptBlockAst ast = ParseFile(fileName);
            // When the file is missing or has no end-block statements, the empty list is returned.
            if (ast != null && ast.EndBlock != null && ast.EndBlock.Statements != null) {

                // The script-level #Requires version applies to every function found in it.
                var reqPSVersion = PSScriptParser.GetRequiredPSVersion(ast);
                var ignored = 0;
                // Only direct statements of the end block are examined; functions nested inside
                // other statements are not found, and each other non-null statement is only
                // counted for the warning.
                foreach (var statement in ast.EndBlock.Statements) {
                    var funcStatement = statement as FunctionDefinitionAst;
                    if (funcStatement == null) {
                        if (statement != null)
                            ignored++;
                        continue;
                    }
                    // The function name is passed as the ParseResult name, so callers can tell the
                    // results apart.
                    var psValues = AnalyzeFunction(funcStatement, funcStatement.Name);
                    if (psValues != null) {
                        psValues.RequiredPSVersion = reqPSVersion;
                        results.Add(psValues);
                        paramSetNames.Add(psValues.Name);
                    }
                }
                if (ignored > 0) {
                    Log.Util.WarnFormat("...ignoring {0} non-function statements...", ignored);
                }
                if (paramSetNames.Count > 0) {
                    Log.Util.InfoFormat("...found {0} functions/cmdlets: {1}.", paramSetNames.Count, string.Join(", ", paramSetNames));
                }
            }
            return results;
        }
        catch (Exception ex) {
            Log.Util.ErrorFormat(ex, "Error parsing script file '{0}'.", fileName);
            throw;
        }
    }

    /// <summary>
    /// Parses a powershell script block to a ParseResult structure
    /// </summary>
    /// <param name="scriptBlock">The powershell script block to be parsed</param>
    /// <returns>ParseResult structure with all parsed infos</returns>
    public override ParseResult AnalyzeScriptString(string scriptBlock) {

        try {
            // ParseInput has no required version to pass on, so any parse error other than
            // TypeNotFound makes LogParseErrors throw.
            ScriptBlockAst ast = PSScriptParser.ParseInput(scriptBlock);
            return AnalyzeParamBlock(ast);
        }
        catch (Exception ex) {
            // Only the first 20 characters of the script block are logged, to keep the message
            // short; shorter blocks are logged whole.
            Log.Util.ErrorFormat(ex, "Error parsing script block '{0}'.", (scriptBlock.Length > 20 ? scriptBlock.Substring(0, 20) : scriptBlock));
            throw;
        }
    }

    /// <summary>
    /// Returns null, not an exception, when the file does not exist; callers rely on that null to
    /// produce empty results.
    /// </summary>
    private static ScriptBlockAst ParseFile(string scriptFile) {
        if (File.Exists(scriptFile)) {
            Token[] tokens = null;
            ParseError[] parseErrors = null;
            ScriptBlockAst ast = Parser.ParseFile(scriptFile, out tokens, out parseErrors);
            // The version is read from the tree just built, so the error check below can accept
            // scripts that declare PowerShell 6 or newer.
            var reqVersion = GetRequiredPSVersion(ast);
            LogParseErrors(parseErrors, scriptFile, reqVersion);
            return ast;
        }
        return null;
    }

    private static ScriptBlockAst ParseInput(string scriptBlock) {
        Token[] tokens = null;
        ParseError[] parseErrors = null;
        ScriptBlockAst ast = Parser.ParseInput(scriptBlock, out tokens, out parseErrors);
        LogParseErrors(parseErrors);
        return ast;
    }

    /// <summary>
    /// With no required version, or one below 6, the first error that is not TypeNotFound is thrown
    /// with its id, start line and message; TypeNotFound is accepted because type casts can fail to
    /// resolve there. For version 6 or newer nothing is thrown. In either case, when nothing is
    /// thrown, only the first error is logged in detail after the count.
    /// </summary>
    private static void LogParseErrors(ParseError[] psParseErrors, string scriptFile = null, Version requiredPSVersion = null) {

        if (psParseErrors != null && psParseErrors.Length > 0) {

            Log.Util.WarnFormat("{0} ParseErrors in script {1}:", psParseErrors.Length
                                        , (string.IsNullOrEmpty(scriptFile) ? "block" : scriptFile));

            // under v5 type casting must be accepted (any type verification fails)
            //  [System.Reflection.BindingFlags] 'TypeNotFound'
            //  [long] 'TypeNotFound'
            if (requiredPSVersion == null || requiredPSVersion.Major < 6) {
                for (int i = 0; i < psParseErrors.Length; i++) {
                    if (!psParseErrors[i].ErrorId.Equals("TypeNotFound", StringComparison.OrdinalIgnoreCase)) {
                        throw new Exception(String.Format("PowerShell Parser: Error '{0}' on line {1}: {2}"
                            , psParseErrors[i].ErrorId
                            , psParseErrors[i].Extent != null ? psParseErrors[i].Extent.StartLineNumber : 0
                            , psParseErrors[i].Message));
                    }
                }
            }

            Log.Util.WarnFormat("PowerShell Parser: Error '{0}' on line {1}: {2}"
                      , psParseErrors[0].ErrorId
                      , psParseErrors[0].Extent != null ? psParseErrors[0].Extent.StartLineNumber : 0
                      , psParseErrors[0].Message);
        }
    }

    private static Version GetRequiredPSVersion(ScriptBlockAst ast) {
        // Null when the tree is null, or when the script has no #Requires -Version statement.
        return ast?.ScriptRequirements?.RequiredPSVersion;
    }

    private static Version GetRequiredPSVersion(Token[] psTokens) {

        var tokenNum = Math.Min(psTokens?.Length ?? 0, 5);
        for (var i = 0; i < tokenNum; i++) {
            var token = psTokens[i];
            if (token.Kind == TokenKind.Comment) {
                if (token.Text.Trim().StartsWith("#Requires", StringComparison.OrdinalIgnoreCase)) {
                    var versionPos = token.Text.IndexOf("-Version", StringComparison.OrdinalIgnoreCase);
                    if (versionPos > 0) {
                        var versionTxt = token.Text.Split(new[] { "-Version" }, StringSplitOptions.RemoveEmptyEntries);
                        if (versionTxt != null && versionTxt.Length > 1) {
                            var vers = versionTxt[1].Trim().Split(new[] { ' ' });
                            if (vers != null && vers.Length > 0 && !string.IsNullOrEmpty(vers[0])) {
                                if (Regex.IsMatch(vers[0], @"^\d{1,2}(\.{1}\d{0,2}){0,1}$")) {
                                    if (vers[0].IndexOf('.') < 0) {
                                        vers[0] = vers[0] + ".0";
                                    }
                                    return new Version(vers[0]);
                                }
                            }
                        }
                    }
                }
            }
        }
        return new Version();
    }


    /// <summary>
    /// Gives every parameter without a Position (Order below 0) a number after the highest explicit
    /// position, in the order the collection enumerates them. Example: orders 0, 1, -1, -1 become
    /// 0, 1, 2, 3. If no parameter has a position, the maximum is -1 and the numbering starts at 0.
    /// </summary>
    public static void SetParamOrder(ParseResult result) {

        if (result.Parameters.Count > 0) {

            // The largest Order among all parameters; it is -1 when none is positioned.
            int maxPositionedParamIdx = result.Parameters.Values.OrderByDescending(v => v.Order).First().Order;

            result.Parameters
                    .Where(item => item.Value.Order < 0)
                    .ToList()
                    .ForEach(item => {
                        var parameter = (AnalyzedParameter)item.Value;
                        parameter.Order = ++maxPositionedParamIdx;
                    });
        }
    }
    #region parsing helper methods...

    /// <summary>
    /// An explicit param block, begin block or process block marks a normal script, so each of them
    /// returns false. A missing end block counts as a function script. Otherwise the result is true
    /// as soon as one top-level statement is a function definition.
    /// </summary>
    private bool _isFunctionScript(ScriptBlockAst ast) {
        if (ast == null) return false;
        if (ast.ParamBlock != null) return false;
        if ((ast.BeginBlock != null) || (ast.ProcessBlock != null)) return false;
        if ((ast.EndBlock == null) || (ast.EndBlock.Statements == null)) return true;

        Log.Util.DbgAssert(ast.Parent == null, "Unexpected Parent element in script?");

        foreach (StatementAst statement in ast.EndBlock.Statements) {
            if (statement is FunctionDefinitionAst) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Dispatches on the node type: a function definition is analyzed with its body and inline
    /// parameters, and a script block with its param block. Any other node type, or null, yields
    /// null.
    /// </summary>
    public static ParseResult AnalyzeAst(Ast ast, string name) {

        if (ast == null)
            return null;
        
        if (ast is FunctionDefinitionAst) {
            return PSScriptParser.AnalyzeFunction(ast as FunctionDefinitionAst, name);
        }
        if (ast is ScriptBlockAst) {
            return PSScriptParser.AnalyzeParamBlock(ast as ScriptBlockAst, name);
        }

        return null;
    }

    /// <summary>
    /// Analyze a FunctionDefinitonAst and returns a ParseResult
    /// </summary>
    private static ParseResult AnalyzeFunction(FunctionDefinitionAst func, string name) {
        // Starts from the function body's param block and comment help, then adds any parameters
        // declared inline as function Name($a, $b).
        ParseResult parsedProps = PSScriptParser.AnalyzeParamBlock(func.Body, name);

        if (func.Parameters != null) {
            var paramSetNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            PSScriptParser.GetParameterInfo(func.Parameters, parsedProps, paramSetNames);
            // When the inline parameters name any parameter sets, the body's sets are merged in
            // case-insensitively and the list is replaced by the union, so no name appears twice.
            if (paramSetNames.Count > 0) {
                foreach (var name2 in parsedProps.ParameterSets) {
                    paramSetNames.Add(name2);
                }
                parsedProps.ParameterSets.Clear();
                parsedProps.ParameterSets.AddRange(paramSetNames);
            }
        }

        // Comment help is applied after all parameters exist, so that it can fill their empty
        // descriptions.
        CommentHelpInfo helpInfo = func.GetHelpContent();
        if (helpInfo != null) {
            PSScriptParser.AnalyzeCommentHelpInfo(helpInfo, parsedProps);
        }
        return parsedProps;

    }


    /// <summary>
    /// Analyze a ScriptBlockAst and returns a ParseResult
    /// </summary>
    private static ParseResult AnalyzeParamBlock(ScriptBlockAst _Ast, string name = "") {
        // Set names are collected case-insensitively from the parameters and from the
        // CmdletBinding default set, and are copied to the result once at the end.
        var paramSetNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        ParseResult parsedProps = new ParseResult(name);
        if (_Ast == null)
            return parsedProps;

        if (_Ast.ParamBlock != null) {
            // Parameters go first so that SetParamOrder runs before the block attributes are read;
            // the attributes only add the default set and output types.
            PSScriptParser.GetParameterInfo(_Ast.ParamBlock.Parameters, parsedProps, paramSetNames);
            PSScriptParser.GetAttributeInfo(_Ast.ParamBlock.Attributes, parsedProps, paramSetNames);
            if (paramSetNames.Count > 0) {
                parsedProps.ParameterSets.AddRange(paramSetNames);
            }
        }

        CommentHelpInfo helpInfo = _Ast.GetHelpContent();
        if (helpInfo != null) {
            PSScriptParser.AnalyzeCommentHelpInfo(helpInfo, parsedProps);
        }
        return parsedProps;
    }

    /// <summary>
    /// Takes over the comment based help texts into the parse result
    /// </summary>
    /// <param name="help">The comment based help of the script or function</param>
    /// <param name="psParameters">The parse result to be completed</param>
    private static void AnalyzeCommentHelpInfo(CommentHelpInfo help, ParseResult psParameters) {

        // Each help section overwrites the result only when it has text, so empty sections keep
        // the earlier values.
        if (!string.IsNullOrEmpty(help.Description)) {
            psParameters.Description = help.Description;
        }
        if (!string.IsNullOrEmpty(help.Synopsis)) {
            psParameters.Synopsis = help.Synopsis;
        }
        if (!string.IsNullOrEmpty(help.Component)) {
            psParameters.Component = help.Component;
        }
        if (!string.IsNullOrEmpty(help.Notes)) {
            psParameters.Notes = help.Notes;
        }
        if (help.Parameters != null) {
            foreach (var paramName in help.Parameters.Keys) {
                // A help description is taken only for a known parameter whose description is
                // still empty, so a HelpMessage from the Parameter attribute takes precedence.
                if (psParameters.Parameters.ContainsKey(paramName)
                    && string.IsNullOrEmpty(psParameters.Parameters[paramName].Description)
                    && !string.IsNullOrEmpty(help.Parameters[paramName])) {
                    psParameters.Parameters[paramName].Description = help.Parameters[paramName];
                }
            }
        }
    }

    /// <summary>
    /// Loop over all ParameterAst entries in a param block
    /// </summary>
    private static void GetParameterInfo(ReadOnlyCollection<ParameterAst> parms, ParseResult result, HashSet<string> paramSets) {

        // Parameters are added under their variable name, and each parameter-set name they declare
        // is collected into the shared set.
        foreach (var param in parms) {

            var psParam = PSScriptParser.AnalyzeParameterAst(param);
            result.Parameters.Add(psParam.ParameterName, psParam);

            foreach (var paramSet in psParam.ForParameterSets) {
                paramSets.Add(paramSet);
            }
        }

        // Positions are assigned only after all parameters of this block have been added, so the
        // highest explicit position is known.
        SetParamOrder(result);
    }

    private static void GetAttributeInfo(ReadOnlyCollection<AttributeAst> attrs, ParseResult result, HashSet<string> paramSets) {
        foreach (AttributeAst attr in attrs) {
            var attrName = attr.TypeName.Name;
            foreach (NamedAttributeArgumentAst narg in attr.NamedArguments) {
                // From CmdletBinding only DefaultParameterSetName and HelpUri are read; other
                // named arguments are ignored.
                if (attrName.Equals("CmdletBinding", StringComparison.OrdinalIgnoreCase)) {
                    if (narg.ArgumentName.Equals("DefaultParameterSetName", StringComparison.OrdinalIgnoreCase)) {
                        result.DefaultParameterSet = _AnalyzeArgumentString(narg.Argument);
                        // The default set counts as a parameter set even when no parameter names
                        // it.
                        paramSets.Add(result.DefaultParameterSet);
                    }
                    else if (narg.ArgumentName.Equals("HelpUri", StringComparison.OrdinalIgnoreCase)) {
                        result.Synopsis = _AnalyzeArgumentString(narg.Argument);
                    }
                }
            }
            foreach (ExpressionAst parg in attr.PositionalArguments) {
                // Only a plain type name is taken; generic and array type names do not cast to
                // TypeName and are skipped. The name is split on commas and spaces, so each piece
                // is added as a separate output type.
                if (attrName.Equals("OutputType", StringComparison.OrdinalIgnoreCase) && parg is TypeExpressionAst) {
                    var ta = (parg as TypeExpressionAst).TypeName as TypeName;
                    if (ta != null) {
                        var outputTypes = ta.FullName.Split(new[] {',',' '}, StringSplitOptions.RemoveEmptyEntries);
                        result.OutputTypes.AddRange(outputTypes);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Analyze a single PowerShell parameter
    /// </summary>
    private static AnalyzedParameter AnalyzeParameterAst(ParameterAst param) {

        // Order starts at -1, meaning no explicit Position, which SetParamOrder later fills.
        AnalyzedParameter psParam = new AnalyzedParameter("", "", -1, "");
        psParam.ParameterName = param.Name.VariablePath.UserPath;

        // Each attribute kind is handled by its own helper, and attributes with other names are
        // ignored. A type constraint such as [string] sets Type from its written name.
        foreach (AttributeBaseAst attr in param.Attributes) {
            //There are tree possible AttributeBaseAst types: [Parameter()], [ValidateSomething()] and [SomeDataType]
            var ast = attr as AttributeAst;
            if (ast != null) {
                if (ast.TypeName.Name.Equals("Parameter", StringComparison.OrdinalIgnoreCase)) {
                    _AnalyzeParamParameter(psParam, ast);
                }
                else if (ast.TypeName.Name.Equals("ValidateSet", StringComparison.OrdinalIgnoreCase)) {
                    _AnalyzeParamValidateSet(psParam, ast);
                }
                else if (ast.TypeName.Name.Equals("ValidatePattern", StringComparison.OrdinalIgnoreCase)) {
                    _AnalyzeParamValidatePattern(psParam, ast);
                }
                else if (ast.TypeName.Name.Equals("ValidateRange", StringComparison.OrdinalIgnoreCase)) {
                    _AnalyzeParamValidateRange(psParam, ast);
                }
                else if (ast.TypeName.Name.Equals("ValidateLength", StringComparison.OrdinalIgnoreCase)) {
                    _AnalyzeParamValidateLength(psParam, ast);
                }
                else if (ast.TypeName.Name.Equals("ValidateNotNull", StringComparison.OrdinalIgnoreCase)) {
                    _AnalyzeParamValidateNotNull(psParam, ast);
                }
                else if (ast.TypeName.Name.Equals("ValidateNotNullOrEmpty", StringComparison.OrdinalIgnoreCase)) {
                    _AnalyzeParamValidateNotNull(psParam, ast);
                }
                else if (ast.TypeName.Name.Equals("PSTypeName", StringComparison.OrdinalIgnoreCase)) {
                    _AnalyzeParamPSTypeName(psParam, ast);
                }
            }
            var typeAst = attr as TypeConstraintAst;
            if ((typeAst != null) && (typeAst.TypeName != null)) {
                psParam.Type = typeAst.TypeName.Name;
            }

        }

        // The static type overrides names taken from attributes unless it is object or PSObject.
        // For example, [int]$x ends with Type "Int32", while an untyped parameter keeps any
        // PSTypeName value.
        if (param.StaticType != null)
            if ((param.StaticType != typeof(object)) && (param.StaticType != typeof(System.Management.Automation.PSObject)))
                psParam.Type = param.StaticType.Name;

        if (param.DefaultValue != null) {
            // The default value is stored as its text form, such as 5 or the unquoted content of
            // 'abc'; its type name is kept only when it is more specific than object.
            var defaultValue = _AnalyzeArgumentString(param.DefaultValue);
            psParam.DefaultValue = defaultValue;
            if (param.DefaultValue.StaticType != null) {
                if (param.DefaultValue.StaticType != typeof(object)) {
                    psParam.DefaultValueType = param.DefaultValue.StaticType.Name;
                }
            }
        }

        // A parameter that is mandatory in any one set is marked mandatory overall. Example:
        // Mandatory in set A but not in set B gives Mandatory true with MandatoryForParamSets [A].
        if (psParam.Mandatory == false && psParam.MandatoryForParamSets.Count > 0) {
            psParam.Mandatory = true;
        }
        // A parameter that is mandatory everywhere but bound to sets (for example after
        // ValidateNotNull cleared the per-set list) gets all of its sets listed as mandatory.
        if (psParam.Mandatory == true 
            && psParam.ForParameterSets.Count > 0 && psParam.MandatoryForParamSets.Count == 0) {
            psParam.MandatoryForParamSets.AddRange(psParam.ForParameterSets);
        }

        return psParam;
    }
    private static void _AnalyzeParamValidatePattern(AnalyzedParameter psParam, AttributeAst attrib) {

        string psPattern = "";
        // Only the first positional argument is the pattern; Options is read only when that
        // pattern is not empty, and it falls back to 0 when it is not an integer literal.
        if (attrib.PositionalArguments.Count > 0) {
            psPattern = _AnalyzeArgumentString(attrib.PositionalArguments[0]);
        }

        if (!string.IsNullOrEmpty(psPattern)) {
            psParam.ValidatePattern = psPattern;
            foreach (NamedAttributeArgumentAst narg in attrib.NamedArguments) {
                if (narg.ArgumentName.Equals("Options", StringComparison.OrdinalIgnoreCase)) {
                    psParam.ValidatePatternOptions = _AnalyzeArgumentInt32(narg.Argument, 0);
                }
            }
        }
    }

    private static void _AnalyzeParamValidateNotNull(AnalyzedParameter psParam, AttributeAst attrib) {
        //Clear any mandatory settings
        psParam.MandatoryForParamSets.Clear();
        psParam.Mandatory = true;
    }
    /// <summary>
    /// parse [ValidateRange()] 
    /// </summary>
    /// <param name="psParam"></param>
    /// <param name="attrib"></param>
    private static void _AnalyzeParamValidateRange(AnalyzedParameter psParam, AttributeAst attrib) {

        // Both bounds must be present. Values that are not integer literals read as 0, and a range
        // of 0 to 0 is not recorded at all.
        if (attrib.PositionalArguments.Count > 1) {
            int minValue = _AnalyzeArgumentInt32(attrib.PositionalArguments[0], 0);
            int maxValue = _AnalyzeArgumentInt32(attrib.PositionalArguments[1], 0);
            if (minValue != 0 || maxValue != 0) {
                psParam.AddValidateRange(minValue, maxValue);
            }
        }
    }

    private static void _AnalyzeParamValidateLength(AnalyzedParameter psParam, AttributeAst attrib) {

        psParam.ValidateLengthMin = _AnalyzeArgumentInt32(attrib.PositionalArguments[0], 0);
        psParam.ValidateLengthMax = _AnalyzeArgumentInt32(attrib.PositionalArguments[1], 0);
    }

    /// <summary>
    /// Analyze [ValidateSet] attribute
    /// All allowed set values will be added to psParam.ValidateSet parameter
    /// attrib.NamedArguments contains IgnoreCase arg, if specified
    /// </summary>
    private static void _AnalyzeParamValidateSet(AnalyzedParameter psParam, AttributeAst attrib) {

        // Empty or unreadable values are dropped, so [ValidateSet('a','', 'b')] stores a and b.
        List<string> validateValues = new List<string>();
        foreach (ExpressionAst arg in attrib.PositionalArguments) {
            var possibleValue = _AnalyzeArgumentString(arg);
            if (!string.IsNullOrEmpty(possibleValue)) {
                validateValues.Add(possibleValue);
            }
        }
        psParam.SetValidateSet(validateValues);

        foreach (NamedAttributeArgumentAst narg in attrib.NamedArguments) {
            if (narg.ArgumentName.Equals("IgnoreCase", StringComparison.OrdinalIgnoreCase)) {
                // IgnoreCase keeps its current value when the argument cannot be read as a
                // boolean.
                psParam.ValidateIgnoreCase = _AnalyzeArgumentBool(narg.Argument, psParam.ValidateIgnoreCase);
            }
        }
    }

    /// <summary>
    /// Analyze 'PSTypeName' attribute
    /// </summary>
    private static void _AnalyzeParamPSTypeName(AnalyzedParameter psParam, AttributeAst attrib) {

        string typeName = "";
        // Only the first positional argument is read, as the type name.
        foreach (ExpressionAst arg in attrib.PositionalArguments) {
            typeName = _AnalyzeArgumentString(arg);
            break;
        }
        if (!string.IsNullOrEmpty(typeName)) {
            psParam.Type = typeName;
        }
    }

    /// <summary>
    /// Analyze 'Parameter' attribute
    /// ValueFromPipeLine and -ByPropertyName are ignored
    /// </summary>
    private static void _AnalyzeParamParameter(AnalyzedParameter psParam, AttributeAst attrib) {

        // A Parameter attribute may appear once per parameter set, so each call merges into the
        // existing parameter rather than replacing it.
        bool mandatory = false;
        string psParamSetName = "";
        foreach (NamedAttributeArgumentAst narg in attrib.NamedArguments) {
            if (narg.ArgumentName.Equals("Mandatory", StringComparison.OrdinalIgnoreCase)) {
                mandatory = _AnalyzeArgumentBool(narg.Argument, mandatory);
            }
            else if (narg.ArgumentName.Equals("Position", StringComparison.OrdinalIgnoreCase)) {
                // Position keeps -1 unless it reads as an integer.
                psParam.Order = _AnalyzeArgumentInt32(narg.Argument, psParam.Order);
            }
            else if (narg.ArgumentName.Equals("HelpMessage", StringComparison.OrdinalIgnoreCase)) {
                // A HelpMessage containing asrdisplay(...) fills the DALVIRENDisplay lists and is
                // not used as the description. Any other HelpMessage becomes the description, and
                // an unreadable one keeps the previous text.
                if (!AnalyzeArgumentDALVIRENDisplay(narg.Argument as StringConstantExpressionAst, psParam.DALVIRENDisplay, psParam.DALVIRENDisplayValues)) {
                    psParam.Description = _AnalyzeArgumentString(narg.Argument, psParam.Description);
                }
            }
            else if (narg.ArgumentName.Equals("ParameterSetName", StringComparison.OrdinalIgnoreCase)) {
                psParamSetName = _AnalyzeArgumentString(narg.Argument);
            }
        }

        // The set name is added only once, compared case-insensitively, so repeated attributes for
        // the same set do not duplicate it.
        if (!string.IsNullOrEmpty(psParamSetName)) {
            if (!psParam.ForParameterSets.Contains(psParamSetName, StringComparer.InvariantCultureIgnoreCase)) {
                psParam.ForParameterSets.Add(psParamSetName);
            }
        }
        if (mandatory) {
            //a parameter is mandatory if it is specified without or for all param sets
            if (string.IsNullOrEmpty(psParamSetName)) {
                //parameter is specified w/o -ParameterSetName
                psParam.Mandatory = true;
                psParam.MandatoryForParamSets.Clear();
            }
            else {
                // A set is recorded only while the parameter is not already mandatory everywhere.
                if (!psParam.Mandatory && !psParam.MandatoryForParamSets.Contains(psParamSetName, StringComparer.InvariantCultureIgnoreCase)) {
                    psParam.MandatoryForParamSets.Add(psParamSetName);
                }
            }
        }
    }

    /// <summary>
    /// Analyzes a AST Node and tries to retrieve an int value contained in that AST Node
    /// </summary>
    private static int _AnalyzeArgumentInt32(ExpressionAst exp, int defaultValue) {

        // Integer constants are returned directly. Otherwise the source text is parsed, so a
        // literal such as 3 works, while an expression such as 1+1 or a variable returns
        // defaultValue.
        var expr = exp as ConstantExpressionAst;
        if (expr != null) {
            var val = expr.Value;
            if (expr.StaticType.Name.Equals("Int32")) {
                return (int)val;
            }
            else if (val.GetType() == typeof(int)) {
                return (int)val;
            }
            else if (val is int) {
                return (int)val;
            }
        }

        int convertedValue;
        if (Int32.TryParse(exp.Extent.Text, out convertedValue)) {
            return convertedValue;
        }
        return defaultValue;
    }

    /// <summary>
    /// Analyzes a AST Node and tries to retrieve an string value contained in that AST Node
    /// </summary>
    private static string _AnalyzeArgumentString(ExpressionAst exp, string defaultValue = "") {

        // String constants return their value without quotes, and other constants return their
        // ToString form.
        var expr2 = exp as StringConstantExpressionAst;
        if (expr2 != null) {
            return expr2.Value;
        }

        var expr = exp as ConstantExpressionAst;
        if (expr != null) {
            return expr.Value.ToString();
        }

        // For any other expression the source text is unwrapped: surrounding quotes are trimmed,
        // and a leading [ with a trailing ] is removed. For example, "a$b" gives a$b and [int]
        // gives int. Trim strips every leading and trailing quote and space, not only one pair.
        string strValue = exp.Extent.Text;
        if (!string.IsNullOrEmpty(strValue)) {
            strValue = strValue.Trim();
            if (strValue.StartsWith("\"") && strValue.EndsWith("\""))
                strValue = strValue.Trim(new char[] { '\"', ' ' });
            if (strValue.StartsWith("'") && strValue.EndsWith("'"))
                strValue = strValue.Trim(new char[] { '\'', ' ' });
            if (strValue.StartsWith("[") && strValue.EndsWith("]"))
                strValue = strValue.Substring(1, strValue.Length - 2).Trim();
        }

        // An empty result falls back to defaultValue, and then to the empty string.
        if (!string.IsNullOrEmpty(strValue))
            return strValue;
        if (!string.IsNullOrEmpty(defaultValue))
            return defaultValue;
        return "";
    }

    /// <summary>
    /// Analyzes a AST Node and tries to retrieve an bool value contained in that AST Node
    /// </summary>
    private static bool _AnalyzeArgumentBool(ExpressionAst exp, bool defaultValue) {

        var constExp = exp as ConstantExpressionAst;
        if (constExp != null && constExp.Value is bool) {
            return (bool)constExp.Value;
        }

        // For ! or -not, the child is read with the inverted default and the answer is negated, so
        // an unreadable child still yields defaultValue. Example: default false, !$x gives
        // !(!false) = false.
        var unaryExp = exp as UnaryExpressionAst;
        if (unaryExp != null && unaryExp.Child != null) {
            switch (unaryExp.TokenKind) {
                case TokenKind.Exclaim:
                case TokenKind.Not:
                    return !_AnalyzeArgumentBool(unaryExp.Child, !defaultValue);
            }
        }

        var varAst = exp as VariableExpressionAst;
        if (varAst != null && varAst.VariablePath != null) {
            bool ret;
            // $true and $false are variable expressions whose user path is true or false, which
            // bool.TryParse reads directly.
            if (bool.TryParse(varAst.VariablePath.UserPath, out ret)) {
                return ret;
            }
        }

        string strValue = exp.Extent.Text;

        // As a last resort, brackets, braces and spaces are trimmed from the source text and
        // matched against the four literal forms; anything else returns defaultValue.
        strValue = strValue.Trim(new char[] { '(', ')', '{', '}', ' ' });

        if (strValue.Equals("$false", StringComparison.OrdinalIgnoreCase))
            return false;
        if (strValue.Equals("!$true", StringComparison.OrdinalIgnoreCase))
            return false;
        if (strValue.Equals("$true", StringComparison.OrdinalIgnoreCase))
            return true;
        if (strValue.Equals("!$false", StringComparison.OrdinalIgnoreCase))
            return true;

        return defaultValue;
    }

    /// <summary>
    /// Tries to read asrdisplay arguments from 'HelpMessage' param
    /// </summary>
    /// <param name="ast"></param>
    /// <param name="asrdisplay"></param>
    /// <param name="asrdisplayvalue"></param>
    /// <returns></returns>
    private static bool AnalyzeArgumentDALVIRENDisplay(StringConstantExpressionAst ast, List<string> asrdisplay, List<string> asrdisplayvalue) {

        // A null node is treated as empty text, so it returns false and the caller uses the
        // HelpMessage as the description.
        var value = ast != null ? ast.Value : "";

        var pos = value.IndexOf("asrdisplay", StringComparison.OrdinalIgnoreCase);
        if (pos < 0)
            return false;

        try {
            // Takes the text between the first ( and the next ) after the keyword and splits it on
            // commas. Example: "asrdisplay(Grid, Width=200)" adds Grid with "" and Width with
            // "200". When the ( or ) is not there, Substring throws, and the error is logged and
            // rethrown.
            value = value.Substring(pos + "asrdisplay".Length);
            pos = value.IndexOf('(');
            value = value.Substring(pos + 1);
            pos = value.IndexOf(')');
            value = value.Substring(0, pos);
            var args = value.Split(new[] { ',' });
            foreach (var arg in args) {
                _ReadDALVIRENDisplayValue(StrHelper.GetTrimmed(arg, ""), asrdisplay, asrdisplayvalue);
            }
        }
        catch (Exception ex) {
            Log.Util.ErrorFormat(ex, "Error parsing DALVIRENDisplay options near {0}, '{1}' ({2})", pos, value, ast.Value);
            throw;
        }

        return true;
    }

    /// <summary>
    /// Splits one entry at its first = into key and value, stripping quotes. An entry without = is
    /// a key with an empty value.
    /// </summary>
    private static void _ReadDALVIRENDisplayValue(string value, List<String> asrdisplay, List<string> asrdisplayvalue) {

        var key = _trimValue(value);
        var val = "";
        var pos = value.IndexOf('=');
        if (pos >= 0) {
            key = _trimValue(value.Substring(0, pos));
            val = _trimValue(value.Substring(pos + 1));
        }
        // The key and value lists are appended together, so they keep matching indexes; an entry
        // with an empty key such as "=x" adds nothing.
        if (!string.IsNullOrEmpty(key)) {
            asrdisplay.Add(key);
            asrdisplayvalue.Add(val);
        }
    }
    /// <summary>
    /// Removes surrounding whitespace, then all leading and trailing single and double quotes, then
    /// any whitespace they enclosed, so " 'a b' " gives a b.
    /// </summary>
    private static string _trimValue(string value) {
        return value.Trim().Trim(new[] { '\'', '"' }).Trim();
    }

    #endregion
}
}
