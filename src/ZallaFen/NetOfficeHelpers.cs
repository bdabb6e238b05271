using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GardaDor;
using NetOffice.OfficeApi;
using NetOffice.VBIDEApi;
using NetOffice.VBIDEApi.Enums;
using ZallaFen.VBE;

namespace ZallaFen
{
    /// <summary>
    /// Access and VBE functions on the NetOffice objects of the settings' Access application
    /// </summary>
    public static class NetOfficeHelpers
    {
        private static readonly Regex _regexDeclaration = new Regex(@"^\s*(?:(Public|Private|Friend)\s+)?(?:Static\s+)?(Sub|Function|Property\s+Get|Property\s+Let|Property\s+Set)\b", RegexOptions.IgnoreCase);

        #region Access controls
        /// <summary>
        /// Access's active control, null when none
        /// </summary>
        public static NetOffice.AccessApi.Control ActiveControl(Setting settings)
        {
            NetOffice.AccessApi.Control ctlReturn = null;
            try
            {
                ctlReturn = settings.AccessApplication.Screen.ActiveControl;
            }
            catch (Exception error)
            {
                AddInHelpers.StoreLastError(error, settings, "ActiveControl");
            }
            return ctlReturn;
        }

        public static long GetControlType(NetOffice.AccessApi.Control control, Setting settings)
        {
            return control.ControlType;
        }

        /// <summary>
        /// The control wrapped as its own type (a TextBox for a text box), null when there is none
        /// </summary>
        public static object GetCorrectedControlFromControl(NetOffice.AccessApi.Control control, Setting settings)
        {
            return GetControlType(control, settings) == (long)NetOffice.AccessApi.Enums.AcControlType.acTextBox ? new NetOffice.AccessApi.TextBox(control, control.UnderlyingObject) : null;
        }

        public static void SetValueToControl(NetOffice.AccessApi.Control control, string sValue, Setting settings)
        {
            control.Value = sValue;
        }
        #endregion

        #region Code
        /// <summary>
        /// Cursor of the active code pane, null without one
        /// </summary>
        public static VBECodePosition GetCode_Position(Setting settings)
        {
            CodePane codePane = settings.AccessApplication.VBE.ActiveCodePane;
            if (codePane == null)
            {
                return null;
            }
            codePane.GetSelection(out int iStartLine, out int iStartColumn, out int iEndLine, out int iEndColumn);
            return new VBECodePosition { Modulename = codePane.CodeModule.Name, Line = iStartLine, Column = iStartColumn };
        }

        /// <summary>
        /// The selected text of the active code pane; lines as in VBECodeProcedure.GetCodeSelection,
        /// null without a selection
        /// </summary>
        public static VBECodeSelection GetCode_Context(Setting settings)
        {
            CodePane codePane = settings.AccessApplication.VBE.ActiveCodePane;
            if (codePane == null)
            {
                return null;
            }
            codePane.GetSelection(out int iStartLine, out int iStartColumn, out int iEndLine, out int iEndColumn);
            if (iStartLine == iEndLine && iStartColumn == iEndColumn)
            {
                return null;
            }
            // A selection that ends at column 1 of a later line ends at the end of the line before it
            if (iEndColumn == 1 && iEndLine > iStartLine)
            {
                iEndLine--;
                iEndColumn = codePane.CodeModule.Lines(iEndLine, 1).Length + 1;
            }
            string[] lines = codePane.CodeModule.Lines(iStartLine, iEndLine - iStartLine + 1).SplitInLines();
            lines[lines.Length - 1] = lines[lines.Length - 1].Substring(0, Math.Min(iEndColumn - 1, lines[lines.Length - 1].Length));
            lines[0] = lines[0].Substring(Math.Min(iStartColumn - 1, lines[0].Length));
            return new VBECodeSelection { Modulename = codePane.CodeModule.Name, Code = string.Join("\r\n", lines), StartLine = iStartLine - 1, StartColumn = iStartColumn, EndLine = iEndLine - 1, EndColumn = iEndColumn };
        }

        /// <summary>
        /// With bProcedure the whole procedure around the line, else the line only; null in the declarations
        /// </summary>
        public static VBECodeSelection GetCode_Context(Setting settings, VBECodePosition position, bool bProcedure)
        {
            CodeModule codeModule = settings.AccessApplication.VBE.ActiveVBProject.VBComponents[position.Modulename].CodeModule;
            string sProcName = codeModule.ProcOfLine(position.Line, out vbext_ProcKind procKind);
            if (string.IsNullOrEmpty(sProcName))
            {
                return null;
            }
            if (bProcedure)
            {
                return VBECodeModule.CreateProcedure(codeModule, GetCode_ModuleCode(settings, position.Modulename), sProcName, procKind).GetCodeSelection();
            }
            string sLine = codeModule.Lines(position.Line, 1);
            return new VBECodeSelection { Modulename = position.Modulename, Code = sLine, StartLine = position.Line - 1, StartColumn = 1, EndLine = position.Line - 1, EndColumn = sLine.Length };
        }

        public static string GetCode_ModuleCode(Setting settings, string sModuleName)
        {
            CodeModule codeModule = settings.AccessApplication.VBE.ActiveVBProject.VBComponents[sModuleName].CodeModule;
            return codeModule.Lines(1, codeModule.CountOfLines);
        }

        /// <summary>
        /// Accessibility of a declaration line; without a keyword VBA makes it public
        /// </summary>
        public static MemberAccessibility GetCode_Accessibility(string sLine)
        {
            Match match = _regexDeclaration.Match(sLine);
            switch (match.Success ? match.Groups[1].Value.ToLower() : null)
            {
                case null: return MemberAccessibility.ma_Unknown;
                case "private": return MemberAccessibility.ma_Private;
                case "friend": return MemberAccessibility.ma_Friend;
                default: return MemberAccessibility.ma_Public;
            }
        }

        public static MemberType GetCode_MemberType(string sLine)
        {
            Match match = _regexDeclaration.Match(sLine);
            switch (match.Success ? Regex.Replace(match.Groups[2].Value.ToLower(), @"\s+", " ") : "")
            {
                case "sub": return MemberType.mt_Sub;
                case "function": return MemberType.mt_Function;
                case "property get": return MemberType.mt_PropertyGetter;
                case "property let": return MemberType.mt_PropertyLetter;
                case "property set": return MemberType.mt_PropertySetter;
                default: return MemberType.mt_Unknown;
            }
        }

        /// <summary>
        /// Adds the code as a module of the active VBA project, named after the file: .cls as class
        /// module, else standard module; a module of that name is replaced
        /// </summary>
        public static bool ImportModuleFromString(Setting settings, string sFileName, string sCode)
        {
            bool bReturn = false;
            try
            {
                VBComponents components = settings.AccessApplication.VBE.ActiveVBProject.VBComponents;
                string sModuleName = Path.GetFileNameWithoutExtension(sFileName);
                VBComponent existing = components.FirstOrDefault(c => c.Name.Equals(sModuleName, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    components.Remove(existing);
                }
                VBComponent component = components.Add(sFileName.EndsWith(".cls", StringComparison.OrdinalIgnoreCase) ? vbext_ComponentType.vbext_ct_ClassModule : vbext_ComponentType.vbext_ct_StdModule);
                component.Name = sModuleName;
                component.CodeModule.AddFromString(sCode);
                bReturn = true;
            }
            catch (Exception error)
            {
                AddInHelpers.StoreLastError(error, settings, "ImportModuleFromString");
            }
            return bReturn;
        }
        #endregion

        #region References
        public static bool CheckReference(Setting settings, string sName)
        {
            return settings.AccessApplication.VBE.ActiveVBProject.References.Any(r => r.Name.Equals(sName, StringComparison.OrdinalIgnoreCase));
        }

        public static bool AddReference_Guid(Setting settings, string sGuid)
        {
            return AddReference(settings, "AddReference_Guid", references => references.AddFromGuid(sGuid, 0, 0));
        }

        public static bool AddReference_Path(Setting settings, string sPath)
        {
            return AddReference(settings, "AddReference_Path", references => references.AddFromFile(sPath));
        }

        private static bool AddReference(Setting settings, string sFunction, Action<References> add)
        {
            bool bReturn = false;
            try
            {
                add(settings.AccessApplication.VBE.ActiveVBProject.References);
                bReturn = true;
            }
            catch (Exception error)
            {
                AddInHelpers.StoreLastError(error, settings, sFunction);
            }
            return bReturn;
        }
        #endregion

        #region Command bars
        public static bool BarExists(Setting settings, string sName)
        {
            return settings.AccessApplication.VBE.CommandBars.Any(b => b.Name.Equals(sName, StringComparison.OrdinalIgnoreCase));
        }

        public static ParamString GetCommandBarPosition(Setting settings, CommandBar commandBar)
        {
            return new ParamString("Position=" + (int)commandBar.Position + "|RowIndex=" + commandBar.RowIndex + "|Top=" + commandBar.Top + "|Left=" + commandBar.Left);
        }

        public static CommandBarButton FindButtonByTag(Setting settings, List<CommandBarButton> lstButtons, string sTag)
        {
            return lstButtons.Find(b => b.Tag == sTag);
        }

        /// <summary>
        /// Shows the shortcut in the button's tooltip
        /// </summary>
        public static void AssignHotKey(Setting settings, CommandBarButton button, HotKey hotKey)
        {
            if (button != null)
            {
                button.TooltipText = button.Caption + " (" + hotKey.ToString() + ")";
            }
        }

        public static void RemoveHotKey(Setting settings, CommandBarButton button)
        {
            if (button != null)
            {
                button.TooltipText = button.Caption;
            }
        }
        #endregion
    }
}
