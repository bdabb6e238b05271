/*
 * Static helpers for an Access VBA add-in that open the add-in's windows by name, run OpenAI
 * requests on VBA code or text-box text, write the answers back, and manage hotkeys and error
 * logging. ShowForm creates or reactivates windows, but only after it checks the licence and the
 * OpenAI key. The StartOpenAI*BackgroundProcess methods read the code around the VBE cursor and
 * hand a prompt plus that selection to Setting for background processing.
 * AssigneCodeToCompletionForm pulls the fenced code out of an answer and stores the task on the
 * completion form as CurrentTask, and ReplaceCode later needs that task's selection to know which
 * VBE lines to overwrite. Apart from the fence constant there is no shared static state;
 * everything else flows through the Setting object passed to each method.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ZallaFen;
using Microsoft.Win32;
using SDBase;
using NetOffice.OfficeApi;
using SDControls;
using NetOffice.AccessApi;
using NetOffice.AccessApi.Enums;
using ZallaFen.VBE;
using GardaDor.Forms;
using SDOpenAI;
using SDImages;
using System.Windows.Forms.VisualStyles;
using ScintillaNET;
using System.Collections.Concurrent;

namespace GardaDor
{
    /// <summary>
    /// Every member is static. Callers pass a Setting instance that supplies the configuration,
    /// translation, logging, the Access application and the VBE environment, and errors are mostly
    /// reported through Setting.ShowError instead of being thrown.
    /// </summary>
    public class AddInHelpers
    {
        /// <summary>
        /// Markdown fence marker. It is used to detect fenced blocks in OpenAI answers, to strip
        /// fences from extracted code and to wrap code in the explain prompt.
        /// </summary>
        private const string _CodeMarkup = "```";
        /// <summary>
        /// Builds the role text that ShowForm inserts into a new chat before any prompt. With no
        /// language file configured, the German text is returned as is; otherwise the
        /// "VBABasePrompt" translation is used, with the English sentence as fallback.
        /// </summary>
        public static string VBABasePrompt(Setting settings)
        {
            string sReturn = "";
            if (String.IsNullOrEmpty(settings.LanguageFile))
            {
                sReturn = "Du bist ein sehr erfahrener VBA Programmierer mit vielen Jahren Erfahrung und versuchst deine Antworten immer mit Codebeispielen zu erweitern. ";
                sReturn += "Du versuchst auch komplexe Zusammenhänge in einer leicht verständlichen Sprache zu erläutern. Aktuell bist du in einer MS Access Datenbank.";
            }
            else
                sReturn = settings.Translate("VBABasePrompt", "You are a very experienced VBA programmer with many years of experience and always try to expand your answers with code examples. You allways try to explain even complex tasks as simple as possible. Currently you are in a MS Access database.");
            return sReturn;
        }
        #region ShowForms
        /// <summary>
        /// Opens the window named by formName, and an unknown name does nothing. The meaning of
        /// context depends on the case: prompt text for the chat, code to explain, an Access
        /// control for the properties window, a string for the language window, or the
        /// "NoProgressBar" flag for code completion. Any exception is shown through
        /// settings.ShowError and not rethrown.
        /// </summary>
        public static void ShowForm(string formName, Setting settings, object context = null)
        {
            try
            {
                // The icon is built once before the switch and used by the windows that set one;
                // the code completion window does not get it.
                System.Drawing.Icon frmIcon = GraphicsHelper.GetIconFromImage((System.Drawing.Image)ImageLoader.GetImageFromList(settings.ImageList16, 133));
                switch (formName)
                {
                    case nameof(frmSettings):
                        frmSettings settingWindow = new frmSettings(settings);
                        settingWindow.LookAndFeel.SetSkinStyle(settings.SkinName);
                        settingWindow.StartPosition = FormStartPosition.CenterScreen;
                        settingWindow.Icon = frmIcon;
                        settingWindow.Show();
                        break;
                    // Both names open the same chat form. The explain variant does not insert
                    // context as a prompt; it sends it wrapped in an explain request after the
                    // window is shown.
                    case nameof(frmOpenAI):
                    case "frmOpenAI_Explain_Code":
                        // Both a non-empty API key and a licence are needed. Otherwise the else
                        // branch reports the licence problem first and the missing key only when
                        // the licence is present.
                        if (!string.IsNullOrEmpty(settings.OpenAIApiKey) && settings.IsLicensed)
                        {
                            frmOpenAI frmChatWindow = null;
                            // The chat is single-instance, found by the open form's Name. If one
                            // is already open it is only activated, and context is ignored, so no
                            // prompt is inserted and no explanation starts.
                            System.Windows.Forms.Form frmCheckedChat = GetOpenForm(nameof(frmOpenAI));
                            if (frmCheckedChat == null)
                            {
                                frmChatWindow = new SDOpenAI.frmOpenAI(settings);
                                frmChatWindow.Icon = frmIcon;
                                frmChatWindow.OpenAI_APIKey = settings.OpenAIApiKey;
                                frmChatWindow.OpenAI_ApiOrganisation = settings.OpenAIOrganisation;
                                frmChatWindow.StreamResults = false;
                                frmChatWindow.Client.MaxTokens = 2500; // set due to the fact, that VBA coding requieres more Tokens
                                // The role text goes in through InsertAnswer before any user
                                // prompt, so it precedes whatever context adds.
                                frmChatWindow.Client.InsertAnswer(VBABasePrompt(settings));
                                if (context != null)
                                {
                                    if (formName == nameof(frmOpenAI))
                                    {
                                        frmChatWindow.Client.InsertPrompt(context.CString());
                                    }
                                }
                                // The size comes from the working area of the screen under the
                                // mouse cursor. For example, a 1920x1040 working area gives a
                                // 480x520 window, which CenterScreen then centres.
                                System.Drawing.Rectangle ScreenSize = Screen.FromPoint(Cursor.Position).WorkingArea;
                                frmChatWindow.Width = ScreenSize.Width / 4;
                                frmChatWindow.Height = ScreenSize.Height / 2;
                                frmChatWindow.StartPosition = FormStartPosition.CenterScreen;
                                frmChatWindow.Show();
                                if (formName == "frmOpenAI_Explain_Code")
                                {
                                    // The German prompt is the default. A configured language file
                                    // switches it to the "OpenAI_Prompt_explain" translation.
                                    string prompt = "Erkläre mir den folgenden Code";
                                    if (!string.IsNullOrEmpty(settings.LanguageFile))
                                        prompt = settings.Translate("OpenAI_Prompt_explain", "explain the given code");
                                    // For code "Sub A()" this gives "explain the given code: "
                                    // followed by a newline, then "```vba", a newline and "Sub
                                    // A()```". The closing fence follows the code directly, with
                                    // no newline before it.
                                    prompt = prompt + ": " + Environment.NewLine + _CodeMarkup + "vba" + Environment.NewLine + context.CString() + _CodeMarkup;
                                    frmChatWindow.StartProcessWithPrompt(prompt);
                                }
                            }
                            else
                            {
                                // The cast assumes that any open form named frmOpenAI is an
                                // SDOpenAI.frmOpenAI. The existing window is brought to the front
                                // through a Win32 call.
                                frmChatWindow = (SDOpenAI.frmOpenAI)frmCheckedChat;
                                RoutinesWin32.Window.Activate(frmChatWindow.Handle);
                            }
                        }
                        else
                        {
                            // The message text is German without a language file and translated
                            // with an English fallback otherwise.
                            if (!settings.IsLicensed)
                            {
                                if (String.IsNullOrEmpty(settings.LanguageFile))
                                    MessageBox.Show("Bitte hinterlegen Sie zuerst ihre Lizenz in den Einstellungen", settings.AddInName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                else
                                    MessageBox.Show(settings.Translate("Message_NotLicensed", "Please first enter your license in the settings"), settings.AddInName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            }
                            else
                            if (string.IsNullOrEmpty(settings.OpenAIApiKey))
                            {
                                if (String.IsNullOrEmpty(settings.LanguageFile))
                                    MessageBox.Show("Bitte hinterlegen Sie zuerst ihren OpenAI Api Key in den Einstellungen", settings.AddInName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                else
                                    MessageBox.Show(settings.Translate("Message_NoOpenAIApiKey", "Please first enter your OpenAI Api Key in the settings"), settings.AddInName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            }
                        }
                        break;
                    // The properties window needs only the licence, not the OpenAI key.
                    case "frmObjectProperties":
                        #region frmObjectProperties
                        if (settings.IsLicensed)
                        {
                            // An explicit context wins. Otherwise the active Access control is
                            // used, replaced by the corrected control only when
                            // GetCorrectedControlFromControl returns non-null.
                            object context2use = null;
                            if (context != null)
                            {
                                context2use = context;
                            }
                            else
                            {
                                context2use = NetOfficeHelpers.ActiveControl(settings);
                                object newContext = null;
                                if (context2use != null)
                                {
                                    // Whatever ActiveControl returns is cast to an Access Control
                                    // here, so a non-control result fails the cast and ends up in
                                    // ShowError.
                                    newContext = NetOfficeHelpers.GetCorrectedControlFromControl((NetOffice.AccessApi.Control)context2use, settings);
                                    if (newContext != null)
                                    {
                                        context2use = newContext;
                                    }
                                }
                            }
                            // When neither the context nor the active control yields an object, no
                            // window opens and no message appears.
                            if (context2use != null)
                            {
                                frmObjectProperties frmProperties = new frmObjectProperties(settings, context2use);
                                frmProperties.StartPosition = FormStartPosition.CenterScreen;
                                frmProperties.Icon = frmIcon;
                                frmProperties.Show();
                            }
                        }
                        else
                        {
                            if (String.IsNullOrEmpty(settings.LanguageFile))
                                MessageBox.Show("Bitte hinterlegen Sie zuerst ihre Lizenz in den Einstellungen", settings.AddInName);
                            else
                                MessageBox.Show(settings.Translate("Message_NotLicensed", "Please first enter your license in the settings"), settings.AddInName);
                        }
                        #endregion frmObjectProperties
                        break;
                    // The info and language windows are always new instances, with no check for an
                    // already open copy.
                    case "frmProgramInfo":
                        frmProgramInfo frmInfo = new frmProgramInfo(settings);
                        frmInfo.StartPosition = FormStartPosition.CenterScreen;
                        frmInfo.Icon = frmIcon;
                        frmInfo.Show();
                        break;
                    // The language window receives context converted with CString.
                    case "frmLanguageFile":
                        frmLanguageFile frmLang = new frmLanguageFile(settings, context.CString());
                        frmLang.Icon = frmIcon;
                        frmLang.Show();
                        break;
                    case "frmCodeCompletion":
                        #region frmCodeCompletion
                        // The progress bar is hidden only when context converts exactly to
                        // "NoProgressBar"; null or any other value keeps it visible.
                        bool doShowProgress = true;
                        if (context != null)
                        {
                            if (context.CString() == "NoProgressBar")
                                doShowProgress = false;
                        }
                        frmCodeCompletion frmCodeWindow = null;
                        // The completion window is single-instance by form Name: a new one is
                        // created and shown, or the open one is reused and activated.
                        System.Windows.Forms.Form frmChecked = GetOpenForm(nameof(frmCodeCompletion));
                        if (frmChecked == null)
                        {
                            settings.LogEvent("Creating new form ...", false);
                            frmCodeWindow = new frmCodeCompletion(settings);
                            frmCodeWindow.StartPosition = FormStartPosition.CenterScreen;
                            frmCodeWindow.Show();
                        }
                        else
                        {
                            settings.LogEvent("Loading present form ...", false);
                            frmCodeWindow = (frmCodeCompletion)frmChecked;
                            RoutinesWin32.Window.Activate(frmCodeWindow.Handle);
                        }
                        // The progress bar state is applied in both paths, after the window is
                        // shown or activated.
                        frmCodeWindow.SetProgressbarVisible(doShowProgress);
                        #endregion frmCodeCompletion
                        break;
                }
            }
            catch (Exception ex)
            {
                settings.ShowError(ex);
            }
        }
        #endregion
        #region GetCode
        /// <summary>
        /// Puts a finished task's answer into the completion form. Off the UI thread it queues
        /// itself with BeginInvoke and returns at once, so the caller does not wait, and the second
        /// run does the work on the control's thread. It also stores the task as CurrentTask, whose
        /// CurrentSelection ReplaceCode uses later.
        /// </summary>
        public static void AssigneCodeToCompletionForm(frmCodeCompletion frmX, OpenAIBackgroundTask task, Setting settings)
        {
            try
            {
                if (frmX.CodeControl.InvokeRequired)
                {
                    settings.LogEvent("AssigneCodeToCompletionForm: " + task.ThreadId, true);
                    frmX.CodeControl.BeginInvoke((MethodInvoker)delegate
                    {
                        AssigneCodeToCompletionForm(frmX, task, settings);
                    });
                    return;
                }
                // The code control is made editable before the text is set and stays editable
                // afterwards.
                frmX.CodeControl.ReadOnly = false;
                var answer = task.Answer;
                // Answers without a fence are shown unchanged. With fences, only the code segments
                // from SplitCodeBlocks are kept, joined by newlines, and the explanatory text
                // between them is dropped.
                if (answer.Contains(_CodeMarkup))
                {
                    var lstCodeResult = AddInHelpers.SplitCodeBlocks(answer);
                    string mergedCode = "";
                    for (int i = 0; i < lstCodeResult.Count; i++)
                    {
                        if (lstCodeResult[i].GetValue("TextType").ToString() == "Code")
                        {
                            if (!string.IsNullOrEmpty(mergedCode))
                                mergedCode += Environment.NewLine;
                            mergedCode += lstCodeResult[i].GetValue("Text").ToString();
                        }
                    }
                    // If nothing matched as a code segment, for example an answer with a single
                    // unpaired fence, mergedCode stays empty and the raw answer is shown.
                    if (!string.IsNullOrEmpty(mergedCode))
                    {
                        // Code segments still carry their fences. For "```vba", newline, "Sub
                        // A()", newline, "End Sub```", dropping the first line and then every
                        // fence leaves "Sub A()", newline, "End Sub".
                        if (mergedCode.StartsWith(_CodeMarkup))
                        {
                            mergedCode = mergedCode.RemoveFirstLines(1).Replace(_CodeMarkup, "");
                        }
                        answer = mergedCode;
                    }
                }
                frmX.CodeControl.Text = answer;
                // CurrentTask is set only after the text, and the progress bar is hidden last.
                frmX.CurrentTask = task;
                frmX.SetProgressbarVisible(false);
            }
            catch (Exception ex)
            {
                settings.ShowError(ex);
            }
        }
        /// <summary>
        /// Same extraction for a plain string. It leaves CurrentTask untouched, so a later
        /// ReplaceCode still uses the selection of whatever task was stored before.
        /// </summary>
        public static void AssigneCodeToCompletionForm(frmCodeCompletion frmX, string code, Setting settings)
        {
            try
            {
                if (frmX.CodeControl.InvokeRequired)
                {
                    frmX.CodeControl.BeginInvoke((MethodInvoker)delegate
                    {
                        AssigneCodeToCompletionForm(frmX, code, settings);
                    });
                    return;
                }
                frmX.CodeControl.ReadOnly = false;

                if (code.Contains(_CodeMarkup))
                {
                    var lstCodeResult = AddInHelpers.SplitCodeBlocks(code);
                    string mergedCode = "";
                    for (int i = 0; i < lstCodeResult.Count; i++)
                    {
                        if (lstCodeResult[i].GetValue("TextType").ToString() == "Code")
                        {
                            if(!string.IsNullOrEmpty(mergedCode))
                                mergedCode += Environment.NewLine;
                            mergedCode += lstCodeResult[i].GetValue("Text").ToString();
                        }
                    }
                    if (!string.IsNullOrEmpty(mergedCode))
                    {
                        if (mergedCode.StartsWith(_CodeMarkup))
                        {
                            mergedCode = mergedCode.RemoveFirstLines(1).Replace(_CodeMarkup, "");
                        }
                        code = mergedCode;
                    }
                }
                frmX.CodeControl.Text = code;
                frmX.SetProgressbarVisible(false);
            }
            catch (Exception ex)
            {
                settings.ShowError(ex);
            }
        }
        /// <summary>
        /// Appends codePart as is, with no fence handling. Passing false for cancelProgressBar
        /// keeps the progress bar visible so more parts can follow.
        /// </summary>
        public static void AddCodeToCompletionForm(frmCodeCompletion frmX, string codePart, Setting settings, bool cancelProgressBar = true)
        {
            try
            {
                if (frmX.CodeControl.InvokeRequired)
                {
                    frmX.CodeControl.BeginInvoke((MethodInvoker)delegate
                    {
                        AddCodeToCompletionForm(frmX, codePart, settings, cancelProgressBar);
                    });
                    return;
                }
                frmX.CodeControl.ReadOnly = false;
                frmX.CodeControl.AddText(codePart);
                // The progress bar is hidden only when the caller asks for it; the text is
                // appended either way.
                if (cancelProgressBar)
                    frmX.SetProgressbarVisible(false);
            }
            catch (Exception ex)
            {
                settings.ShowError(ex);
            }
        }
        #endregion
        #region ReplaceCode
        /// <summary>
        /// Writes the completion form's text back over the lines of the stored selection in the
        /// VBE. The write happens only when a code pane is active and its module name equals the
        /// selection's module name. If the module differs or no pane is active, the code is left as
        /// it was, but the window still closes when closeWindow is true. Empty text returns early
        /// and leaves the window open.
        /// </summary>
        public static void ReplaceCode(frmCodeCompletion frmX, Setting settings, bool closeWindow = true)
        {
            try
            {
                // Like the assign methods, it marshals itself to the UI thread and returns; the
                // second call does the work.
                if (frmX.CodeControl.InvokeRequired)
                {
                    settings.LogEvent("ReplaceCode", true);
                    frmX.CodeControl.BeginInvoke((MethodInvoker) delegate
                    {
                        ReplaceCode(frmX, settings, closeWindow);
                    });
                   
                    return;
                }
                if (!string.IsNullOrEmpty(frmX.CodeControl.Text))
                {
                    string code = frmX.CodeControl.Text;
                    // Leaves without changes when the form holds no task or no task selection; the
                    // Text check above already returned for empty text.
                    if (string.IsNullOrEmpty(code) || frmX.CurrentTask == null || frmX.CurrentTask.CurrentSelection == null)
                        return;
                    // The active pane is compared with a null COM object to see whether any code
                    // pane is active at all.
                    if (settings.AccessApplication.VBE.ActiveCodePane != (NetOffice.COMObject)null && 
                        settings.AccessApplication.VBE.ActiveCodePane.CodeModule.Name == frmX.CurrentTask.CurrentSelection.Modulename)
                    {
                        int StartLine = frmX.CurrentTask.CurrentSelection.StartLine;
                        // StartLine and EndLine are 0-based line indices, so the selection covers
                        // the VBE's lines StartLine + 1 to EndLine + 1; the two InsertLines calls
                        // below write a blank line plus the new code back in its place.
                        int countLines = frmX.CurrentTask.CurrentSelection.EndLine - frmX.CurrentTask.CurrentSelection.StartLine + 1;
                        settings.LogEvent("Replacing Code Lines " + StartLine + "(" + countLines + ")");
                        settings.AccessApplication.VBE.ActiveCodePane.CodeModule.DeleteLines(StartLine + 1, countLines);
                        // The split lines are used only for the count in the log entry.
                        var Lines = code.SplitInLines();
                        settings.LogEvent("Inserting new Code Lines " + StartLine + "(" + Lines.Length + ")");
                        settings.AccessApplication.VBE.ActiveCodePane.CodeModule.InsertLines(frmX.CurrentTask.CurrentSelection.StartLine + 1, "");
                        // The code is passed with a trailing line break appended.
                        settings.AccessApplication.VBE.ActiveCodePane.CodeModule.InsertLines(frmX.CurrentTask.CurrentSelection.StartLine + 2, code + Environment.NewLine);
                    }
                    if (closeWindow)
                        frmX.Close();
                }
            }
            catch (Exception ex)
            {
                settings.ShowError(ex);
            }
        }
        #endregion
        #region CodeSnippets/Code_Context/SplitCodeBlocks
        /// <summary>
        /// Finds fenced blocks with a lazy pattern in which [\w\W] also matches newlines, so each
        /// match runs from a fence to the nearest next one. Fences pair up in order:
        /// "a```x```b```y" yields the single match "```x```", and the last unpaired fence stays in
        /// the plain text.
        /// </summary>
        public static System.Text.RegularExpressions.MatchCollection CheckCodeBlocks(string sMessageText)
        {
            string sFindPattern = "```[\\w\\W]*?```";
            return System.Text.RegularExpressions.Regex.Matches(sMessageText, sFindPattern);
        }
        /// <summary>
        /// Cuts a message into ordered segments stored as ParamString entries with TextType Text or
        /// Code and a Text value. Code entries also carry Language, which is the match's first line
        /// with the fences removed. For "Intro ```vba", newline, "X```" plus " tail", this gives
        /// Text "Intro ", then Code with Language "vba", then Text " tail". A message with no
        /// fenced block returns an empty list, not one text entry.
        /// </summary>
        public static List<ParamString> SplitCodeBlocks(string code)
        {
            List<ParamString> lstResults = new List<ParamString>();
            var matches = CheckCodeBlocks(code);
            int startIndex = 0;
            int endIndex = 0;
            for (int i = 0; i < matches.Count; i++)
            {
                startIndex = matches[i].Index;
                if (i == 0)
                {
                    // Leading text is added only when the first block does not start at index 0.
                    if (startIndex > 0)
                    {
                        lstResults.Add(new ParamString(@"TextType=Text|Text=" + code.Substring(0, startIndex)));
                    }
                }
                else
                {
                    // The text between the previous match's end and this match's start is added
                    // even when it is empty, so two adjacent blocks produce an empty Text entry
                    // between them.
                    endIndex = matches[i-1].Index + matches[i-1].Length;
                    lstResults.Add(new ParamString(@"TextType=Text|Text=" + code.Substring(endIndex, startIndex-endIndex)));
                }
                // A single-line block such as "```x```" has that whole line as its first line, so
                // its Language becomes "x".
                lstResults.Add(new ParamString(@"TextType=Code|Text=" + matches[i].Value + "|Language=" + matches[i].Value.SplitInLines()[0].Replace(_CodeMarkup, "")));
                if (i == matches.Count - 1)
                {
                    // The trailing text starts after the last match.
                    startIndex = matches[i].Index + matches[i].Length;
                    // Trailing text is added only when characters remain after the last block.
                    if (startIndex < code.Length)
                    {
                        lstResults.Add(new ParamString(@"TextType=Text|Text=" + code.Substring(startIndex)));
                    }
                }
            }
            return lstResults;
        }

        /// <summary>
        /// Asks OpenAI to complete the code around the VBE cursor. If no position or no code is
        /// found, nothing happens and no message is shown. The prompt is the "VBACodeCompletion"
        /// template, or its "OpenAI_Prompt_complete" translation with the template as fallback. It
        /// is followed by a space and the code, and the selection goes along with the request under
        /// the tag "CodeCompletion".
        /// </summary>
        public static void StartOpenAIBackgroundProcess(Setting _settings)
        {
            try
            {
                // 1. Get Code Context
                string vbaCode = "";
                VBECodeSelection codeSelection = null;
                // GetCode_Context is asked only when a position was found. The true argument is
                // passed unchanged to NetOfficeHelpers.
                VBECodePosition codePostion = NetOfficeHelpers.GetCode_Position(_settings);
                if (codePostion != null)
                {
                    codeSelection = NetOfficeHelpers.GetCode_Context(_settings, codePostion, true);
                }
                if (codeSelection != null)
                {
                    vbaCode = codeSelection.Code;
                }
                if (!string.IsNullOrEmpty(vbaCode))
                {
                    string prompt = OpenAIHelpers.Prompts["VBACodeCompletion"];
                    if (!string.IsNullOrEmpty(_settings.LanguageFile))
                        prompt = _settings.Translate("OpenAI_Prompt_complete", prompt);
                    // An empty template, or an empty translation, skips the request.
                    if(!string.IsNullOrEmpty(prompt))
                        _settings.GetOpenAICompletitionTaskBackground(prompt + " " + vbaCode, "CodeCompletion", codeSelection, _settings.OpenAI_UseCodeContext, "");
                }
            }
            catch (Exception ex)
            {
                _settings.ShowError(ex);
            }
        }
        /// <summary>
        /// Same flow as the completion request, but with the "VBACodeOptimization" template and the
        /// "OpenAI_Prompt_optimize_code" translation key. The task tag is still "CodeCompletion",
        /// so results take the same path.
        /// </summary>
        public static void StartOpenAIOptimizeBackgroundProcess(Setting _settings)
        {
            try
            {
                // 1. Get Code Context
                string vbaCode = "";
                VBECodeSelection codeSelection = null;
                VBECodePosition codePostion = NetOfficeHelpers.GetCode_Position(_settings);
                if (codePostion != null)
                {
                    codeSelection = NetOfficeHelpers.GetCode_Context(_settings, codePostion, true);
                }
                if (codeSelection != null)
                {
                    vbaCode = codeSelection.Code;
                }
                if (!string.IsNullOrEmpty(vbaCode))
                {
                    string prompt = OpenAIHelpers.Prompts["VBACodeOptimization"];
                    if (!string.IsNullOrEmpty(_settings.LanguageFile))
                        prompt = _settings.Translate("OpenAI_Prompt_optimize_code", prompt);
                    if (!string.IsNullOrEmpty(prompt))
                        _settings.GetOpenAICompletitionTaskBackground(prompt + " " + vbaCode, "CodeCompletion", codeSelection, _settings.OpenAI_UseCodeContext, "");
                }
            }
            catch (Exception ex)
            {
                _settings.ShowError(ex);
            }
        }
        /// <summary>
        /// Same flow again, with the "VBACodeAddComments" template and the
        /// "OpenAI_Prompt_add_comments" key, and again the "CodeCompletion" tag.
        /// </summary>
        public static void StartOpenAIAddCommentsBackgroundProcess(Setting _settings)
        {
            try
            {
                // 1. Get Code Context
                string vbaCode = "";
                VBECodeSelection codeSelection = null;
                VBECodePosition codePostion = NetOfficeHelpers.GetCode_Position(_settings);
                if (codePostion != null)
                {
                    codeSelection = NetOfficeHelpers.GetCode_Context(_settings, codePostion, true);
                }
                if (codeSelection != null)
                {
                    vbaCode = codeSelection.Code;
                }
                if (!string.IsNullOrEmpty(vbaCode))
                {
                    string prompt = OpenAIHelpers.Prompts["VBACodeAddComments"];
                    if (!string.IsNullOrEmpty(_settings.LanguageFile))
                        prompt = _settings.Translate("OpenAI_Prompt_add_comments", prompt);
                    if (!string.IsNullOrEmpty(prompt))
                        _settings.GetOpenAICompletitionTaskBackground(prompt + " " + vbaCode, "CodeCompletion", codeSelection, _settings.OpenAI_UseCodeContext, "");
                }
            }
            catch (Exception ex)
            {
                _settings.ShowError(ex);
            }
        }
        /// <summary>
        /// Shows the add-in's input box modally and returns its Result after the dialog closes. The
        /// form is then disposed. The caption is changed only when a non-empty one is given.
        /// </summary>
        public static string GetValueFromInputBox(string prompt, Setting _settings, string caption = "")
        {
            string sResult = "";
            frmInputBoxAddIn frmX = new frmInputBoxAddIn(_settings);
            frmX.Prompt = prompt;
            if (!String.IsNullOrEmpty(caption))
                frmX.Caption = caption;
            frmX.ShowDialog();
            sResult = frmX.Result;
            frmX.Dispose();
            return sResult;
        }

        /// <summary>
        /// Forwards the selection's code and module name, so lookups can prefer procedures of the
        /// same module.
        /// </summary>
        public static string GetCode_ContextFromSelection(Setting _settings, VBECodeSelection codeSelection)
        {
            return GetCode_ContextFromSelection(_settings, codeSelection.Code, codeSelection.Modulename);
        }
        /// <summary>
        /// Collects extra context for a code fragment. It gathers the source of the procedures the
        /// fragment calls and of procedures whose names appear as words in its comments, and joins
        /// them with newlines. It returns an empty string when the VBE environment is missing or
        /// not loaded. The same procedure found twice is appended twice. On an exception the error
        /// is shown and whatever was collected so far is returned.
        /// </summary>
        public static string GetCode_ContextFromSelection(Setting _settings, string _vbaCode, string _moduleName = "")
        {
            string sReturn = "";
            try
            {
                // The environment is built lazily, with a wait cursor, only when none exists yet
                // and DelayedVBALoading is set. Without that flag a missing environment just
                // yields an empty result.
                if (_settings.VBEEnvironment == null && _settings.DelayedVBALoading)
                {
                    // Bitte warten während das VBE-Environment geladen wird ...
                        System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
                    _settings.LogEvent("Loading VBE Environment...", true);
                    _settings.VBEEnvironment = new VBEEnvironment(_settings);
                    _settings.VBEEnvironment.ReloadEnvironment();
                    _settings.LogEvent("Reload VBE Environment Finished", true);
                    System.Windows.Forms.Cursor.Current = Cursors.Default;
                }
                if (_settings.VBEEnvironment != null)
                {
                    if (_settings.VBEEnvironment.IsLoaded)
                    {
                        // Add Calling Fuction/Procedure to Context
                        VBECodeProcedureSignature signature = VBECodeAnalyzer.ExtractFunctionSignature(_vbaCode);
                        List<VBEParameter> funcVars = VBECodeAnalyzer.ExtractVariables(_vbaCode);
                        List<VBECallFunction> calledfunctions = VBECodeAnalyzer.ExtractFunctionCalls(_vbaCode, signature, funcVars);
                        string sWhere = "";
                        string _currentModulname = "";
                        // Each call is resolved through the mapping table. Only the first matching
                        // row's ModuleName is used, and the code is appended only when that module
                        // exists in Modules and contains the procedure.
                        for (int i = 0; i < calledfunctions.Count; i++)
                        {
                            _currentModulname = "";
                            // The filter prefers the caller's own module but also accepts public
                            // procedures elsewhere; see GetWhere_MappingTable.
                            sWhere = GetWhere_MappingTable(calledfunctions[i].FunctionName, _moduleName);
                            var FoundedproceduresFromTable = _settings.VBEEnvironment.MappingTable.Select(sWhere);
                            if (FoundedproceduresFromTable.Length > 0)
                            {
                                _currentModulname = ZallaFen.DataHandler.CString(FoundedproceduresFromTable[0]["ModuleName"]);
                                VBECodeModule currentModule = null;
                                if (_settings.VBEEnvironment.Modules.TryGetValue(_currentModulname, out currentModule))
                                {
                                    VBECodeProcedure proc = currentModule.GetProcedure(calledfunctions[i].FunctionName);
                                    if (proc != null)
                                    {
                                        if (!string.IsNullOrEmpty(sReturn))
                                        {
                                            sReturn += Environment.NewLine;
                                        }
                                        sReturn += proc.ProcCode;
                                    }
                                }
                            }
                        }
                        // Every comment line is split on single spaces, and each word is tried as
                        // a procedure name. For the comment "' uses CalcTotal, then Save", the
                        // words become "uses", "CalcTotal", "then" and "Save" after the quote,
                        // comma, semicolon and parentheses are removed.
                        List<string> commentLines = VBECodeAnalyzer.ExtractComments(_vbaCode);
                        for (int i = 0; i < commentLines.Count; i++)
                        {
                            var splittedLine = commentLines[i].Split(' ');
                            for (int s = 0; s < splittedLine.Length; s++)
                            {
                                _currentModulname = "";
                                // Words that match no row simply add nothing, so ordinary prose in
                                // comments costs lookups but changes nothing.
                                string funcName = splittedLine[s].Replace("'", "").Replace(",", "").Replace(";", "").Replace("(", "").Replace(")", "").Trim();
                                sWhere = GetWhere_MappingTable(funcName, _moduleName);
                                var FoundedproceduresFromTable = _settings.VBEEnvironment.MappingTable.Select(sWhere);
                                if (FoundedproceduresFromTable.Length > 0)
                                {
                                    _currentModulname = ZallaFen.DataHandler.CString(FoundedproceduresFromTable[0]["ModuleName"]);
                                    VBECodeModule currentModule = null;
                                    if (_settings.VBEEnvironment.Modules.TryGetValue(_currentModulname, out currentModule))
                                    {
                                        VBECodeProcedure proc = currentModule.GetProcedure(funcName);
                                        if (proc != null)
                                        {
                                            if (!string.IsNullOrEmpty(sReturn))
                                            {
                                                sReturn += Environment.NewLine;
                                            }
                                            sReturn += proc.ProcCode;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _settings.ShowError(ex);
            }
            return sReturn;
        }
        /// <summary>
        /// Builds a row filter for the mapping table. With a module name it matches the procedure
        /// in that module whatever its visibility, or a public one in any other module. Without a
        /// module it matches public procedures only. For "Calc" in "modA" this yields
        /// "(ProcedureName = 'Calc' AND ModuleName = 'modA') OR (ProcedureName = 'Calc' AND
        /// ModuleName &lt;&gt; 'modA' AND IsPublic = 1)".
        /// </summary>
        public static string GetWhere_MappingTable(string _procName, string _moduleName = "")
        {
            string sReturn = "";
            string procName = EscapeFilterValue(_procName);
            string moduleName = EscapeFilterValue(_moduleName);
            // The branch tests the unescaped module name, while the escaped values go into the
            // filter text.
            if (!string.IsNullOrEmpty(_moduleName))
            {
                sReturn = "(ProcedureName = '" + procName + "' AND ModuleName = '" + moduleName + "') OR (ProcedureName = '" + procName + "' AND ModuleName <> '" + moduleName + "' AND IsPublic = 1)";
            }
            else
            {
                sReturn = "(ProcedureName = '" + procName + "' AND IsPublic = 1)";
            }
            return sReturn;
        }
        /// <summary>
        /// Doubles single quotes so a value stays inside its quoted literal: "a'b" becomes "a''b".
        /// Null is returned as null.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }
        #endregion
        /// <summary>
        /// Uses the hotkey and command bar button lists held by Setting.
        /// </summary>
        public static void UnRegisterAllHotkeys(Setting _settings, bool logError = true)
        {
            UnRegisterAllHotkeys(_settings, _settings.HotKeyList, _settings.CommandBarButtonList, logError);
        }
        /// <summary>
        /// Unregisters every hotkey with a non-zero HotKeyId and removes its shortcut from the
        /// button whose tag matches ButtonTag. The first exception ends the loop, and it is stored
        /// through StoreLastError only when logError is true.
        /// </summary>
        public static void UnRegisterAllHotkeys(Setting _settings, List<HotKey> lstHotKeys, List<CommandBarButton> lstButtons, bool logError = true)
        {
            try
            {
                for (int i = 0; i < lstHotKeys.Count; i++)
                {
                    if (lstHotKeys[i].HotKeyId != 0)
                    {
                        lstHotKeys[i].Unregister();
                        if (!string.IsNullOrEmpty(lstHotKeys[i].ButtonTag))
                        {
                            NetOfficeHelpers.RemoveHotKey(_settings, NetOfficeHelpers.FindButtonByTag(_settings, lstButtons, lstHotKeys[i].ButtonTag));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (logError)
                    StoreLastError(ex, _settings, "UnRegisterAllHotkeys");
            }
        }
        /// <summary>
        /// Uses the hotkey and command bar button lists held by Setting.
        /// </summary>
        public static void RegisterAllHotkeys(Setting _settings)
        {
            RegisterAllHotkeys(_settings, _settings.HotKeyList, _settings.CommandBarButtonList);
        }
        /// <summary>
        /// Registers only hotkeys whose HotKeyId is 0, so already registered ones are skipped and a
        /// repeated call does not register them twice. Each registered hotkey with a ButtonTag is
        /// attached to its button. The first exception ends the loop and is always stored.
        /// </summary>
        public static void RegisterAllHotkeys(Setting _settings, List<HotKey> lstHotKeys, List<CommandBarButton> lstButtons)
        {
            try
            {
                for (int i = 0; i < lstHotKeys.Count; i++)
                {
                    if (lstHotKeys[i].HotKeyId == 0)
                    {
                        lstHotKeys[i].Register();
                        if (!string.IsNullOrEmpty(lstHotKeys[i].ButtonTag))
                        {
                            NetOfficeHelpers.AssignHotKey(_settings, NetOfficeHelpers.FindButtonByTag(_settings, lstButtons, lstHotKeys[i].ButtonTag), lstHotKeys[i]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                StoreLastError(ex, _settings, "RegisterAllHotkeys");
            }
        }

        /// <summary>
        /// Compares each open form's Name property, not its type or caption, and stops at the first
        /// match.
        /// </summary>
        public static bool IsFormOpen(string sFormName)
        {
            bool bReturn = false;
            FormCollection fc = System.Windows.Forms.Application.OpenForms;
            for (int i = 0; i < fc.Count; i++)
            {
                if (fc[i].Name == sFormName)
                {
                    bReturn = true;
                    break;
                }
            }
            return bReturn;
        }
        /// <summary>
        /// Returns the first open form with the given Name, or null. ShowForm relies on it to keep
        /// the chat and completion windows single-instance.
        /// </summary>
        public static System.Windows.Forms.Form GetOpenForm(string sFormName)
        {
            System.Windows.Forms.Form oReturn = null;
            FormCollection fc = System.Windows.Forms.Application.OpenForms;
            for (int i = 0; i < fc.Count; i++)
            {
                if (fc[i].Name == sFormName)
                {
                    oReturn = fc[i];
                    break;
                }
            }
            return oReturn;
        }
        /// <summary>
        /// Imports each entry's Code as a module under its FileName. A failed import adds a line
        /// and the loop goes on. The status lines gathered in sReturn become the message of the
        /// wrapping exception shown if an import throws, with the original exception as its inner
        /// exception.
        /// </summary>
        public static void ImportVBAClasses(Setting _settings, List<ParamString> _lstFiles)
        {
            string sReturn = "";
            try
            {
                for (int i = 0; i < _lstFiles.Count; i++)
                {
                    string FileName = (_lstFiles[i].GetValue("FileName")).CString();
                    string Code = (_lstFiles[i].GetValue("Code")).CString();
                    if (!string.IsNullOrEmpty(sReturn))
                        sReturn += Environment.NewLine;
                    if (NetOfficeHelpers.ImportModuleFromString(_settings, FileName, Code))
                    {
                        sReturn += FileName + " successfully imported.";
                    }
                    else
                    {
                        sReturn += FileName + " error on import.";
                    }
                }
            }
            catch (Exception ex)
            {
                _settings.ShowError(new Exception(sReturn, ex));
            }
        }
        #region OpenAI Access
        /// <summary>
        /// Sends the text of the active Access text box to OpenAI and writes the answer back into
        /// it. The call is synchronous: it returns only after GetOpenAICompletitionTask comes back.
        /// A missing licence or key shows a message and stops. A missing control, a non-text-box
        /// control or an empty text does nothing.
        /// </summary>
        public static void DoOpenAITextAction(string sMethod, Setting _settings, string sCustomPrompt = "")
        {
            try
            {
                if (!_settings.IsLicensed)
                {
                    if (string.IsNullOrEmpty(_settings.LanguageFile))
                        System.Windows.Forms.MessageBox.Show("Bitte hinterlegen Sie zuerst ihre Lizenz in den Einstellungen", _settings.AddInName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    else
                        System.Windows.Forms.MessageBox.Show(_settings.Translate("Message_NotLicensed", "Please first enter your license in the settings"), _settings.AddInName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
                if (string.IsNullOrEmpty(_settings.OpenAIApiKey))
                {
                    if (string.IsNullOrEmpty(_settings.LanguageFile))
                        System.Windows.Forms.MessageBox.Show("Bitte hinterlegen Sie zuerst ihren OpenAI Api Key in den Einstellungen", _settings.AddInName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    else
                        System.Windows.Forms.MessageBox.Show(_settings.Translate("Message_NoOpenAIApiKey", "Please first enter your OpenAI Api Key in the settings"), _settings.AddInName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
                var c = NetOfficeHelpers.ActiveControl(_settings);

                if (c != null)
                {
                    // Only text boxes are handled; other controls are ignored silently.
                    if (NetOfficeHelpers.GetControlType(c, _settings) == (long)AcControlType.acTextBox)
                    {
                        // The active control is wrapped as a TextBox over the same underlying COM
                        // object so its text and selection can be read.
                        NetOffice.AccessApi.TextBox tbx = new NetOffice.AccessApi.TextBox(c, c.UnderlyingObject);
                        var Context = tbx.Text;

                        if (!string.IsNullOrEmpty(Context))
                        {
                            short selStart = 0;
                            short selLength = 0;

                            string selText = "";
                            // With a selection, only that range is sent, trimmed; otherwise the
                            // whole trimmed text is sent. SelStart and SelLength are shorts, so
                            // they are used here as character offsets into Text.
                            if (tbx.SelLength > 0)
                            {
                                // get seclection values
                                selStart = tbx.SelStart;
                                selLength = tbx.SelLength;
                                selText = Context.Substring(selStart, selLength).Trim();
                            }
                            else
                            {
                                selText = Context.Trim();
                            }

                            _settings.LogEvent("ActiveControl (" + tbx.Name + ") Text: " + selText);
                            string sPrompt = "";
                            // A built-in prompt is the template for sMethod with the text appended
                            // directly, and with a language file it is translated under
                            // "OpenAI_Prompt_" plus sMethod. A custom prompt gets ": " before the
                            // text, or only a space if it already ends with a colon, so
                            // "Translate" and "Translate:" both give "Translate: hello".
                            if (string.IsNullOrEmpty(sCustomPrompt))
                            {
                                if (string.IsNullOrEmpty(_settings.LanguageFile))
                                    sPrompt = SDOpenAI.OpenAIHelpers.Prompts[sMethod] + selText;
                                else
                                    sPrompt = _settings.Translate("OpenAI_Prompt_" + sMethod, SDOpenAI.OpenAIHelpers.Prompts[sMethod]) + selText;
                            }
                            else
                            {
                                sPrompt = sCustomPrompt + (sCustomPrompt.TrimEnd().EndsWith(":") ? " " : ": ") + selText;
                            }
                            var Response = _settings.GetOpenAICompletitionTask(sPrompt);
                            if (!string.IsNullOrEmpty(Response))
                            {
                                // The answer is trimmed, one leading colon is removed, leading
                                // "\n" characters are stripped, and the lines are rejoined with
                                // Environment.NewLine. An empty answer leaves the control
                                // untouched.
                                Response = Response.Trim();
                                if (Response.StartsWith(":"))
                                    Response = Response.Substring(1);
                                while (Response.StartsWith("\n"))
                                    Response = Response.Substring(1);
                                Response = string.Join(Environment.NewLine, Response.SplitInLines());
                                _settings.LogEvent("OpenAI Response: " + Response, true);
                                var sNewValue = Response;
                                // Only the selected range is replaced, not other places with the same text.
                                if (selLength > 0)
                                    sNewValue = Context.Remove(selStart, selLength).Insert(selStart, Context.Substring(selStart, selLength).Replace(selText, Response));
                                // Without a selection the whole control value becomes the answer.
                                // With "Hello world", SelStart 6 and SelLength 5, only "world" is
                                // swapped. If the selection were " world", the trimmed text
                                // "world" is replaced inside that range and the space in front
                                // stays.
                                NetOfficeHelpers.SetValueToControl(c, sNewValue, _settings);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _settings.ShowError(ex);
            }
        }

        /// <summary>
        /// Handler for a finished streaming task. The sender is cast to OpenAIBackgroundTask and
        /// its CurrentContext to StreamingContext. Casting errors happen before the try block, so
        /// only failures while writing are reported through the context's Setting.
        /// </summary>
        private static void newTask_OpenAIBackgroundTaskStreaming_Finished(object sender, OpenAIBackgroundStreamTaskEventArgs e)
        {
            OpenAIBackgroundTask task = (OpenAIBackgroundTask)sender;
            StreamingContext myContext = (StreamingContext)task.CurrentContext;
            try
            {
                // Every occurrence of the selected text in the saved control text is replaced with
                // the first answer.
                myContext.CurrentControl.Text = myContext.ControlText.Replace(myContext.SelectedText, e.Processor.Answers[0]);
            }
            catch (Exception ex)
            {
                myContext.Setting.ShowError(ex);
            }
        }

        /// <summary>
        /// Handler for a streamed chunk. The control shows " ==&gt; " followed by the processor's
        /// first answer, which overwrites the control text each time.
        /// </summary>
        private static void newTask_OpenAIBackgroundTaskChunk_Recieved(object sender, OpenAIBackgroundStreamTaskEventArgs e)
        {
            OpenAIBackgroundTask task = (OpenAIBackgroundTask)sender;
            StreamingContext myContext = (StreamingContext)task.CurrentContext;
            try
            {
                myContext.CurrentControl.Text = " ==> " + e.Processor.Answers[0];
            }
            catch (Exception ex)
            {
                myContext.Setting.ShowError(ex);
            }
        }
        /// <summary>
        /// Cleans an answer text. Null or empty input returns an empty string. Repeated sentences
        /// split on "." are handled first, then repeated lines split on CRLF, then empty lines are
        /// removed, and the character replacements run last in the order written.
        /// </summary>
        public static string PrepareMessage(string message)
        {
            string modifiedMessage = "";
            if (!string.IsNullOrEmpty(message))
            {
                var sRepeatingSentences = ZallaFen.StringUtilities.FindRepeatingSentences(message, ".");
                if (sRepeatingSentences.Length > 0)
                    modifiedMessage = ZallaFen.StringUtilities.ReplacePhrases(message, sRepeatingSentences);
                else
                    modifiedMessage = message;

                var sRepeatingLines = ZallaFen.StringUtilities.FindRepeatingSentences(modifiedMessage, "\r\n");
                if (sRepeatingLines.Length > 0)
                    modifiedMessage = ZallaFen.StringUtilities.ReplacePhrases(modifiedMessage, sRepeatingLines);

                modifiedMessage = ZallaFen.StringUtilities.RemoveEmptyLines(modifiedMessage, true);
                // Colons become spaces before double spaces are collapsed, so "Note: x" ends as
                // "Note x". The collapse is one pass, so four spaces become two. Escaped double
                // backslashes become single ones.
                modifiedMessage = modifiedMessage.Replace("\"", "").Replace(":", " ").Replace("\u000B", " ")
                    .Replace("&nbsp", " ")
                    .Replace("NBSP", " ")
                    .Replace("nbsp", " ")
                    .Replace("&amp;nbsp;", " ")
                    .Replace("  ", " ").Replace(" ", " ").Replace(@"\\", @"\");
            }
            return modifiedMessage;
        }
        #endregion
        /// <summary>
        /// Prepends the disclaimer, if there is one, to the code, with a line break after it. Its
        /// "{BuildInformation}" placeholder is filled with the add-in name, " (Standard Edition)
        /// built " and today's date in the current culture's short format, put through Fill(73) and
        /// followed by "*". The date is the date of the call. An empty disclaimer returns the code
        /// unchanged.
        /// </summary>
        public static string AddDisclaimerInformation(string sDisclaimerInfo, string sCode, Setting _settings)
        {
            string sReturn = "";
            if (!string.IsNullOrEmpty(sDisclaimerInfo))
            {
                var sProductInfo = _settings.AddInName + " (Standard Edition) built " + DateTime.Today.ToShortDateString();
                sProductInfo = sProductInfo.Fill(73) + "*";
                sDisclaimerInfo = sDisclaimerInfo.Replace("{BuildInformation}", sProductInfo);
                sReturn = sReturn + sDisclaimerInfo + Environment.NewLine;
            }
            sReturn += sCode;

            return sReturn;
        }
        /// <summary>
        /// Takes the registry path, ProgId and log writer from Setting.
        /// </summary>
        public static void StoreLastError(Exception throwedException, Setting _settings, string Function)
        {
            StoreLastError(throwedException, _settings.AddInRegistryPath, _settings.AddInProgId, Function, _settings.LogFileHandler);
        }
        /// <summary>
        /// Writes the function name and the exception text to the log writer when one is given. It
        /// then stores LastError, LastException and, if present, LastInnerException under
        /// HKEY_CURRENT_USER at the key formed by joining the path and the ProgId directly. All
        /// failures in here are swallowed, so error reporting never throws back to the caller.
        /// </summary>
        public static void StoreLastError(Exception throwedException, string addinRegistryKey, string progId, string Function, System.IO.StreamWriter logFileHandler = null)
        {
            try
            {
                if (logFileHandler != null)
                {
                    logFileHandler.WriteLine("Error in function:" + Function);
                    logFileHandler.WriteLine(ExHandlerFunctions.ExMessage(throwedException, true));
                    logFileHandler.WriteLine("------------------------------------");
                }
                RegistryKey key = Registry.CurrentUser.CreateSubKey(addinRegistryKey + progId, RegistryKeyPermissionCheck.ReadWriteSubTree);
                key.SetValue("LastError", "An error occured in " + Function);
                key.SetValue("LastException", throwedException.Message);
                // When there is no inner exception, the LastInnerException value is not written,
                // so any value stored earlier stays in place.
                if (throwedException.InnerException != null)
                {
                    key.SetValue("LastInnerException", throwedException.InnerException.Message);
                }
                key.Close();
            }
            catch (Exception)
            { }
        }
    }
}
