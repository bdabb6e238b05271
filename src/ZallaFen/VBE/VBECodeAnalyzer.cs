/*
 * Parses VBA source text with regular expressions to get a procedure's signature, its declared
 * variables, the names it calls and its comments. Every entry point except ExtractComments first
 * joins line continuations, so a statement split over several physical lines is matched as one.
 * ExtractFunctionCalls takes the results of ExtractFunctionSignature and ExtractVariables and uses
 * their names to tell real calls from parameters, variables and array reads. The private helpers
 * find comment starts, blank out string literals and split lists at commas that are outside
 * brackets and quotes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ZallaFen.VBE
{
    /// <summary>
    /// Reads signature, variables, calls and comments from VBA code
    /// </summary>
    public static class VBECodeAnalyzer
    {
        public const string VBAKeywords = "And As Boolean ByRef ByVal Byte Call Case Const Currency Date Debug Declare Dim Do Double Each Else ElseIf End Enum Erase Error Exit Explicit False For Friend Function Get GoSub GoTo If Implements In Integer Is Let Like Long Loop Me Mod New Next Not Nothing Null Object On Option Optional Or ParamArray Preserve Print Private Property Public RaiseEvent ReDim Rem Resume Return Select Set Single Static Step Stop String Sub Then To True Type TypeOf Until Variant Wend While With WithEvents Xor";
        /// <summary>
        /// The set ignores case, as VBA does, so dim, Dim and DIM are all skipped as call names.
        /// </summary>
        private static readonly HashSet<string> _keywords = new HashSet<string>(VBAKeywords.Split(' '), StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Multiline lets ^ match at every line start, so the first declaration anywhere in the
        /// text is found. Group 1 is the name, and the match ends just past the opening bracket,
        /// where the parameter list begins. Declare statements never match, because Declare is not
        /// among the prefixes allowed before Sub or Function.
        /// </summary>
        private static readonly Regex _regexDeclaration = new Regex(@"^\s*(?:(?:Public|Private|Friend)\s+)?(?:Static\s+)?(?:Sub|Function|Property\s+(?:Get|Let|Set))\s+(\w+)\s*\(", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        /// <summary>
        /// Groups: 1 Optional, 2 ByVal or ByRef, 3 the name without a trailing () of an array, 4
        /// the type after an optional New, 5 the default. For example, "Optional ByVal n As Long =
        /// 5" gives Optional, ByVal, n, Long and 5. The pattern is anchored at both ends, so any
        /// part with other words fails to match.
        /// </summary>
        private static readonly Regex _regexParameter = new Regex(@"^(Optional\s+)?(?:(ByVal|ByRef)\s+)?(?:ParamArray\s+)?(\w+)(?:\(\))?(?:\s+As\s+(?:New\s+)?([\w.]+))?(?:\s*=\s*(.+))?$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Needs Dim, Static or Const, with an optional Public or Private before it. The lookahead
        /// keeps "Static Sub" and "Static Function" out. A line like "Public x As Long" has none of
        /// the three words and is not matched.
        /// </summary>
        private static readonly Regex _regexVariables = new Regex(@"^\s*(?:(?:Public|Private)\s+)?(?:Dim|Static|Const)\s+(?!(?:Sub|Function|Property)\b)(.+)$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Applied to each comma-separated part. Array bounds such as (1 To 10) are skipped, and
        /// the end is not anchored, so "MAX As Long = 10" gives MAX and Long and ignores the value.
        /// </summary>
        private static readonly Regex _regexVariable = new Regex(@"^(?:WithEvents\s+)?(\w+)(?:\(.*?\))?(?:\s+As\s+(?:New\s+)?([\w.]+))?", RegexOptions.IgnoreCase);
        /// <summary>
        /// Three alternatives: 1 is a name directly followed by "(" with no dot or word character
        /// before it, which leaves out obj.Method(; 2 is the name after Call; 3 is a name at
        /// statement start followed by the end or by an argument that does not begin with =, ., (
        /// or :, as in "DoIt 1, 2". Array reads like a(1) also match 1.
        /// </summary>
        private static readonly Regex _regexCall = new Regex(@"(?<![.\w])(\w+)\s*\(|\bCall\s+(\w+)|^\s*(\w+)(?=\s*$|\s+[^=\s.(:])", RegexOptions.IgnoreCase);

        /// <summary>
        /// The first Sub/Function/Property declaration; code without one gives an empty signature
        /// </summary>
        public static VBECodeProcedureSignature ExtractFunctionSignature(string sCode)
        {
            VBECodeProcedureSignature signature = new VBECodeProcedureSignature();
            string sJoined = JoinContinuations(sCode);
            Match match = _regexDeclaration.Match(sJoined);
            if (match.Success)
            {
                signature.FunctionName = match.Groups[1].Value;
                // Depth counting starts just past the opening bracket, so nested brackets such as
                // a default of Array(1, 2) stay inside the list. If the list never closes, iEnd is
                // the text length and everything to the end is taken.
                int iEnd = FindClosingBracket(sJoined, match.Index + match.Length);
                // An empty list "()" gives no parts, because SplitTopLevel drops a blank last
                // part. Commas inside brackets or quotes do not split.
                foreach (string sPart in SplitTopLevel(sJoined.Substring(match.Index + match.Length, iEnd - match.Index - match.Length), ','))
                {
                    // A part that does not fit the parameter pattern is skipped without an error.
                    Match param = _regexParameter.Match(sPart.Trim());
                    if (param.Success)
                    {
                        // VBA passes arguments ByRef and types them Variant when nothing is
                        // written, so those are filled in here; a missing default stays null.
                        signature.Parameters.Add(new VBEParameter
                        {
                            IsOptional = param.Groups[1].Success,
                            ReferenceType = param.Groups[2].Success ? param.Groups[2].Value : "ByRef",
                            Name = param.Groups[3].Value,
                            DataType = param.Groups[4].Success ? param.Groups[4].Value : "Variant",
                            DefaultValue = param.Groups[5].Success ? param.Groups[5].Value.Trim() : null
                        });
                    }
                }
                // The return type is looked for only right after the closing bracket: "Function
                // F(a) As String" gives String, while a Sub or an untyped Function gives "". When
                // iEnd equals the length, iEnd + 1 would pass the end, so Math.Min turns it into
                // Substring(length), which is "".
                Match returnType = Regex.Match(sJoined.Substring(Math.Min(iEnd + 1, sJoined.Length)), @"^\s*As\s+([\w.]+)", RegexOptions.IgnoreCase);
                signature.ReturnType = returnType.Success ? returnType.Groups[1].Value : "";
            }
            return signature;
        }

        /// <summary>
        /// Dim, Static and Const declarations, comma lists included
        /// </summary>
        public static List<VBEParameter> ExtractVariables(string sCode)
        {
            List<VBEParameter> lstReturn = new List<VBEParameter>();
            foreach (string sLine in JoinContinuations(sCode).SplitInLines())
            {
                // The comment is cut off first, so in "Dim a As Long ' b, c" only a is found.
                Match match = _regexVariables.Match(StripCommentsAndStrings(sLine));
                foreach (string sPart in match.Success ? SplitTopLevel(match.Groups[1].Value, ',') : new List<string>())
                {
                    Match variable = _regexVariable.Match(sPart.Trim());
                    if (variable.Success)
                    {
                        // As in VBA, "Dim a, b As Long" gives a as Variant and b as Long. The
                        // reference type and Optional flag are left unset.
                        lstReturn.Add(new VBEParameter { Name = variable.Groups[1].Value, DataType = variable.Groups[2].Success ? variable.Groups[2].Value : "Variant" });
                    }
                }
            }
            return lstReturn;
        }

        /// <summary>
        /// Unqualified names used as calls, without keywords, the procedure itself, its parameters
        /// and variables; each once, in order
        /// </summary>
        public static List<VBECallFunction> ExtractFunctionCalls(string sCode, VBECodeProcedureSignature signature, List<VBEParameter> lstVariables)
        {
            // This is a copy with the same case rule, so adding names here never changes
            // _keywords.
            HashSet<string> hsSkip = new HashSet<string>(_keywords, StringComparer.OrdinalIgnoreCase);
            // The ?? keeps a null name out of the set.
            hsSkip.Add(signature.FunctionName ?? "");
            hsSkip.UnionWith(signature.Parameters.Select(p => p.Name));
            hsSkip.UnionWith(lstVariables.Select(v => v.Name));
            List<VBECallFunction> lstReturn = new List<VBECallFunction>();
            string[] lines = JoinContinuations(sCode).SplitInLines();
            // The declaration line names the procedure and its parameters, not calls
            foreach (string sLine in lines.Where(l => !_regexDeclaration.IsMatch(l)))
            {
                // Splitting at colons, Then and Else turns each colon-joined statement and each
                // single-line If branch into a statement start for the third pattern: "If x Then
                // DoIt" yields DoIt.
                foreach (string sStatement in Regex.Split(StripCommentsAndStrings(sLine), @":|\bThen\b|\bElse\b", RegexOptions.IgnoreCase))
                {
                    foreach (Match match in _regexCall.Matches(sStatement))
                    {
                        string sName = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
                        if (!hsSkip.Contains(sName))
                        {
                            // Each name is also added to hsSkip, so every name appears once, in
                            // the order it was first found.
                            hsSkip.Add(sName);
                            // Arguments are not parsed, so Parameters is always empty.
                            lstReturn.Add(new VBECallFunction { FunctionName = sName, Parameters = new List<VBEParameter>() });
                        }
                    }
                }
            }
            return lstReturn;
        }

        /// <summary>
        /// The text after a ' outside string literals, or after Rem
        /// </summary>
        public static List<string> ExtractComments(string sCode)
        {
            List<string> lstReturn = new List<string>();
            // Physical lines are used as they are, without joining continuations.
            foreach (string sLine in sCode.SplitInLines())
            {
                int iPos = FindComment(sLine);
                if (iPos >= 0)
                {
                    // iPos + 1 skips the apostrophe, so "x = 1 ' set x" gives "set x".
                    lstReturn.Add(sLine.Substring(iPos + 1).Trim());
                }
                else if (Regex.IsMatch(sLine, @"^\s*Rem\s", RegexOptions.IgnoreCase))
                {
                    // Substring(3) removes Rem once leading blanks are trimmed. A Rem after a
                    // colon on a code line is not found, because the pattern needs Rem at the
                    // start of the line.
                    lstReturn.Add(sLine.TrimStart().Substring(3).Trim());
                }
            }
            return lstReturn;
        }

        #region Helpers
        private static string JoinContinuations(string sCode)
        {
            // A space or tab, then _, then the line break and the next line's leading blanks
            // become one space: "Sub F(a, _" followed by "    b)" becomes "Sub F(a, b)". A blank
            // is needed before the _, so a name ending in an underscore is left as it is. Null
            // gives "".
            return Regex.Replace(sCode ?? "", @"\s_[ \t]*\r?\n\s*", " ");
        }

        /// <summary>Position of the ' that starts a comment, -1 without one</summary>
        private static int FindComment(string sLine)
        {
            // Each quote flips the state, so a doubled quote inside a literal flips it twice and
            // leaves it unchanged. An apostrophe counts only outside a literal.
            bool bInString = false;
            for (int i = 0; i < sLine.Length; i++)
            {
                if (sLine[i] == '"')
                {
                    bInString = !bInString;
                }
                else if (sLine[i] == '\'' && !bInString)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>The line without its comment and with empty string literals</summary>
        private static string StripCommentsAndStrings(string sLine)
        {
            int iPos = FindComment(sLine);
            // The comment is found before literals are emptied, so an apostrophe inside a string
            // does not cut the line. Emptying keeps code-like text in strings from being read:
            // MsgBox "Foo(1)" becomes MsgBox "" and Foo is not taken as a call.
            return Regex.Replace(iPos >= 0 ? sLine.Substring(0, iPos) : sLine, "\"[^\"]*\"", "\"\"");
        }

        /// <summary>
        /// Returns the index of the ')' that matches a bracket just before iStart, or the text
        /// length when none matches.
        /// </summary>
        private static int FindClosingBracket(string sText, int iStart)
        {
            int iDepth = 1;
            for (int i = iStart; i < sText.Length; i++)
            {
                iDepth += sText[i] == '(' ? 1 : sText[i] == ')' ? -1 : 0;
                if (iDepth == 0)
                {
                    return i;
                }
            }
            return sText.Length;
        }

        /// <summary>Splits at the separator outside brackets and string literals</summary>
        private static List<string> SplitTopLevel(string sText, char separator)
        {
            List<string> lstReturn = new List<string>();
            StringBuilder sbPart = new StringBuilder();
            int iDepth = 0;
            bool bInString = false;
            foreach (char c in sText)
            {
                // XOR with the quote test flips the in-string state at every quote, and brackets
                // inside a literal leave the depth unchanged.
                bInString ^= c == '"';
                iDepth += bInString ? 0 : c == '(' ? 1 : c == ')' ? -1 : 0;
                // "a, Array(1, 2), "x,y"" splits into three parts, because only top-level commas
                // outside quotes separate.
                if (c == separator && iDepth == 0 && !bInString)
                {
                    lstReturn.Add(sbPart.ToString());
                    sbPart.Clear();
                }
                else
                {
                    sbPart.Append(c);
                }
            }
            // Only a blank last part is dropped: "a," gives ["a"], while ",a" gives ["", "a"], and
            // empty text gives no parts.
            if (sbPart.ToString().Trim().Length > 0)
            {
                lstReturn.Add(sbPart.ToString());
            }
            return lstReturn;
        }
        #endregion
    }
}
