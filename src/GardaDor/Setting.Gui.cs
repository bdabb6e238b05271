/*
 * Builds the add-in's VBE command bar and its entries in the code window's context menu. The
 * dictionary fixes each button's tag and default caption. Each caption passes through Translate,
 * and each button gets the shared click handler and is kept in _lstButtons. The context menu
 * reuses five toolbar captions under a different tag prefix, and the whole setup is skipped when
 * the bar already exists.
 */
using System;
using System.Collections.Generic;
using NetOffice.OfficeApi;
using NetOffice.OfficeApi.Enums;
using ZallaFen;

namespace GardaDor
{
    public partial class Setting
    {
        /// <summary>Tags of the toolbar buttons with their default captions</summary>
        private static readonly Dictionary<string, string> _dicBarButtons = new Dictionary<string, string>
        {
            { "VBE_BarButton_Explain_Code", "Code erklären" },
            { "VBE_BarButton_SDOpenAI_Chat", "OpenAI Chat" },
            { "VBE_BarButton_Complete_Code", "Code vervollständigen" },
            { "VBE_BarButton_Optimize_Code", "Code optimieren" },
            { "VBE_BarButton_AddComments", "Kommentare hinzufügen" },
            { "VBE_BarButton_Custom_Prompt", "Eigene Anweisung" },
            { "VBE_BarButton_VBAModule_Inspector", "Modul-Inspektor" },
            { "VBE_BarButton_Open_CodeWindow", "Code-Fenster" },
            { "VBE_BarButton_SDOpenAI_Settings", "Einstellungen" },
            { "VBE_BarButton_Import_VBA_Classes", "VBA-Klassen importieren" }
        };
        /// <summary>
        /// Each name must appear in _dicBarButtons with the prefix VBE_BarButton_, or the caption
        /// lookup throws KeyNotFoundException.
        /// </summary>
        private static readonly string[] _contextMenuButtons = { "Explain_Code", "Complete_Code", "Optimize_Code", "AddComments", "Custom_Prompt" };

        /// <summary>
        /// Creates the toolbar once, placed where it was last, and adds the buttons of the code
        /// window's context menu
        /// </summary>
        private void SetupGuiInternal()
        {
            CommandBars commandBars = AccessApplication.VBE.CommandBars;
            // An existing bar means setup has already run, so nothing is added twice, including
            // the context menu buttons.
            if (NetOfficeHelpers.BarExists(this, AddInBarName))
            {
                return;
            }
            LogEvent("Setup VBE GUI...");
            // Created with menuBar false and temporary true, so the VBE does not keep the bar
            // between sessions; the stored position is applied again below.
            CommandBar bar = commandBars.Add(AddInBarName, MsoBarPosition.msoBarTop, false, true);
            if (!string.IsNullOrEmpty(CommandBarPosition))
            {
                // CommandBarPosition is a parameter string with Position, RowIndex, Top and Left
                // entries, each converted with CInt.
                ParamString barPosition = new ParamString(CommandBarPosition);
                bar.Position = (MsoBarPosition)DataHandler.CInt(barPosition.GetValue("Position"));
                bar.RowIndex = DataHandler.CInt(barPosition.GetValue("RowIndex"));
                bar.Top = DataHandler.CInt(barPosition.GetValue("Top"));
                bar.Left = DataHandler.CInt(barPosition.GetValue("Left"));
            }
            bar.Visible = true;
            foreach (string sTag in _dicBarButtons.Keys)
            {
                AddBarButton(bar, sTag, _dicBarButtons[sTag]);
            }
            CommandBar contextMenu = commandBars["Code Window"];
            foreach (string sName in _contextMenuButtons)
            {
                AddBarButton(contextMenu, "VBE_ContextMenu_BarButton_" + sName, _dicBarButtons["VBE_BarButton_" + sName]);
            }
        }

        private void AddBarButton(CommandBar bar, string sTag, string sCaption)
        {
            // A temporary button, added at the end of the bar because no position is given.
            CommandBarButton button = (CommandBarButton)bar.Controls.Add(MsoControlType.msoControlButton, Type.Missing, Type.Missing, Type.Missing, true);
            button.Tag = sTag;
            // The tag is the key passed to Translate, together with the default caption.
            button.Caption = Translate(sTag, sCaption);
            button.TooltipText = button.Caption;
            // All buttons share _barBtn_ClickEvent, and each one carries its own tag.
            button.ClickEvent += _barBtn_ClickEvent;
            _lstButtons.Add(button);
        }
    }
}
