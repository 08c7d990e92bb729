/*
 * Checks whether a text is an allowed PowerShell value expression by appending it to a fixed
 * Set-Variable command, parsing the combined script and walking the resulting syntax tree with
 * MyAstVisitor. The visitor records one trace entry per visited node and stops at the first node
 * kind it rejects, such as statements, loops, method calls, nested commands, parenthesized parts
 * and variables other than $true, $false and $null. The constructor does all the work. Parse
 * errors other than TypeNotFound mark a syntax error and skip the walk; otherwise the visitor's
 * verdict, reason and trace are copied into the public properties. Offsets in reasons and trace
 * entries count from the start of the user's expression, not from the start of the combined text.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation.Language;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.PSOp.MelnoDor
{
    /// <summary>
    /// Each instance validates one expression, and all results are fixed once the constructor
    /// returns.
    /// </summary>
    public class ExpressionParser
    {
        /// <summary>
        /// Acts as an allow list over the tree. Each overridden node kind either appends a trace
        /// record and calls the base method, which continues into its children, or sets Forbidden
        /// and returns StopVisit. StopVisit ends the whole walk, so only the first rejected node
        /// sets Reason.
        /// </summary>
        internal class MyAstVisitor : AstVisitor
        {
            /// <summary>
            /// Records in visit order: the prefix command's nodes come first, then those of the
            /// expression.
            /// </summary>
            private List<string> _Trace;
            /// <summary>
            /// True when a start offset above zero was given, so the wrapping command's own nodes
            /// can be let through. With the default 0, every CommandAst, NamedBlockAst and
            /// CommandParameterAst is rejected.
            /// </summary>
            private bool _HasTestStatement;
            /// <summary>
            /// Length of the prefix placed before the expression; absolute positions below it
            /// belong to the prefix.
            /// </summary>
            private int _StartOffset;

            public MyAstVisitor(int StartOffset = 0)
            {
                Forbidden = false;
                Reason = "";
                _Trace = new List<string>();
                _StartOffset = StartOffset;
                _HasTestStatement = StartOffset > 0;
            }

            public bool Forbidden { get; private set; }

            public string Reason { get; private set; }

            /// <summary>
            /// Returns a copy of the trace, so callers cannot change the visitor's list.
            /// </summary>
            public string[] Context
            {
                get { return _Trace.ToArray(); }
            }

            /// <summary>
            /// Converts an absolute position into one relative to the expression. With the
            /// 31-character prefix, a node starting at 33 gets 2, and prefix nodes get negative
            /// values.
            /// </summary>
            private int _Offset(Ast ast)
            {
                return ast.Extent.StartOffset - _StartOffset;
            }

            /// <summary>
            /// With a prefix, only nodes starting at absolute position 0 qualify: the root script
            /// block, its named block and the Set-Variable command itself. Any command, named block
            /// or script block starting later counts as nested.
            /// </summary>
            private bool _IsTheTestStatement(Ast ast)
            {
                if (!_HasTestStatement && !(ast is ScriptBlockAst))
                {
                    return false;
                }

                if (ast.Extent.StartOffset != 0)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Accepts nodes that start before the expression, so the -Name and -Value parameters
            /// of the prefix pass.
            /// </summary>
            private bool _IsInTestStatement(Ast ast)
            {
                if (!_HasTestStatement && !(ast is ScriptBlockAst))
                {
                    return false;
                }

                return (ast.Extent.StartOffset < _StartOffset);
            }

            /// <summary>
            /// Prefix nodes are stored as the bare node name. Expression nodes also carry their
            /// relative offset and their trimmed text shortened by Truncate; for example, a
            /// constant 42 at the start of the expression gives a ConstantExpressionAst record with
            /// offset 0 and text 42.
            /// </summary>
            private void _AddContext(Ast ast, string context)
            {
                var offset = _Offset(ast);
                var text = (ast.Extent?.Text).GetTrimmed();
                var record = offset < 0
                   ? context
                   : $"{context}({offset},'{text.Truncate(10, "...", 3)}')";
                _Trace.Add(record);
            }

            private AstVisitAction _ReturnContinue(Ast ast, string context)
            {
                _AddContext(ast, context);
                return AstVisitAction.Continue;
            }

            private AstVisitAction _ReturnSkipChildren(Ast ast, string context)
            {
                _AddContext(ast, context);
                return AstVisitAction.SkipChildren;
            }

            /// <summary>
            /// Sets the verdict before recording and builds Reason as node name, colon and detail,
            /// for example 'VariableExpressionAst: we allow $true, $false, $null only'.
            /// </summary>
            private AstVisitAction _ReturnStopVisit(Ast ast, string context, string reason)
            {
                Forbidden = true;
                _AddContext(ast, context);
                Reason = context + ": " + reason;
                return AstVisitAction.StopVisit;
            }

            private AstVisitAction _ReturnUnexpectedAst(Ast ast, string context)
            {
                // The detail names the node and its relative offset, for example 'Unexpected
                // TryStatementAst in value expression at 3' for a node starting three characters
                // into the expression.
                return _ReturnStopVisit(ast, context, $"Unexpected {context} in value expression at {_Offset(ast)}");
            }

            public override AstVisitAction VisitArrayExpression(ArrayExpressionAst ast)
            {
                _AddContext(ast, "ArrayExpressionAst");
                return base.VisitArrayExpression(ast);
            }

            public override AstVisitAction VisitArrayLiteral(ArrayLiteralAst ast)
            {
                _AddContext(ast, "ArrayLiteralAst");
                return base.VisitArrayLiteral(ast);
            }

            public override AstVisitAction VisitAssignmentStatement(AssignmentStatementAst ast)
            {
                return _ReturnUnexpectedAst(ast, "AssignmentStatementAst");
            }

            public override AstVisitAction VisitAttribute(AttributeAst ast)
            {
                _AddContext(ast, "AttributeAst");
                return base.VisitAttribute(ast);
            }

            public override AstVisitAction VisitAttributedExpression(AttributedExpressionAst ast)
            {
                _AddContext(ast, "AttributedExpressionAst");
                return base.VisitAttributedExpression(ast);
            }

            public override AstVisitAction VisitBinaryExpression(BinaryExpressionAst ast)
            {
                _AddContext(ast, "BinaryExpressionAst");
                return base.VisitBinaryExpression(ast);
            }

            public override AstVisitAction VisitBlockStatement(BlockStatementAst ast)
            {
                return _ReturnUnexpectedAst(ast, "BlockStatementAst");
            }

            public override AstVisitAction VisitBreakStatement(BreakStatementAst ast)
            {
                return _ReturnUnexpectedAst(ast, "BreakStatementAst");
            }

            public override AstVisitAction VisitCatchClause(CatchClauseAst ast)
            {
                return _ReturnUnexpectedAst(ast, "CatchClauseAst");
            }

            /// <summary>
            /// Only the Set-Variable command may appear. Piping the value onward, as in '1 |
            /// Out-Host', adds a second CommandAst at relative offset 4 and stops with 'Nested
            /// Command at 4'.
            /// </summary>
            public override AstVisitAction VisitCommand(CommandAst ast)
            {
                if (!_IsTheTestStatement(ast))
                {
                    return _ReturnStopVisit(ast, "CommandAst", $"Nested Command at {_Offset(ast)}");
                }

                _AddContext(ast, "CommandAst");
                return base.VisitCommand(ast);
            }

            public override AstVisitAction VisitCommandExpression(CommandExpressionAst ast)
            {
                _AddContext(ast, "CommandExpressionAst");
                return base.VisitCommandExpression(ast);
            }

            public override AstVisitAction VisitCommandParameter(CommandParameterAst ast)
            {
                // A parameter typed after the value, such as '1 -Force', starts beyond the prefix
                // and is rejected here.
                if (!_IsInTestStatement(ast))
                {
                    return _ReturnUnexpectedAst(ast, "CommandParameterAst");
                }

                _AddContext(ast, "CommandParameterAst");
                return base.VisitCommandParameter(ast);
            }

            public override AstVisitAction VisitConstantExpression(ConstantExpressionAst ast)
            {
                _AddContext(ast, "ConstantExpressionAst");
                return base.VisitConstantExpression(ast);
            }

            public override AstVisitAction VisitContinueStatement(ContinueStatementAst ast)
            {
                return _ReturnUnexpectedAst(ast, "ContinueStatementAst");
            }

            public override AstVisitAction VisitConvertExpression(ConvertExpressionAst ast)
            {
                _AddContext(ast, "ConvertExpressionAst");
                return base.VisitConvertExpression(ast);
            }

            public override AstVisitAction VisitDataStatement(DataStatementAst ast)
            {
                _AddContext(ast, "DataStatementAst");
                return base.VisitDataStatement(ast);
            }

            public override AstVisitAction VisitDoUntilStatement(DoUntilStatementAst ast)
            {
                return _ReturnUnexpectedAst(ast, "DoUntilStatementAst");
            }

            public override AstVisitAction VisitDoWhileStatement(DoWhileStatementAst ast)
            {
                return _ReturnUnexpectedAst(ast, "DoWhileStatementAst");
            }

            public override AstVisitAction VisitErrorExpression(ErrorExpressionAst ast)
            {
                _AddContext(ast, "ErrorExpressionAst");
                return base.VisitErrorExpression(ast);
            }

            public override AstVisitAction VisitErrorStatement(ErrorStatementAst ast)
            {
                _AddContext(ast, "ErrorStatementAst");
                return base.VisitErrorStatement(ast);
            }

            public override AstVisitAction VisitExitStatement(ExitStatementAst ast)
            {
                return _ReturnUnexpectedAst(ast, "ExitStatementAst");
            }

            public override AstVisitAction VisitExpandableStringExpression(ExpandableStringExpressionAst ast)
            {
                _AddContext(ast, "ExpandableStringExpressionAst");
                return base.VisitExpandableStringExpression(ast);
            }

            public override AstVisitAction VisitFileRedirection(FileRedirectionAst ast)
            {
                return _ReturnUnexpectedAst(ast, "FileRedirectionAst");
            }

            public override AstVisitAction VisitForEachStatement(ForEachStatementAst ast)
            {
                return _ReturnUnexpectedAst(ast, "ForEachStatementAst");
            }

            public override AstVisitAction VisitForStatement(ForStatementAst ast)
            {
                return _ReturnUnexpectedAst(ast, "ForStatementAst");
            }

            public override AstVisitAction VisitFunctionDefinition(FunctionDefinitionAst ast)
            {
                return _ReturnUnexpectedAst(ast, "FunctionDefinitionAst");
            }

            public override AstVisitAction VisitHashtable(HashtableAst ast)
            {
                _AddContext(ast, "HashtableAst");
                return base.VisitHashtable(ast);
            }

            public override AstVisitAction VisitIfStatement(IfStatementAst ast)
            {
                return _ReturnUnexpectedAst(ast, "IfStatementAst");
            }

            public override AstVisitAction VisitIndexExpression(IndexExpressionAst ast)
            {
                _AddContext(ast, "IndexExpressionAst");
                return base.VisitIndexExpression(ast);
            }

            public override AstVisitAction VisitInvokeMemberExpression(InvokeMemberExpressionAst ast)
            {
                return _ReturnUnexpectedAst(ast, "InvokeMemberExpressionAst");
            }

            /// <summary>
            /// Property access is walked into, whereas calling a method on the same target reaches
            /// VisitInvokeMemberExpression and is rejected.
            /// </summary>
            public override AstVisitAction VisitMemberExpression(MemberExpressionAst ast)
            {
                _AddContext(ast, "MemberExpressionAst");
                return base.VisitMemberExpression(ast);
            }

            public override AstVisitAction VisitMergingRedirection(MergingRedirectionAst ast)
            {
                return _ReturnUnexpectedAst(ast, "MergingRedirectionAst");
            }

            public override AstVisitAction VisitNamedAttributeArgument(NamedAttributeArgumentAst ast)
            {
                _AddContext(ast, "NamedAttributeArgumentAst");
                return base.VisitNamedAttributeArgument(ast);
            }

            public override AstVisitAction VisitNamedBlock(NamedBlockAst ast)
            {
                if (!_IsTheTestStatement(ast))
                {
                    return _ReturnStopVisit(ast, "NamedBlockAst", $"Nested NamedBlock at {_Offset(ast)}");
                }

                // Exactly one statement is allowed, so a semicolon that starts a second one, as in
                // '1; 2', stops with 'ast.Statements.Count == 2'.
                if (ast.Statements.Count != 1)
                {
                    return _ReturnStopVisit(ast, "NamedBlockAst", $"ast.Statements.Count == {ast.Statements.Count}");
                }

                _AddContext(ast, "NamedBlockAst");
                return base.VisitNamedBlock(ast);
            }

            public override AstVisitAction VisitParamBlock(ParamBlockAst ast)
            {
                return _ReturnUnexpectedAst(ast, "ParamBlockAst");
            }

            public override AstVisitAction VisitParameter(ParameterAst ast)
            {
                _AddContext(ast, "ParameterAst");
                return base.VisitParameter(ast);
            }

            public override AstVisitAction VisitParenExpression(ParenExpressionAst ast)
            {
                // Rejects any parenthesized part outright, whatever it contains, and quotes its
                // raw text in the reason.
                return _ReturnStopVisit(ast, "ParenExpressionAst", $"'{ast.Extent.Text}' at {_Offset(ast)}!");
            }

            public override AstVisitAction VisitPipeline(PipelineAst ast)
            {
                _AddContext(ast, "PipelineAst");
                return base.VisitPipeline(ast);
            }

            public override AstVisitAction VisitReturnStatement(ReturnStatementAst ast)
            {
                return _ReturnUnexpectedAst(ast, "ReturnStatementAst");
            }

            public override AstVisitAction VisitScriptBlock(ScriptBlockAst ast)
            {
                if (!_IsTheTestStatement(ast))
                {
                    return _ReturnStopVisit(ast, "ScriptBlockAst", $"Nested ScriptBlock at {_Offset(ast)}");
                }

                // Even a script block starting at 0 is accepted only when it is the tree's root.
                if (ast.Parent != null)
                {
                    return _ReturnStopVisit(ast, "ScriptBlockAst", $"ast.Parent: Nested ScriptBlock at {_Offset(ast)}");
                }

                _AddContext(ast, "ScriptBlockAst");
                return base.VisitScriptBlock(ast);
            }

            public override AstVisitAction VisitScriptBlockExpression(ScriptBlockExpressionAst ast)
            {
                return _ReturnUnexpectedAst(ast, "ScriptBlockExpressionAst");
            }

            public override AstVisitAction VisitStatementBlock(StatementBlockAst ast)
            {
                _AddContext(ast, "StatementBlockAst");
                return base.VisitStatementBlock(ast);
            }

            public override AstVisitAction VisitStringConstantExpression(StringConstantExpressionAst ast)
            {
                _AddContext(ast, "StringConstantExpressionAst");
                return base.VisitStringConstantExpression(ast);
            }

            public override AstVisitAction VisitSubExpression(SubExpressionAst ast)
            {
                return _ReturnUnexpectedAst(ast, "SubExpressionAst");
            }

            public override AstVisitAction VisitSwitchStatement(SwitchStatementAst ast)
            {
                return _ReturnUnexpectedAst(ast, "SwitchStatementAst");
            }

            public override AstVisitAction VisitThrowStatement(ThrowStatementAst ast)
            {
                return _ReturnUnexpectedAst(ast, "ThrowStatementAst");
            }

            public override AstVisitAction VisitTrap(TrapStatementAst ast)
            {
                return _ReturnUnexpectedAst(ast, "TrapStatementAst");
            }

            public override AstVisitAction VisitTryStatement(TryStatementAst ast)
            {
                return _ReturnUnexpectedAst(ast, "TryStatementAst");
            }

            public override AstVisitAction VisitTypeConstraint(TypeConstraintAst ast)
            {
                return _ReturnUnexpectedAst(ast, "TypeConstraintAst");
            }

            public override AstVisitAction VisitTypeExpression(TypeExpressionAst ast)
            {
                return _ReturnUnexpectedAst(ast, "TypeExpressionAst");
            }

            public override AstVisitAction VisitUnaryExpression(UnaryExpressionAst ast)
            {
                _AddContext(ast, "UnaryExpressionAst");
                return base.VisitUnaryExpression(ast);
            }

            public override AstVisitAction VisitUsingExpression(UsingExpressionAst ast)
            {
                return _ReturnUnexpectedAst(ast, "UsingExpressionAst");
            }

            public override AstVisitAction VisitVariableExpression(VariableExpressionAst ast)
            {
               // Compares the trimmed source text ignoring case, so '$TRUE' passes while '$x',
               // '$env:x' or '${true}' are rejected.
               var text = (ast.Extent?.Text).GetTrimmed();
               if (text.Equals("$true", StringComparison.OrdinalIgnoreCase)
                  || text.Equals("$false", StringComparison.OrdinalIgnoreCase)
                  || text.Equals("$null", StringComparison.OrdinalIgnoreCase)
               )
                {
                   _AddContext(ast, "VariableExpressionAst");
                   return base.VisitVariableExpression(ast);
                }

                return _ReturnStopVisit(ast, "VariableExpressionAst", "we allow $true, $false, $null only");

            }

            public override AstVisitAction VisitWhileStatement(WhileStatementAst ast)
            {
                return _ReturnUnexpectedAst(ast, "WhileStatementAst");
            }
        }

        #region ExpressionValidation

        /// <summary>
        /// Prefix that makes the expression the -Value argument of a single command; the combined
        /// script is only parsed here.
        /// </summary>
        private static string _TestExpression_ = "Set-Variable -Name abra -Value ";
        /// <summary>
        /// Number of leading trace entries skipped by _CollectASTs and _CollectASTElems. It matches
        /// the records the walk produces for the prefix: script block, named block, pipeline and
        /// command, plus one for each of the command's four elements before the value.
        /// </summary>
        private static int _TestASTs_ = 8;
        /// <summary>
        /// Length of the prefix string in characters, used to turn absolute parser positions into
        /// positions within the expression.
        /// </summary>
        private static int _TestStartOffset_ = 31;

        /// <summary>
        /// For example, a parse error at absolute position 35 is reported at 4.
        /// </summary>
        private static int _ExpressionOffset(IScriptExtent ext)
        {
            return ext.StartOffset - _TestStartOffset_;
        }

        /// <summary>
        /// With at least _TestASTs_ entries, the prefix records are dropped and the rest are joined
        /// with '-'; 10 entries give entries 8 and 9 joined, and a value that adds no nodes gives
        /// an empty string. With fewer entries, which happens when the walk stopped before reaching
        /// the value, all entries are joined with '.'.
        /// </summary>
        private static string _CollectASTs(string[] asts)
        {
           var start = _TestASTs_;
           if (asts.Length >= start)
            {
                return string.Join("-",asts,start,asts.Length-start);
            }

            return string.Join(".", asts);
        }

        /// <summary>
        /// Same cut as _CollectASTs, returned as an array that is empty when there are no more than
        /// _TestASTs_ entries.
        /// </summary>
        private static string[] _CollectASTElems(string[] asts)
        {
            var start = _TestASTs_;
            return asts.Where((ast,idx)=>idx>=start).ToArray();
        }

        public ExpressionParser(string expression)
        {
            Expression = expression;
            Forbidden = false;
            SyntaxError = false;

            Reason = "";
            Context = "";

            Token[] tokens;
            ParseError[] parseErrors;
            // Tokens and errors of the combined text are kept in the properties even when
            // validation fails.
            var ast = Parser.ParseInput(_TestExpression_ + expression, out tokens, out parseErrors);
            PSTokens = tokens;
            PSParseErrors = parseErrors;
            if (parseErrors != null && parseErrors.Length > 0)
            {
                Log.JobO.WarnFormat("{0} ParseErrors in expression:", parseErrors.Length);
                for (var i = 0; i < parseErrors.Length; i++)
                {
                  // TypeNotFound errors, such as an unknown type name in brackets, are tolerated
                  // and the tree is still walked. The first error of any other kind marks a syntax
                  // error, drops the tree and ends the loop.
                  if (!parseErrors[i].ErrorId.Equals("TypeNotFound", StringComparison.OrdinalIgnoreCase))
                  {
                     SyntaxError = true;
                     Context = "SyntaxError";
                     // Dropping the tree skips the visitor, so Elements stays null after a syntax
                     // error.
                     ast = null;
                     ReturnError($"PowerShell Parser: Error '{parseErrors[i].ErrorId}' on pos {_ExpressionOffset(parseErrors[i].Extent)}: {parseErrors[i].Message}");
                     break;
                  }
                }

                // Logs the first error whatever its kind, including a tolerated TypeNotFound.
                Log.JobO.WarnFormat("PowerShell Parser: Error '{0}' on pos {1}: {2}", parseErrors[0].ErrorId, _ExpressionOffset(parseErrors[0].Extent) , parseErrors[0].Message);
            }

            if (ast != null)
            {
                // The prefix length lets the visitor tell the prefix's own nodes apart from the
                // expression's.
                var visitor = new MyAstVisitor(_TestStartOffset_);
                ast.Visit(visitor);
                // Context and Elements are set whether or not the visitor rejected something. On
                // rejection they hold the trace up to and including the rejected node.
                Context = _CollectASTs(visitor.Context);
                Elements = _CollectASTElems(visitor.Context);
                if (visitor.Forbidden)
                {
                    ReturnError(visitor.Reason);
                }
            }
        }

        /// <summary>
        /// Gets the original Expression
        /// </summary>
        public String Expression { get; }

        /// <summary>
        /// Gets the Tokens of the last Expression
        /// </summary>
        public Token[] PSTokens { get; }

        /// <summary>
        /// Gets the ParseErrors of the last Expression
        /// </summary>
        public ParseError[] PSParseErrors { get; }

        /// <summary>
        /// Gets whether the last Expression was forbidden or not
        /// </summary>
        public bool Forbidden { get; private set; }

        /// <summary>
        /// Gets the Reason of the last Error
        /// </summary>
        public string Reason { get; private set; }

        /// <summary>
        /// Gets the Context of the last Error
        /// </summary>
        public string Context { get; private set; }

        /// <summary>
        /// Gets whether the last Expression had a SyntaxError
        /// </summary>
        public bool SyntaxError { get; private set; }

        /// <summary>
        /// Gets the Elements of successful validated Expression Context
        /// </summary>
        public string[] Elements { get; private set; }

        /// <summary>
        /// Records a rejection; the result is always true and the constructor does not use it.
        /// </summary>
        private bool ReturnError(string reason)
        {
            Forbidden = true;
            Reason = reason;
            return true;
        }

        #endregion ExpressionValidation
    }
}
