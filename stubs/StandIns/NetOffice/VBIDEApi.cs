// Stand-in for NetOffice and MS Access: the VBA editor (VBE) of the in-memory Access, with one
// VBA project, its modules and the VBE's line conventions (1-based lines; a procedure starts on
// the line after the previous one's End line, or after the declarations).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NetOffice.OfficeApi;
using NetOffice.VBIDEApi.Enums;

namespace NetOffice.VBIDEApi
{
    public class VBE : COMObject
    {
        public VBE(COMObject parentObject) : base(parentObject, null)
        {
            CommandBars = new CommandBars(this);
            // Only the Code Window popup is created here; the real VBE already holds its built-in
            // bars, such as the menu bar and the Standard toolbar.
            CommandBars.Add("Code Window", OfficeApi.Enums.MsoBarPosition.msoBarPopup, false, false);
        }

        public VBProject ActiveVBProject { get; set; }
        public CodePane ActiveCodePane { get; set; }
        public CommandBars CommandBars { get; private set; }
        public Window MainWindow { get; } = new Window();
    }

    public class Window
    {
        /// <summary>Handle of the window that shows the VBE; 0 while it is not shown</summary>
        public int HWnd { get; set; }
    }

    /// <summary>The VBE add-in object that Access hands to OnConnection</summary>
    public class AddIn : COMObject
    {
        public AddIn(COMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
    }

    public class VBProject : COMObject
    {
        public VBProject(COMObject parentObject) : base(parentObject, null)
        {
            VBComponents = new VBComponents(this);
            References = new References(this);
        }

        public VBComponents VBComponents { get; private set; }
        public References References { get; private set; }
    }

    public class VBComponents : COMObject, IEnumerable<VBComponent>
    {
        private readonly List<VBComponent> _lstComponents = new List<VBComponent>();

        public VBComponents(COMObject parentObject) : base(parentObject, null) { }

        public VBComponent this[string name]
        {
            // A missing name throws ArgumentException here, while the real collection raises a COM
            // error.
            get { return _lstComponents.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("Subscript out of range: " + name); }
        }

        /// <summary>Adds an empty module named Module1, Class1 ... as the VBE does</summary>
        public VBComponent Add(vbext_ComponentType componentType)
        {
            string sBase = componentType == vbext_ComponentType.vbext_ct_ClassModule ? "Class" : "Module";
            int i = 1;
            while (_lstComponents.Any(c => c.Name.Equals(sBase + i, StringComparison.OrdinalIgnoreCase)))
            {
                i++;
            }
            VBComponent component = new VBComponent(this, sBase + i, componentType);
            _lstComponents.Add(component);
            return component;
        }

        public void Remove(VBComponent component)
        {
            _lstComponents.Remove(component);
        }

        public IEnumerator<VBComponent> GetEnumerator() { return _lstComponents.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class VBComponent : COMObject
    {
        public VBComponent(COMObject parentObject, string name, vbext_ComponentType componentType) : base(parentObject, null)
        {
            Name = name;
            Type = componentType;
            CodeModule = new CodeModule(this);
        }

        public string Name { get; set; }
        public vbext_ComponentType Type { get; private set; }
        public CodeModule CodeModule { get; private set; }
    }

    public class CodeModule : COMObject
    {
        /// <summary>
        /// Only declarations written on one line are matched here; the VBE also reads declarations
        /// split with line continuations.
        /// </summary>
        private static readonly Regex _regexDeclaration = new Regex(@"^\s*(?:(?:Public|Private|Friend)\s+)?(?:Static\s+)?(?:(Sub|Function)|Property\s+(Get|Let|Set))\s+(\w+)", RegexOptions.IgnoreCase);
        private static readonly Regex _regexEnd = new Regex(@"^\s*End\s+(Sub|Function|Property)\b", RegexOptions.IgnoreCase);
        private readonly List<string> _lstLines = new List<string>();

        public CodeModule(VBComponent parentObject) : base(parentObject, null)
        {
            Parent = parentObject;
            CodePane = new CodePane(this);
        }

        public VBComponent Parent { get; private set; }
        public string Name { get { return Parent.Name; } }
        public CodePane CodePane { get; private set; }
        public int CountOfLines { get { return _lstLines.Count; } }

        /// <summary>The lines before the first procedure, up to the last one that is neither blank nor a comment</summary>
        public int CountOfDeclarationLines
        {
            get
            {
                return StartAfterDeclarations(Procedures().Select(p => p.BodyLine).DefaultIfEmpty(_lstLines.Count + 1).First()) - 1;
            }
        }

        public string Lines(int startLine, int count)
        {
            if (count == 0)
            {
                return "";
            }
            CheckLine(startLine, count);
            return string.Join("\r\n", _lstLines.GetRange(startLine - 1, Math.Min(count, _lstLines.Count - startLine + 1)));
        }

        /// <summary>Inserts the text, which may hold several lines, before the line</summary>
        public void InsertLines(int line, string code)
        {
            if (line < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(line));
            }
            _lstLines.InsertRange(Math.Min(line - 1, _lstLines.Count), code.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None));
        }

        public void DeleteLines(int startLine, int count = 1)
        {
            CheckLine(startLine, count);
            _lstLines.RemoveRange(startLine - 1, Math.Min(count, _lstLines.Count - startLine + 1));
        }

        /// <summary>Adds the text after the declarations, ahead of the first procedure</summary>
        public void AddFromString(string code)
        {
            if (code.EndsWith("\r\n") || code.EndsWith("\n"))
            {
                code = code.Substring(0, code.Length - (code.EndsWith("\r\n") ? 2 : 1));
            }
            InsertLines(CountOfDeclarationLines + 1, code);
        }

        public string ProcOfLine(int line, out vbext_ProcKind procKind)
        {
            ProcInfo proc = Procedures().FirstOrDefault(p => p.StartLine <= line && line <= p.EndLine);
            procKind = proc?.Kind ?? vbext_ProcKind.vbext_pk_Proc;
            return proc?.Name ?? "";
        }

        public int ProcStartLine(string procName, vbext_ProcKind procKind) { return FindProc(procName, procKind).StartLine; }
        public int ProcBodyLine(string procName, vbext_ProcKind procKind) { return FindProc(procName, procKind).BodyLine; }
        public int ProcCountLines(string procName, vbext_ProcKind procKind) { return FindProc(procName, procKind).EndLine - FindProc(procName, procKind).StartLine + 1; }

        private void CheckLine(int startLine, int count)
        {
            if (startLine < 1 || startLine > _lstLines.Count || count < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(startLine), "Invalid line " + startLine);
            }
        }

        /// <summary>The procedure of that name and kind; as in the VBE, a property needs its own kind</summary>
        private ProcInfo FindProc(string procName, vbext_ProcKind procKind)
        {
            return Procedures().FirstOrDefault(p => p.Name.Equals(procName, StringComparison.OrdinalIgnoreCase) && p.Kind == procKind) ?? throw new ArgumentException("Sub or Function not defined: " + procName);
        }

        private List<ProcInfo> Procedures()
        {
            List<ProcInfo> lstProcs = new List<ProcInfo>();
            ProcInfo current = null;
            for (int i = 0; i < _lstLines.Count; i++)
            {
                Match match = _regexDeclaration.Match(_lstLines[i]);
                if (current == null && match.Success)
                {
                    string sKind = match.Groups[2].Value.ToLower();
                    current = new ProcInfo
                    {
                        Name = match.Groups[3].Value,
                        Kind = sKind == "get" ? vbext_ProcKind.vbext_pk_Get : sKind == "let" ? vbext_ProcKind.vbext_pk_Let : sKind == "set" ? vbext_ProcKind.vbext_pk_Set : vbext_ProcKind.vbext_pk_Proc,
                        BodyLine = i + 1
                    };
                }
                else if (current != null && _regexEnd.IsMatch(_lstLines[i]))
                {
                    current.EndLine = i + 1;
                    lstProcs.Add(current);
                    current = null;
                }
            }
            for (int i = 0; i < lstProcs.Count; i++)
            {
                lstProcs[i].StartLine = i > 0 ? lstProcs[i - 1].EndLine + 1 : StartAfterDeclarations(lstProcs[0].BodyLine);
            }
            return lstProcs;
        }

        private int StartAfterDeclarations(int iBodyLine)
        {
            int iLine = iBodyLine - 1;
            while (iLine > 0 && (_lstLines[iLine - 1].Trim().Length == 0 || _lstLines[iLine - 1].TrimStart().StartsWith("'")))
            {
                iLine--;
            }
            return iLine + 1;
        }

        private class ProcInfo
        {
            public string Name;
            public vbext_ProcKind Kind;
            public int StartLine;
            public int BodyLine;
            public int EndLine;
        }
    }

    public class CodePane : COMObject
    {
        private int[] _selection = { 1, 1, 1, 1 };

        public CodePane(CodeModule parentObject) : base(parentObject, null)
        {
            CodeModule = parentObject;
        }

        public CodeModule CodeModule { get; private set; }

        /// <summary>1-based; start and end are the same when nothing is selected</summary>
        public void GetSelection(out int startLine, out int startColumn, out int endLine, out int endColumn)
        {
            startLine = _selection[0];
            startColumn = _selection[1];
            endLine = _selection[2];
            endColumn = _selection[3];
        }

        public void SetSelection(int startLine, int startColumn, int endLine, int endColumn)
        {
            _selection = new[] { startLine, startColumn, endLine, endColumn };
        }
    }

    public class References : COMObject, IEnumerable<Reference>
    {
        /// <summary>Type libraries registered on this machine: GUID, name, file</summary>
        private static readonly string[][] _typeLibraries =
        {
            new[] { "{420B2830-E718-11CF-893D-00A0C9054228}", "Scripting", @"C:\Windows\System32\scrrun.dll" }
        };
        private readonly List<Reference> _lstReferences = new List<Reference> { new Reference(null, "VBA"), new Reference(null, "Access") };

        public References(COMObject parentObject) : base(parentObject, null) { }

        /// <summary>
        /// major and minor are ignored, and only the one GUID in the table resolves; the VBE looks
        /// the GUID and version up among the type libraries registered on the machine. AddFromFile
        /// likewise knows only that one path, where the VBE loads any file holding a type library.
        /// </summary>
        public Reference AddFromGuid(string guid, int major, int minor)
        {
            string sGuid = "{" + guid.Trim('{', '}').ToUpper() + "}";
            return Add(_typeLibraries.FirstOrDefault(t => t[0] == sGuid) ?? throw new ArgumentException("Error loading type library " + guid));
        }

        public Reference AddFromFile(string fileName)
        {
            return Add(_typeLibraries.FirstOrDefault(t => t[2].Equals(fileName, StringComparison.OrdinalIgnoreCase)) ?? throw new FileNotFoundException("Error loading DLL", fileName));
        }

        private Reference Add(string[] typeLibrary)
        {
            if (_lstReferences.Any(r => r.Name == typeLibrary[1]))
            {
                throw new InvalidOperationException("Name conflicts with existing module, project, or object library");
            }
            Reference reference = new Reference(this, typeLibrary[1]);
            _lstReferences.Add(reference);
            return reference;
        }

        public IEnumerator<Reference> GetEnumerator() { return _lstReferences.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Reference : COMObject
    {
        public Reference(COMObject parentObject, string name) : base(parentObject, null)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}

namespace NetOffice.VBIDEApi.Enums
{
    public enum vbext_ProcKind { vbext_pk_Proc = 0, vbext_pk_Let = 1, vbext_pk_Set = 2, vbext_pk_Get = 3 }
    public enum vbext_ComponentType { vbext_ct_StdModule = 1, vbext_ct_ClassModule = 2 }
}
