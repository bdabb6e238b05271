using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GardaDor;
using ZallaFen.VBE;

namespace SDOpenAI
{
    /// <summary>
    /// One OpenAI request of the add-in, run on a worker thread with a client of its own; nothing is
    /// sent unless the add-in is licensed
    /// </summary>
    public class OpenAIBackgroundTask
    {
        private readonly Setting _settings;

        public OpenAIBackgroundTask(Setting settings)
        {
            _settings = settings;
            Client = new OpenAIApiClient(settings.OpenAIApiKey, settings.OpenAIOrganisation);
            Client.Engine = settings.OpenAIDefaultCodeEngine;
        }

        #region Properties
        public OpenAIApiClient Client { get; private set; }
        public object CurrentContext { get; set; }
        public VBECodeSelection CurrentSelection { get; set; }
        /// <summary>Asks for a second answer</summary>
        public bool UseAlternative
        {
            get { return Client.NumberOfAnswers > 1; }
            set { Client.NumberOfAnswers = value ? 2 : 1; }
        }
        /// <summary>Sent ahead of the prompt in the same conversation</summary>
        public string StartMessage { get; set; } = "";
        public bool UseStreaming { get; set; }
        public string ThreadId { get; private set; } = Guid.NewGuid().ToString();
        public string Answer { get; set; } = "";
        public List<string> AlternativeAnswers { get; set; } = new List<string>();
        #endregion

        public event EventHandler<OpenAIBackgroundTaskEventArgs> OpenAIBackgroundTask_Finished;

        public void StartOpenAICompletitionTaskBackground(string sMessage)
        {
            if (!CheckLicense())
            {
                OpenAIBackgroundTask_Finished?.Invoke(this, new OpenAIBackgroundTaskEventArgs(ThreadId));
                return;
            }
            StartThread(() =>
            {
                OpenAIResponse response = Client.GetCompletionResult(sMessage);
                Answer = response.ToString();
                AlternativeAnswers = response.Answers.Skip(1).ToList();
                OpenAIBackgroundTask_Finished?.Invoke(this, new OpenAIBackgroundTaskEventArgs(ThreadId));
            });
        }

        /// <summary>
        /// The client's streaming events report, with the stream id as ThreadId
        /// </summary>
        public void StartOpenAICompletitionStreamBackground(string sMessage, string sStreamId)
        {
            ThreadId = sStreamId;
            if (!CheckLicense())
            {
                Client.FinishStream(sStreamId);
                return;
            }
            StartThread(() => Client.GetCompletionResultStream(sMessage, sStreamId));
        }

        private void StartThread(ThreadStart start)
        {
            if (!string.IsNullOrEmpty(StartMessage))
            {
                Client.InsertPrompt(StartMessage);
            }
            new Thread(start) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Unlicensed, the not-licensed message is the last of the client's errors
        /// </summary>
        private bool CheckLicense()
        {
            if (!_settings.IsLicensed)
            {
                Client.Errors.Add(string.IsNullOrEmpty(_settings.LanguageFile) ? "Bitte hinterlegen Sie zuerst ihre Lizenz in den Einstellungen" : _settings.Translate("Message_NotLicensed", "Please first enter your license in the settings"));
            }
            return _settings.IsLicensed;
        }
    }

    public class OpenAIBackgroundTaskEventArgs : EventArgs
    {
        public OpenAIBackgroundTaskEventArgs(string sThreadId)
        {
            ThreadId = sThreadId;
        }

        public string ThreadId { get; private set; }
    }

    public class OpenAIBackgroundStreamTaskEventArgs : EventArgs
    {
        public OpenAIStreamProcessor Processor { get; set; }
    }

    /// <summary>
    /// The text box that a streamed text action writes into
    /// </summary>
    public class StreamingContext
    {
        public Setting Setting { get; set; }
        public NetOffice.AccessApi.TextBox CurrentControl { get; set; }
        public string ControlText { get; set; }
        public string SelectedText { get; set; }
    }
}
