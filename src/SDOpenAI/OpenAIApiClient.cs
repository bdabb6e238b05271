/*
 * Sends a growing conversation to the OpenAI API, either waiting for the whole answer or reading
 * it as a server-sent event stream. Both request paths add the prompt before sending and the first
 * answer after a successful reply, so later calls carry the history until ClearPromptsAndAnswers
 * empties it. Send picks the endpoint and body shape from the model name, CheckResponse turns HTTP
 * failures into Errors entries, and GetText reads text from either response shape. The streaming
 * path reports progress through events that carry an OpenAIStreamProcessor, which holds one
 * growing string per requested answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SDOpenAI
{
    /// <summary>
    /// Client of the OpenAI API holding one conversation; the base address comes from
    /// OPENAI_BASE_URL, else api.openai.com
    /// </summary>
    public class OpenAIApiClient
    {
        /// <summary>
        /// Static, so every client instance reuses one HttpClient and its connections; each request
        /// may take up to five minutes.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        /// <summary>
        /// Entries are sent in insertion order, each as one chat message or as one line of the
        /// instruct prompt.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _lstConversation = new List<KeyValuePair<string, string>>();

        public OpenAIApiClient(string apiKey, string organisation)
        {
            ApiKey = apiKey;
            Organisation = organisation;
        }

        #region Properties
        public string ApiKey { get; set; }
        public string Organisation { get; set; }
        /// <summary>
        /// The name also picks the endpoint: any model whose name contains "instruct" goes to
        /// completions.
        /// </summary>
        public string Engine { get; set; } = "gpt-3.5-turbo";
        /// <summary>0 leaves the limit to the API</summary>
        public int MaxTokens { get; set; }
        /// <summary>Number of answers asked for (n)</summary>
        public int NumberOfAnswers { get; set; } = 1;
        public List<string> Errors { get; } = new List<string>();
        /// <summary>The conversation so far: role (user/assistant) and text</summary>
        public List<KeyValuePair<string, string>> Conversation { get { return _lstConversation; } }
        #endregion

        public event EventHandler<OpenAIStreamingEventArgs> OpenAIChunk_Recieved;
        public event EventHandler<OpenAIStreamingEventArgs> OpenAIStreaming_Finished;

        #region Conversation
        public void InsertPrompt(string sPrompt)
        {
            _lstConversation.Add(new KeyValuePair<string, string>("user", sPrompt));
        }

        public void InsertAnswer(string sAnswer)
        {
            _lstConversation.Add(new KeyValuePair<string, string>("assistant", sAnswer));
        }

        public void ClearPromptsAndAnswers()
        {
            _lstConversation.Clear();
        }
        #endregion

        #region Requests
        /// <summary>
        /// Adds the prompt, sends the conversation and adds the answer; a failure goes to Errors
        /// and gives an empty response
        /// </summary>
        public OpenAIResponse GetCompletionResult(string sPrompt)
        {
            OpenAIResponse response = new OpenAIResponse();
            // The prompt is added before sending and stays in the conversation even when the
            // request fails.
            InsertPrompt(sPrompt);
            try
            {
                using (HttpResponseMessage httpResponse = Send(false))
                {
                    // Blocks on .Result and reads the whole body before the status check, so
                    // CheckResponse has the error text when the request fails.
                    string sBody = httpResponse.Content.ReadAsStringAsync().Result;
                    if (CheckResponse(httpResponse, sBody))
                    {
                        // One answer per choice, in the order the API returns them; with n above 1
                        // the extra ones become the alternatives.
                        foreach (JToken choice in JObject.Parse(sBody)["choices"])
                        {
                            response.Answers.Add(GetText(choice, "message"));
                        }
                    }
                }
                if (response.Answers.Count > 0)
                {
                    // Only the first answer joins the conversation.
                    InsertAnswer(response.ToString());
                }
            }
            catch (Exception ex)
            {
                Errors.Add(ZallaFen.ExHandlerFunctions.ExMessage(ex));
            }
            return response;
        }

        /// <summary>
        /// Adds the prompt and streams the answer: OpenAIChunk_Recieved per piece,
        /// OpenAIStreaming_Finished at the end (also after a failure, which goes to Errors)
        /// </summary>
        public void GetCompletionResultStream(string sPrompt, string sStreamId)
        {
            // The answer slots, at least one, are made up front so that each chunk can append to
            // its answer by index.
            OpenAIStreamingEventArgs args = new OpenAIStreamingEventArgs(sStreamId, new OpenAIStreamProcessor(Math.Max(1, NumberOfAnswers)));
            InsertPrompt(sPrompt);
            try
            {
                using (HttpResponseMessage httpResponse = Send(true))
                {
                    // Only a failed response has its body read here; a successful one keeps its
                    // stream for the reader below.
                    if (CheckResponse(httpResponse, httpResponse.IsSuccessStatusCode ? "" : httpResponse.Content.ReadAsStringAsync().Result))
                    {
                        using (StreamReader reader = new StreamReader(httpResponse.Content.ReadAsStreamAsync().Result))
                        {
                            string sLine;
                            // Reads event lines until the stream ends or the [DONE] marker
                            // arrives.
                            while ((sLine = reader.ReadLine()) != null && sLine != "data: [DONE]")
                            {
                                // Skips blank separator lines and any event line that carries no
                                // data.
                                if (!sLine.StartsWith("data:"))
                                {
                                    continue;
                                }
                                // Substring(5) drops "data:"; the leading space that remains does
                                // not bother JObject.Parse.
                                foreach (JToken choice in JObject.Parse(sLine.Substring(5))["choices"])
                                {
                                    string sPiece = GetText(choice, "delta");
                                    // A missing index counts as the first answer; indexes beyond
                                    // the slots that were made are dropped by the check below.
                                    int iIndex = (int?)choice["index"] ?? 0;
                                    if (!string.IsNullOrEmpty(sPiece) && iIndex < args.Processor.Answers.Count)
                                    {
                                        // Example: with NumberOfAnswers 2, a chunk for index 1
                                        // with the text "Sub" appends to Answers[1] and fires one
                                        // event whose CurrentChunk is "Sub".
                                        args.Processor.Answers[iIndex] += sPiece;
                                        args.Processor.CurrentChunk = sPiece;
                                        OpenAIChunk_Recieved?.Invoke(this, args);
                                    }
                                }
                            }
                        }
                        // Added after any successful response, even when no text arrived, in which
                        // case it is an empty assistant message.
                        InsertAnswer(args.Processor.Answers[0]);
                    }
                }
            }
            catch (Exception ex)
            {
                Errors.Add(ZallaFen.ExHandlerFunctions.ExMessage(ex));
            }
            // Raised on every path, after success, HTTP failure or exception, so listeners always
            // receive an end event.
            OpenAIStreaming_Finished?.Invoke(this, args);
        }

        /// <summary>
        /// Ends a stream that sends nothing: OpenAIStreaming_Finished with empty answers
        /// </summary>
        public void FinishStream(string sStreamId)
        {
            // Fresh arguments with empty answer slots, so listeners see the same shape as at the
            // end of a real stream.
            OpenAIStreaming_Finished?.Invoke(this, new OpenAIStreamingEventArgs(sStreamId, new OpenAIStreamProcessor(Math.Max(1, NumberOfAnswers))));
        }

        /// <summary>
        /// Instruct models go to completions with the conversation as one prompt, the others to chat/completions
        /// </summary>
        private HttpResponseMessage Send(bool bStream)
        {
            string sBaseUrl = Environment.GetEnvironmentVariable("OPENAI_BASE_URL");
            // An empty variable is treated like a missing one.
            if (string.IsNullOrEmpty(sBaseUrl))
            {
                sBaseUrl = "https://api.openai.com/v1/";
            }
            // The check on the model name is case-sensitive.
            bool bInstruct = Engine.Contains("instruct");
            // n is at least 1, even when NumberOfAnswers is 0 or negative.
            JObject request = new JObject { ["model"] = Engine, ["n"] = Math.Max(1, NumberOfAnswers), ["stream"] = bStream };
            if (MaxTokens > 0)
            {
                request["max_tokens"] = MaxTokens;
            }
            if (bInstruct)
            {
                // Roles are dropped and only the texts are joined by Environment.NewLine. Example:
                // prompt "A", answer "B", prompt "C" gives A, B and C on three lines.
                request["prompt"] = string.Join(Environment.NewLine, _lstConversation.Select(x => x.Value));
            }
            else
            {
                request["messages"] = new JArray(_lstConversation.Select(x => new JObject { ["role"] = x.Key, ["content"] = x.Value }));
            }
            // TrimEnd avoids a double slash: ".../v1/" and ".../v1" both give
            // ".../v1/chat/completions".
            HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Post, sBaseUrl.TrimEnd('/') + (bInstruct ? "/completions" : "/chat/completions"));
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ApiKey);
            if (!string.IsNullOrEmpty(Organisation))
            {
                httpRequest.Headers.Add("OpenAI-Organization", Organisation);
            }
            httpRequest.Content = new StringContent(request.ToString(Formatting.None), Encoding.UTF8, "application/json");
            // ResponseHeadersRead returns as soon as the headers arrive, so the streaming path can
            // read the body as it comes in; .Result blocks the calling thread until then.
            return _httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead).Result;
        }

        /// <summary>
        /// A failed request goes to Errors with its status and the API's error text
        /// </summary>
        private bool CheckResponse(HttpResponseMessage httpResponse, string sBody)
        {
            if (!httpResponse.IsSuccessStatusCode)
            {
                string sMessage = sBody;
                try
                {
                    // Uses error.message from the API's JSON error body when present; a body that
                    // cannot be parsed or has another shape keeps the raw text.
                    sMessage = (string)JObject.Parse(sBody)["error"]["message"] ?? sBody;
                }
                catch (Exception) { }
                // Example entry: "401 Unauthorized: " followed by the message.
                Errors.Add((int)httpResponse.StatusCode + " " + httpResponse.ReasonPhrase + ": " + sMessage);
            }
            return httpResponse.IsSuccessStatusCode;
        }

        /// <summary>
        /// Text of a choice: chat answers under message or delta, completions under text
        /// </summary>
        private static string GetText(JToken choice, string sChatKey)
        {
            // Chat content comes first, then the completions text, and "" when neither is present;
            // a delta without content gives "" and the stream loop skips it.
            return (string)(choice[sChatKey]?["content"] ?? choice["text"]) ?? "";
        }
        #endregion
    }

    /// <summary>
    /// The answers of a request; ToString is the first one
    /// </summary>
    public class OpenAIResponse
    {
        public List<string> Answers { get; } = new List<string>();

        public override string ToString()
        {
            // An empty response gives "" rather than throwing.
            return Answers.Count > 0 ? Answers[0] : "";
        }
    }

    /// <summary>
    /// State of a streamed request: one string per requested answer and the last piece
    /// </summary>
    public class OpenAIStreamProcessor
    {
        public OpenAIStreamProcessor(int iAnswers)
        {
            // Makes iAnswers empty strings; a count of 0 would leave no slot, which the client
            // avoids by passing Math.Max(1, NumberOfAnswers).
            Answers = Enumerable.Repeat("", iAnswers).ToList();
        }

        public List<string> Answers { get; private set; }
        public string CurrentChunk { get; set; } = "";
    }

    public class OpenAIStreamingEventArgs : EventArgs
    {
        public OpenAIStreamingEventArgs(string sId, OpenAIStreamProcessor processor)
        {
            ID = sId;
            Processor = processor;
        }

        public string ID { get; private set; }
        public OpenAIStreamProcessor Processor { get; private set; }
    }
}
