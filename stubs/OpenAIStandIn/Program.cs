// Stand-in for the OpenAI API (which can't be reached here): an OpenAI-compatible server on
// 127.0.0.1 that writes no language. Each answer is the last prompt echoed back, inside a ```vba
// fence for chat models and plain for completions, with the answer's number added.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OpenAIStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int iPort = args.Length > 0 ? int.Parse(args[0]) : 5055;
            Start(iPort);
            Console.WriteLine("OpenAI stand-in listening on http://127.0.0.1:" + iPort + "/v1/");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on 127.0.0.1 at the port, serving each request on a pool thread
        /// </summary>
        public static HttpListener Start(int iPort)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + iPort + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Serve(context));
                    }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Serve(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string sPath = context.Request.Url.AbsolutePath;
                bool bChat = sPath.EndsWith("/chat/completions");
                JObject request = null;
                try
                {
                    request = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                }
                catch (JsonException) { }
                string sAuth = context.Request.Headers["Authorization"] ?? "";

                if (!sPath.EndsWith("/completions"))
                {
                    WriteError(response, 404, "Unknown path " + sPath);
                }
                else if (!sAuth.StartsWith("Bearer ") || sAuth.Substring(7).Trim().Length == 0)
                {
                    WriteError(response, 401, "You didn't provide an API key.");
                }
                else if (request == null || string.IsNullOrEmpty((string)request["model"]) || (bChat ? !(request["messages"] is JArray) : request["prompt"] == null))
                {
                    WriteError(response, 400, bChat ? "model and messages are required" : "model and prompt are required");
                }
                else
                {
                    string sPrompt = bChat ? (string)request["messages"].Last(m => (string)m["role"] == "user")["content"] : (string)request["prompt"];
                    int iAnswers = Math.Max(1, (int?)request["n"] ?? 1);
                    string[] answers = Enumerable.Range(1, iAnswers).Select(i => bChat ? "```vba\n" + sPrompt + "\n' " + i + "\n```" : sPrompt + " (" + i + ")").ToArray();
                    if ((bool?)request["stream"] == true)
                    {
                        WriteStream(response, answers, bChat);
                    }
                    else
                    {
                        JArray choices = new JArray(answers.Select((a, i) => bChat
                            ? new JObject { ["index"] = i, ["message"] = new JObject { ["role"] = "assistant", ["content"] = a } }
                            : new JObject { ["index"] = i, ["text"] = a }));
                        // Unlike the OpenAI API, this body has no id, created or usage field, and
                        // its choices carry no finish_reason.
                        Write(response, 200, "application/json", new JObject { ["object"] = bChat ? "chat.completion" : "text_completion", ["model"] = request["model"], ["choices"] = choices }.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                WriteError(response, 500, ex.Message);
            }
        }

        /// <summary>
        /// Server-sent events: each answer in pieces of a line, then [DONE]
        /// </summary>
        private static void WriteStream(HttpListenerResponse response, string[] answers, bool bChat)
        {
            StringBuilder sbEvents = new StringBuilder();
            for (int i = 0; i < answers.Length; i++)
            {
                foreach (string sPiece in answers[i].Split('\n').Select((s, n) => n == 0 ? s : "\n" + s))
                {
                    JObject choice = bChat ? new JObject { ["index"] = i, ["delta"] = new JObject { ["content"] = sPiece } } : new JObject { ["index"] = i, ["text"] = sPiece };
                    sbEvents.Append("data: " + new JObject { ["choices"] = new JArray(choice) }.ToString(Formatting.None) + "\n\n");
                }
            }
            sbEvents.Append("data: [DONE]\n\n");
            // All events are sent in one body of fixed length after every piece is built, whereas
            // the OpenAI API sends each chunk as it is produced.
            Write(response, 200, "text/event-stream", sbEvents.ToString());
        }

        private static void WriteError(HttpListenerResponse response, int iStatus, string sMessage)
        {
            Write(response, iStatus, "application/json", new JObject { ["error"] = new JObject { ["message"] = sMessage } }.ToString());
        }

        private static void Write(HttpListenerResponse response, int iStatus, string sContentType, string sBody)
        {
            byte[] data = Encoding.UTF8.GetBytes(sBody);
            response.StatusCode = iStatus;
            response.ContentType = sContentType;
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
            response.Close();
        }
    }
}
