// Stand-in for ScintillaNET (not served here): the Scintilla editor control as a multiline
// TextBox with the members the add-in calls. Lexer, keywords and margins are kept; highlighting
// is not drawn.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ScintillaNET
{
    public enum WrapMode { None, Word, Char }
    public enum IndentView { None, Real, LookForward, LookBoth }
    public enum Lexer { Null, Vb }

    public class Scintilla : TextBox
    {
        private readonly Dictionary<int, string> _dicKeywords = new Dictionary<int, string>();

        public Scintilla()
        {
            Multiline = true;
            ScrollBars = ScrollBars.Both;
            WordWrap = false;
            AcceptsTab = true;
            Styles = new StyleCollection(this);
        }

        public WrapMode WrapMode
        {
            get { return WordWrap ? WrapMode.Word : WrapMode.None; }
            // Char is treated as Word, so after setting it the property reads back Word; Scintilla
            // wraps Char between any two characters.
            set { WordWrap = value != WrapMode.None; }
        }
        public IndentView IndentationGuides { get; set; }
        public Lexer Lexer { get; set; }
        public StyleCollection Styles { get; private set; }
        public Margin[] Margins { get; } = { new Margin(), new Margin(), new Margin() };

        public void SetKeywords(int set, string keywords)
        {
            _dicKeywords[set] = keywords;
        }

        /// <summary>Ctrl+A selects all, as in Scintilla (Mono's SelectAll leaves the selection empty here)</summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.A))
            {
                Select(0, TextLength);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>Inserts the text at the caret</summary>
        public void AddText(string text)
        {
            SelectionLength = 0;
            SelectedText = text;
        }
    }

    public class Margin
    {
        public int Width { get; set; }
    }

    public class StyleCollection
    {
        private readonly Scintilla _owner;
        private readonly Dictionary<int, Style> _dicStyles = new Dictionary<int, Style>();

        internal StyleCollection(Scintilla owner)
        {
            _owner = owner;
        }

        public Style this[int index]
        {
            get
            {
                if (!_dicStyles.TryGetValue(index, out Style style))
                {
                    _dicStyles[index] = style = new Style(index == Style.Default ? _owner : null);
                }
                return style;
            }
        }
    }

    /// <summary>A text style; the default style is the control's font and colours</summary>
    public class Style
    {
        public const int Default = 32;
        private readonly Control _control;
        private string _font = "Courier New";
        private int _size = 10;

        internal Style(Control control)
        {
            _control = control;
        }

        public Color BackColor
        {
            get { return _control?.BackColor ?? Color.White; }
            // For any style but Default the colour is dropped and the getter returns White,
            // whereas Scintilla keeps a colour for each style.
            set { if (_control != null) _control.BackColor = value; }
        }

        public Color ForeColor
        {
            get { return _control?.ForeColor ?? Color.Black; }
            set { if (_control != null) _control.ForeColor = value; }
        }

        public string Font
        {
            get { return _font; }
            set { _font = value; ApplyFont(); }
        }

        public int Size
        {
            get { return _size; }
            set { _size = value; ApplyFont(); }
        }

        private void ApplyFont()
        {
            if (_control != null)
            {
                _control.Font = new System.Drawing.Font(_font, _size);
            }
        }
    }
}
