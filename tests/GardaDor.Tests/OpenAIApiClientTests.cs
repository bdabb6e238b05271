/*
 * Runs the OpenAI client against StandInServer, which the constructor starts before each test,
 * because xUnit builds a new instance for every test. The tests check the echoed answers, how the
 * conversation grows, instruct prompts, two answers per request, streamed chunks, and the errors
 * recorded when no key is given.
 */
using System.Collections.Generic;
using SDOpenAI;
using Xunit;

namespace GardaDor.Tests
{
    public class OpenAIApiClientTests
    {
        public OpenAIApiClientTests()
        {
            StandInServer.Start();
        }

        [Fact]
        public void ChatAnswerJoinsTheConversation()
        {
            OpenAIApiClient client = new OpenAIApiClient("key", "org") { Engine = "gpt-4o" };
            client.InsertAnswer("Du bist ein VBA Programmierer.");
            OpenAIResponse response = client.GetCompletionResult("Sub Test()");
            // The answer echoes the prompt inside a vba code fence, followed by a comment with the
            // answer's number, so the text that was sent can be checked.
            Assert.Equal("```vba\nSub Test()\n' 1\n```", response.ToString());
            // The conversation then holds three entries: the inserted text, the prompt and the
            // answer, which is keyed "assistant".
            Assert.Equal(3, client.Conversation.Count);
            Assert.Equal("assistant", client.Conversation[2].Key);
            Assert.Empty(client.Errors);
        }

        [Fact]
        public void InstructModelGetsTheConversationAsOnePrompt()
        {
            OpenAIApiClient client = new OpenAIApiClient("key", "") { Engine = "gpt-3.5-turbo-instruct" };
            client.InsertAnswer("Kontext");
            // For the instruct model, the inserted text and the prompt are joined by a newline
            // into one prompt, which comes back with " (1)" appended.
            Assert.Equal("Kontext" + System.Environment.NewLine + "Text (1)", client.GetCompletionResult("Text").ToString());
        }

        [Fact]
        public void TwoAnswersDiffer()
        {
            OpenAIApiClient client = new OpenAIApiClient("key", "") { NumberOfAnswers = 2 };
            OpenAIResponse response = client.GetCompletionResult("x");
            // Each answer carries its own number, as the streaming test shows with ' 1 and ' 2, so
            // the two answers to the same prompt differ.
            Assert.Equal(2, response.Answers.Count);
            Assert.NotEqual(response.Answers[0], response.Answers[1]);
        }

        [Fact]
        public void StreamRaisesChunksAndFinished()
        {
            OpenAIApiClient client = new OpenAIApiClient("key", "") { NumberOfAnswers = 2 };
            List<string> lstChunks = new List<string>();
            OpenAIStreamingEventArgs finished = null;
            client.OpenAIChunk_Recieved += (s, e) => lstChunks.Add(e.Processor.CurrentChunk);
            client.OpenAIStreaming_Finished += (s, e) => finished = e;
            // The test reads finished right after this call, so the call must not return before
            // the finished event has fired; more than two chunks show that the answers arrive in
            // pieces.
            client.GetCompletionResultStream("Sub Test()", "stream-1");
            Assert.Equal("stream-1", finished.ID);
            Assert.Equal("```vba\nSub Test()\n' 1\n```", finished.Processor.Answers[0]);
            Assert.Equal("```vba\nSub Test()\n' 2\n```", finished.Processor.Answers[1]);
            Assert.True(lstChunks.Count > 2);
        }

        [Fact]
        public void MissingKeyEndsInErrors()
        {
            OpenAIApiClient client = new OpenAIApiClient("", "");
            // Without a key, the result is empty and one error starting with status 401 is
            // recorded.
            Assert.Equal("", client.GetCompletionResult("x").ToString());
            Assert.Single(client.Errors);
            Assert.StartsWith("401", client.Errors[0]);

            OpenAIStreamingEventArgs finished = null;
            client.OpenAIStreaming_Finished += (s, e) => finished = e;
            client.GetCompletionResultStream("x", "s");
            // The streaming call still raises finished, with a single empty answer, and adds a
            // second error; errors add up across calls and are not cleared.
            Assert.Equal(new[] { "" }, finished.Processor.Answers);
            Assert.Equal(2, client.Errors.Count);
        }
    }
}
