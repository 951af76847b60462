/*
 * Stand-in for the Mscc.GenerativeAI package, which NuGet does not serve: only the members this
 * program calls. A model call is handed on to Google's own client (Google.GenAI); a rejected call
 * comes back as an HttpRequestException carrying the HTTP status, as the caller's retry expects.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Google.GenAI;
using Google.GenAI.Types;

namespace Mscc.GenerativeAI
{
    public class GoogleAI
    {
        private readonly string _apiKey;

        public GoogleAI(string apiKey)
        {
            _apiKey = apiKey;
        }

        public GenerativeModel GenerativeModel(string model, Content systemInstruction)
        {
            return new GenerativeModel(_apiKey, model, systemInstruction);
        }
    }

    public class GenerativeModel
    {
        private readonly string _apiKey;
        private readonly string _model;
        private readonly Content _systemInstruction;

        internal GenerativeModel(string apiKey, string model, Content systemInstruction)
        {
            _apiKey = apiKey;
            _model = model;
            _systemInstruction = systemInstruction;
        }

        public async Task<GenerateContentResponse> GenerateContent(GenerateContentRequest request)
        {
            using var client = new Client(apiKey: _apiKey);
            var config = new GenerateContentConfig
            {
                SystemInstruction = new Google.GenAI.Types.Content { Parts = [new Part { Text = _systemInstruction.Text }] }
            };
            try
            {
                var response = await client.Models.GenerateContentAsync(model: _model, contents: request.Text, config: config);
                // Only the reply text is kept in this stub, whereas the library's response also
                // carries candidates, prompt feedback and usage metadata.
                return new GenerateContentResponse { Text = response.Text };
            }
            catch (ClientError error)
            {
                throw new HttpRequestException(error.Message, error, (HttpStatusCode)error.StatusCode);
            }
        }
    }

    public class Content
    {
        public Content(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    public class GenerateContentRequest
    {
        public GenerateContentRequest(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    public class GenerateContentResponse
    {
        public string? Text { get; init; }
    }
}
