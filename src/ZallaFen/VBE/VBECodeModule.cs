/*
 * Reads one module of the active Access VBA project through the VBE when constructed and keeps one
 * entry for each procedure the VBE reports. The constructor walks the lines after the declarations
 * section, asks ProcOfLine which procedure owns a line and then jumps past all of that procedure's
 * lines. CreateProcedure builds each entry from its full declaration plus the module text, which
 * is read once and shared. ModifiedDate records when the module was read, and GetProcedure looks
 * procedures up by name, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using NetOffice.VBIDEApi;
using NetOffice.VBIDEApi.Enums;

namespace ZallaFen.VBE
{
    /// <summary>
    /// A VBA module with its procedures, read once from the VBE
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class VBECodeModule
    {
        public VBECodeModule(NetOffice.AccessApi.Application accessApplication, string moduleName)
        {
            ModuleName = moduleName;
            Procedures = new List<VBECodeProcedure>();
            CodeModule codeModule = accessApplication.VBE.ActiveVBProject.VBComponents[moduleName].CodeModule;
            string sModuleCode = codeModule.Lines(1, codeModule.CountOfLines);
            // VBE lines are numbered from 1, and the declarations section is skipped because no
            // procedure owns its lines.
            int iLine = codeModule.CountOfDeclarationLines + 1;
            while (iLine <= codeModule.CountOfLines)
            {
                vbext_ProcKind procKind;
                string sProcName = codeModule.ProcOfLine(iLine, out procKind);
                if (string.IsNullOrEmpty(sProcName))
                {
                    // A line outside any procedure is stepped over one at a time.
                    iLine++;
                    continue;
                }
                Procedures.Add(CreateProcedure(codeModule, sModuleCode, sProcName, procKind));
                // Start line plus line count is the first line after the procedure: a start of 10
                // with 5 lines continues at 15. procKind keeps a Property Get and a Property Let
                // of the same name apart.
                iLine = codeModule.ProcStartLine(sProcName, procKind) + codeModule.ProcCountLines(sProcName, procKind);
            }
            ModifiedDate = DateTime.Now;
        }

        public string ModuleName { get; private set; }

        [TypeConverter(typeof(ListConverter))]
        public List<VBECodeProcedure> Procedures { get; private set; }

        public ObjectState ObjectState { get; set; }
        public DateTime ModifiedDate { get; set; }

        /// <summary>
        /// Find returns null when no procedure has that name.
        /// </summary>
        public VBECodeProcedure GetProcedure(string sProcName)
        {
            return Procedures.Find(p => p.ProcName.Equals(sProcName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The procedure with the declaration (continuation lines joined) that the VBE gives for it
        /// </summary>
        internal static VBECodeProcedure CreateProcedure(CodeModule codeModule, string sModuleCode, string sProcName, vbext_ProcKind procKind)
        {
            int iBodyLine = codeModule.ProcBodyLine(sProcName, procKind);
            string sSignatureLine = codeModule.Lines(iBodyLine, 1);
            // Physical lines ending in " _" are appended, with their line breaks, until a line
            // does not end that way or the module ends.
            for (int i = iBodyLine + 1; sSignatureLine.EndsWith(" _") && i <= codeModule.CountOfLines; i++)
            {
                sSignatureLine += "\r\n" + codeModule.Lines(i, 1);
            }
            return new VBECodeProcedure(sProcName, codeModule, sModuleCode, NetOfficeHelpers.GetCode_Accessibility(sSignatureLine), NetOfficeHelpers.GetCode_MemberType(sSignatureLine), sSignatureLine, iBodyLine - 1);
        }

        public override string ToString()
        {
            return ModuleName;
        }
    }
}
