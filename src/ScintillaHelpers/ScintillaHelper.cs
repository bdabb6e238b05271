using ScintillaNET;

namespace ScintillaHelpers
{
    public static class ScintillaHelper
    {
        private const string _vbaKeywords = "and as boolean byref byte byval call case const currency date debug declare dim do double each else elseif end enum erase error exit explicit false for friend function get global gosub goto if implements in integer is let lib like long loop me mod new next not nothing object on option optional or paramarray preserve private property public raiseevent redim resume return select set single static step string sub then to true type typeof until variant wend while with withevents xor";

        /// <summary>
        /// Font, lexer and keywords of the language; bLineNumbers shows the line-number margin
        /// </summary>
        public static void Prepare(Scintilla scintilla, string sLanguage, bool bLineNumbers)
        {
            scintilla.Styles[Style.Default].Font = "Consolas";
            scintilla.Styles[Style.Default].Size = 10;
            if (sLanguage == "vba")
            {
                scintilla.Lexer = Lexer.Vb;
                scintilla.SetKeywords(0, _vbaKeywords);
            }
            scintilla.Margins[0].Width = bLineNumbers ? 40 : 0;
        }
    }
}
