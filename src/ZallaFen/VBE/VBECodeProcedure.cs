using System;
using System.Collections.Generic;

using NetOffice;
using NetOffice.VBIDEApi;
using NetOffice.VBIDEApi.Enums;
using System.ComponentModel;

namespace ZallaFen.VBE
{
    #region Public methods
    /// <summary>
    /// Holds one VBA procedure of a code module. The constructor finds its position and fills code,
    /// signature, local variables and calls at once. ExpandableObjectConverter lets a property grid
    /// expand the object.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class VBECodeProcedure
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ProcName">Procname</param>
        /// <param name="codeModule">Code module of the procedure</param>
        public VBECodeProcedure(string ProcName, CodeModule codeModule, string ModuleCode, MemberAccessibility memberAccessibility, MemberType memberType, string signatureLine, int startLine)
        {
            _ProcName = ProcName;
            _CodeModule = codeModule;
            _accessibility = memberAccessibility;
            _memberType = memberType;
            _moduleCode = ModuleCode;
            _StartLine = startLine;
            // The signature comes from the given signature line. InitSignatur fills it only while
            // it is null, so later calls keep this value.
            _signature = VBECodeAnalyzer.ExtractFunctionSignature(signatureLine);
            // This must run after all fields are assigned, because it reads _moduleCode,
            // _StartLine and _ProcName.
            InitFromNonDefault();
        }
        #endregion

        #region Properties
        /// <summary>
        /// Name of the Procedure
        /// </summary>
        public string ProcName
        {
            get { return _ProcName; }
        }
        private string _ProcName;

        /// <summary>
        /// vbeCodeModule
        /// </summary>
        public CodeModule CodeModule
        {
            get { return _CodeModule; }
        }
        private CodeModule _CodeModule;

        /// <summary>
        /// Does this Procedure exist?
        /// </summary>
        public bool Exists
        {
            get { return _exists; }
        }
        private bool _exists = false;

        /// <summary>
        /// Procedure Accessibility
        /// </summary>
        public MemberAccessibility Accessibility
        {
            get { return _accessibility; }
        }
        private MemberAccessibility _accessibility = MemberAccessibility.ma_Unknown;

        public MemberType MemberType
        {
            get { return _memberType; }
        }
        private MemberType _memberType = MemberType.mt_Unknown;

        private vbext_ProcKind _ProcKind;

        public string ProcCode
        {
            get 
            {
                // The code is loaded lazily. An empty result counts as unset, so it is fetched
                // again on every access.
                if (string.IsNullOrEmpty(_ProcCode))
                {
                    _ProcCode = GetProcCode();
                }
                return _ProcCode; 
            }
        }
        private string _ProcCode;

        public int StartLine
        {
            get { return _StartLine; }
            internal set { _StartLine = value; }
        }
        private int _StartLine;

        public int EndLine
        {
            get { return _EndLine; }
            internal set { _EndLine = value; }
        }
        private int _EndLine;
        private int _ProcBodyStartLine;
        private int _ProcNoOfLines;
        private int _ProcStartLine;

        public int ProcBodyStartLine
        {
            get { return _ProcBodyStartLine; }
            internal set { _ProcBodyStartLine = value; }
        }

        /// <summary>
        /// Signatur
        /// </summary>
        public VBECodeProcedureSignature Signature
        {
            get 
            {
                if (_signature == null)
                {
                    InitSignatur();
                }
                return _signature; 
            }
        }
        private VBECodeProcedureSignature _signature;

        /// <summary>
        /// List of local var.
        /// </summary>
        [TypeConverter(typeof(ListConverter))]
        public List<VBEParameter> LocalVariables
        {
            get 
            {
                if (_localVariables == null)
                {
                    InitLocalVariables();
                }
                return _localVariables; 
            }
        }
        private List<VBEParameter> _localVariables;

        /// <summary>
        /// List of callfunctions.
        /// </summary>
        [TypeConverter(typeof(ListConverter))]
        public List<VBECallFunction> CallFunctions
        {
            get 
            {
                if (_callFunctions == null)
                {
                    InitCallFunctions();
                }
                return _callFunctions; 
            }
        }
        private List<VBECallFunction> _callFunctions;

        private string _moduleCode = "";
        private string[] _moduleCodeLines;
        #endregion

        #region Init
        private void Init()
        {
            try
            {
                //find procedure in codemodule
                //split into several lines
                ProcExists();
                if (_exists)
                {
                    // The signature line is read from the line array at index _StartLine + 1.
                    string signatureLine = this._moduleCodeLines[_StartLine + 1];
                    _accessibility = NetOfficeHelpers.GetCode_Accessibility(signatureLine);
                    _memberType = NetOfficeHelpers.GetCode_MemberType(signatureLine);

                    // Maps the member type to the vbext_ProcKind that ProcStartLine, ProcBodyLine
                    // and ProcCountLines need to tell property accessors with the same name apart.
                    // Any other member type leaves _ProcKind unchanged.
                    switch (_memberType)
                    {
                        case MemberType.mt_Function:
                        case MemberType.mt_Sub:
                            _ProcKind = vbext_ProcKind.vbext_pk_Proc;
                            break;
                        case MemberType.mt_PropertyGetter:
                            _ProcKind = vbext_ProcKind.vbext_pk_Get;
                            break;
                        case MemberType.mt_PropertyLetter:
                            _ProcKind = vbext_ProcKind.vbext_pk_Let;
                            break;
                        case MemberType.mt_PropertySetter:
                            _ProcKind = vbext_ProcKind.vbext_pk_Set;
                            break;
                    }

                    // A nonzero start line supplied by the caller is kept; else reading starts at
                    // the declaration, whose 0-based index is the body line - 1.
                    _ProcStartLine = _CodeModule.ProcStartLine(_ProcName, _ProcKind);
                    if (_StartLine == 0)
                    {
                        _StartLine = _CodeModule.ProcBodyLine(_ProcName, _ProcKind) - 1;
                    }
                    _ProcBodyStartLine = _CodeModule.ProcBodyLine(_ProcName, _ProcKind);
                    _ProcNoOfLines = _CodeModule.ProcCountLines(_ProcName, _ProcKind);
                    _ProcCode = GetProcCode();

                    InitSignatur();
                    InitLocalVariables();
                    InitCallFunctions();
                }
            }
            catch(Exception exc)
            {
                // A procedure whose lines can't be read counts as not existing.
                _exists = false;
            }
        }

        /// <summary>
        /// Works like Init, but keeps the accessibility and member type given to the constructor
        /// and derives _ProcKind from them.
        /// </summary>
        private void InitFromNonDefault()
        {
            try
            {
                //find procedure in codemodule
                //split into several lines
                ProcExists();
                if (_exists)
                {
                    _ProcKind = _memberType == MemberType.mt_PropertyGetter ? vbext_ProcKind.vbext_pk_Get : _memberType == MemberType.mt_PropertyLetter ? vbext_ProcKind.vbext_pk_Let
                        : _memberType == MemberType.mt_PropertySetter ? vbext_ProcKind.vbext_pk_Set : vbext_ProcKind.vbext_pk_Proc;
                    // A nonzero start line supplied by the caller is kept; else reading starts at
                    // the declaration, whose 0-based index is the body line - 1.
                    _ProcStartLine = _CodeModule.ProcStartLine(_ProcName, _ProcKind);
                    if (_StartLine == 0)
                    {
                        _StartLine = _CodeModule.ProcBodyLine(_ProcName, _ProcKind) - 1;
                    }
                    _ProcBodyStartLine = _CodeModule.ProcBodyLine(_ProcName, _ProcKind);
                    _ProcNoOfLines = _CodeModule.ProcCountLines(_ProcName, _ProcKind);
                    // _ProcBodyStartLine and _ProcNoOfLines must be set before this call, because
                    // GetProcCode computes _EndLine from them.
                    _ProcCode = GetProcCode();

                    // The order matters: InitCallFunctions uses the signature and the local
                    // variables.
                    InitSignatur();
                    InitLocalVariables();
                    InitCallFunctions();
                }
            }
            catch (Exception exc)
            {
                // A procedure whose lines can't be read counts as not existing.
                _exists = false;
            }
        }

        private void InitSignatur()
        {
            if (_signature == null)
            {
                _signature = VBECodeAnalyzer.ExtractFunctionSignature(this.ProcCode);
            }
        }
        private void InitLocalVariables()
        {
            if (_localVariables == null)
            {
                _localVariables = VBECodeAnalyzer.ExtractVariables(this.ProcCode);
            }
        }
        private void InitCallFunctions()
        {
            if (_callFunctions == null)
            {
                // Reading Signature and LocalVariables fills them first if they are still null.
                _callFunctions = VBECodeAnalyzer.ExtractFunctionCalls(this.ProcCode, this.Signature, this.LocalVariables);
            }
        }
        /// <summary>
        /// Sets _exists and splits the module text into lines. The whole module text is fetched
        /// only when the caller gave none, and a start line of 0 means "unknown". Any error is
        /// swallowed, and _exists then stays false.
        /// </summary>
        private void ProcExists()
        {
            try
            {
                if (string.IsNullOrEmpty(_moduleCode))
                    _moduleCode = _CodeModule.Lines(1, _CodeModule.CountOfLines);

                _moduleCodeLines = ZallaFen.StringUtilities.SplitInLines(_moduleCode);
                int iFound = _StartLine;
                if (_StartLine == 0)
                {
                    // IndexOf gives a character offset, so it only tells whether the name occurs;
                    // the start line comes from the VBE. It starts searching at position 1, so a
                    // match at position 0 is not found. A result of -1 leaves _exists false.
                    iFound = _moduleCode.IndexOf(_ProcName, 1, StringComparison.InvariantCultureIgnoreCase);
                }
                if (iFound > 0)
                {
                    _exists = true;
                }
            }
            catch (Exception exc)
            {
            }
        }

        #endregion

        #region Methods
        /// <summary>
        /// Will extract the complete Procedure/Function
        /// </summary>
        /// <returns></returns>
        public string GetProcCode()
        {
            string procCode = "";

            try
            {
                if (_exists == true)
                {
                    // An empty end marker means the loop stops only at the computed end line.
                    string sEndString = "";

                    switch(MemberType)
                    {
                        case MemberType.mt_PropertyGetter:
                        case MemberType.mt_PropertyLetter:
                        case MemberType.mt_PropertySetter:
                            sEndString = "End Property";
                            break;
                        case MemberType.mt_Function:
                            sEndString = "End Function";
                            break;
                        case MemberType.mt_Sub:
                            sEndString = "End Sub";
                            break;
                    }

                    // The last line (0-based) is derived from the declaration's index, the line count
                    // and the lines above the declaration (body line - start line). For example,
                    // start 10, 8 lines and body at 12 (index 11) give 11 + 8 - 2 - 1 = 16, so
                    // indices 11 to 16 (lines 12 to 17) are read. _EndLine ends as the last line read.
                    _EndLine = _StartLine + _ProcNoOfLines - (_ProcBodyStartLine - _ProcStartLine) - 1;
                    for (int lineIndx = _StartLine; lineIndx <= _EndLine; lineIndx++)
                    {
                        if (lineIndx >= _moduleCodeLines.Length)
                        {
                            _EndLine = lineIndx - 1;
                            break;
                        }
                        procCode = procCode + _moduleCodeLines[lineIndx] + "\r\n";
                        // The comparison is exact, so an indented end statement or one with a
                        // trailing comment does not stop the loop early.
                        if (!string.IsNullOrEmpty(sEndString) && _moduleCodeLines[lineIndx] == sEndString)
                        {
                            _EndLine = lineIndx;
                            break;
                        }
                    }
                }

            }
            catch (Exception exc)
            {
            }

            // Returns an empty string when the procedure does not exist or reading fails.
            return procCode;
        }

        /// <summary>
        /// Returns null when the procedure does not exist. The column is 1-based.
        /// </summary>
        public VBECodePosition GetCodePosition()
        {
            VBECodePosition codePosition = null;

            if (_exists == true)
            {
                codePosition = new VBECodePosition();
                codePosition.Modulename = _CodeModule.Name;
                codePosition.Line = _StartLine;
                codePosition.Column = 1;
            }
            return codePosition;
        }

        public VBECodeSelection GetCodeSelection()
        {
            VBECodeSelection codeSelection = null;

            if (_exists == true)
            {
                codeSelection = new VBECodeSelection();
                codeSelection.Modulename = _CodeModule.Name;
                codeSelection.Code = ProcCode;
                codeSelection.StartLine = _StartLine;
                codeSelection.StartColumn = 1;
                codeSelection.EndLine = _EndLine;
                // The end column is the length of the text on the end line.
                codeSelection.EndColumn = _moduleCodeLines[codeSelection.EndLine].Length;
            }

            return codeSelection;
        }

        public override string ToString()
        {
            return ProcName;
        }

    }
    #endregion

    /// <summary>
    /// Function Signature
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class VBECodeProcedureSignature
    {
        /// <summary>
        /// FunctionName
        /// </summary>
        public string FunctionName { get; set; }

        /// <summary>
        /// List of parameters
        /// </summary>
        [TypeConverter(typeof(ListConverter))]
        public List<VBEParameter> Parameters
        {
            get
            {
                return lstParameters;
            }
            set
            {
                lstParameters = value;
            }
        }
        private List<VBEParameter> lstParameters;

        public string ReturnType { get; set; }

        /// <summary>
        /// After construction the parameter list is never null, but the setter can assign null.
        /// ToString handles that case.
        /// </summary>
        public VBECodeProcedureSignature()
        {
            lstParameters = new List<VBEParameter>();
        }

        /// <summary>
        /// ToString override
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string parameters = "";
            if (Parameters != null)
            {
                for (int i = 0; i < Parameters.Count; i++)
                {
                    if (!string.IsNullOrEmpty(parameters))
                    {
                        parameters += ", ";
                    }
                    // This produces text such as "a (String), b (Long)".
                    parameters += Parameters[i].Name + " (" + Parameters[i].DataType + ")";
                }
            }
            return FunctionName + ": " + parameters;
        }
    }

    /// <summary>
    /// Function call
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class VBECallFunction
    {
        /// <summary>
        /// FunctionName
        /// </summary>
        public string FunctionName { get; set; }

        /// <summary>
        /// List of parameters
        /// </summary>
        [TypeConverter(typeof(ListConverter))]
        public List<VBEParameter> Parameters { get; set; }

        /// <summary>
        /// ToString override
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string parameters = "";
            if (Parameters != null)
            {
                for (int i = 0; i < Parameters.Count; i++)
                {
                    if (!string.IsNullOrEmpty(parameters))
                    {
                        parameters += ", ";
                    }
                    parameters += Parameters[i].Name + " (" + Parameters[i].DataType + ")";
                }
            }
            return FunctionName + " " + parameters;
        }
    }

    /// <summary>
    /// Parameter or variable
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class VBEParameter
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public VBEParameter()
        {
            IsOptional = false;
        }

        /// <summary>
        /// Name of the Parameter
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// DataType of the Parameter
        /// </summary>
        public string DataType { get; set; }

        /// <summary>
        /// ByVal or ByRef
        /// </summary>
        public string ReferenceType { get; set; }

        /// <summary>
        /// Is Optional
        /// </summary>
        public bool IsOptional { get; set; }

        /// <summary>
        /// Default value if Optional
        /// </summary>
        public string DefaultValue { get; set; }

        /// <summary>
        /// ToString override
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return Name + " (" + DataType + ")";
        }
    }

    /// <summary>
    /// A VBECode Selection
    /// </summary>
    public class VBECodeSelection
    {
        /// <summary>
        /// Module Name
        /// </summary>
        public string Modulename { get; set; }

        /// <summary>
        /// Selected Code
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// Select start line
        /// </summary>
        public int StartLine { get; set; }

        /// <summary>
        /// Select start column
        /// </summary>
        public int StartColumn { get; set; }

        /// <summary>
        /// Select end line
        /// </summary>
        public int EndLine { get; set; }

        /// <summary>
        /// Select end column
        /// </summary>
        public int EndColumn { get; set; }
    }
}
