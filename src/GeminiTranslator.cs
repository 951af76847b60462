/*
 * Translates an SRT subtitle file in batches through one of two AI providers and writes the result
 * as a new SRT file. Translate parses the input, splits untranslated lines into batches and
 * serializes each batch as a JSON array of index/content pairs. It cleans the model's reply,
 * parses it back and maps each returned entry onto its subtitle by index. TranslateTextWithRetry
 * wraps TranslateText with backoff and API-key rotation, and SwitchApiKey changes the shared key
 * index between calls. Settings are read from a JSON file when the translator is built and written
 * back when the process exits.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SubtitlesParser.Classes;
using SubtitlesParser.Classes.Parsers;
using SubtitlesParser.Classes.Writers;
using System.Linq;
using System;
using System.Linq.Expressions;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using System.Windows;
using Microsoft.CSharp.RuntimeBinder;
using Mscc.GenerativeAI;

namespace GeminiSubtitleTranslator
{
    /// <summary>
    /// Holds the inputs of one translation run, the shared key-rotation state and a single
    /// cancellation source; Translate is the entry point and CancelTranslation stops it from
    /// another caller.
    /// </summary>
    public class GeminiTranslator
    {
        private readonly List<string> _apiKeys;
        private readonly string _targetLanguage;
        private readonly string _sourceLanguage;
        private readonly string _inputFile;
        private readonly string _outputFile;
        private readonly string _description;
        private readonly string _modelName;
        /// <summary>
        /// Maximum number of non-empty lines sent in one request; it falls back to the saved
        /// setting when the caller passes zero or less.
        /// </summary>
        private int _linesPerRequest;
        /// <summary>
        /// Index into _apiKeys used by the Google branch of TranslateText; it starts at 0 and only
        /// SwitchApiKey changes it.
        /// </summary>
        private int _currentApiKeyIndex;
        /// <summary>
        /// Pause in milliseconds after each batch; no pause is made when it is zero or less.
        /// </summary>
        private readonly int _translationSpeed;
        private readonly Action<string>? _logAction;
        /// <summary>
        /// Created once in the constructor and never replaced, so after CancelTranslation any later
        /// Translate call on the same instance stops before its first batch.
        /// </summary>
        private CancellationTokenSource _cts;
        private Settings _settings;
        /// <summary>
        /// Relative path, so the file is resolved against the process working directory.
        /// </summary>
        private const string SettingsFileName = "settings.json";
        /// <summary>
        /// Used only by the non-Google branch of TranslateText; the Google branch goes through the
        /// GoogleAI client instead.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();
        private readonly bool _performFullTranslation;
        /// <summary>
        /// Indexes of keys that returned 401, 403 or 429 on the Google branch; SwitchApiKey never
        /// picks these again for this instance.
        /// </summary>
        private readonly HashSet<int> _invalidApiKeys = new HashSet<int>();
        /// <summary>
        /// Called once for each successfully mapped line so the caller can show translated rows as
        /// they arrive.
        /// </summary>
        private readonly Action<TranslationItem> _addItemToCollection;

        private readonly string _apiProvider;

        /// <summary>
        /// Settings are loaded first because the lines-per-request and speed fallbacks below read
        /// from them.
        /// </summary>
        public GeminiTranslator(List<string> apiKeys, string targetLanguage, string inputFile, string outputFile, string description, int linesPerRequest, int translationSpeed, Action<string>? logAction, string sourceLanguage, bool performFullTranslation, Action<TranslationItem> addItemToCollection, string apiProvider, string modelName)
        {
            _settings = LoadSettings();
            _apiKeys = apiKeys;
            _apiProvider = apiProvider; // Store the new provider
            _modelName = modelName;
            _targetLanguage = targetLanguage;
            _sourceLanguage = sourceLanguage;
            _inputFile = inputFile;
            _outputFile = outputFile;
            _description = description;
            // Example: linesPerRequest 0 with a saved value of 20 gives batches of up to 20 lines.
            _linesPerRequest = linesPerRequest > 0 ? linesPerRequest : _settings.LinesPerRequest;
            _translationSpeed = translationSpeed > 0 ? translationSpeed : _settings.TranslationSpeed;
            _performFullTranslation = performFullTranslation;
            _logAction = logAction;
            _cts = new CancellationTokenSource();
            _addItemToCollection = addItemToCollection;

            // Every constructed translator adds its own handler, so each instance writes its
            // values to the settings file when the process exits.
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
            // Long requests are allowed because one call may carry a whole batch of lines.
            _httpClient.Timeout = TimeSpan.FromMinutes(5);
        }


        /// <summary>
        /// Runs the whole pipeline: parse the input, translate batch by batch, then write all lines
        /// in their original order. Progress is reported as a 0–100 percentage after each batch.
        /// Exceptions from the guards and from the final file write reach the caller.
        /// </summary>
        public async Task Translate(IProgress<int> progress)
        {
            // Checked before any parsing so the input file is not read when no translation could
            // be made.
            if (_apiKeys.Count == 0)
            {
                throw new InvalidOperationException("No API keys available.");
            }
            if (!File.Exists(_inputFile))
            {
                throw new FileNotFoundException("Input file not found.", _inputFile);
            }

            _logAction?.Invoke($"Start parsing file: {_inputFile}");
            SrtParser parser = new();
            List<SubtitleItem> originalSubtitles;
            using (var inputStream = File.OpenRead(_inputFile))
            {
                // The input is always read as UTF-8.
                originalSubtitles = parser.ParseStream(inputStream, Encoding.UTF8).ToList();
            }
            _logAction?.Invoke($"Parsing Complete. {originalSubtitles.Count} subtitle lines detected.");


            // Keyed by zero-based position; the output file is built from this dictionary, so
            // every line ends up in it, whether translated, kept or replaced.
            Dictionary<int, SubtitleItem> translatedSubtitles = originalSubtitles.Select((item, index) => new { index, item }).ToDictionary(x => x.index, x => x.item);
            Dictionary<int, bool> translatedStatus = originalSubtitles.Select((item, index) => new { index }).ToDictionary(x => x.index, x => false);

            Random rnd = new Random();
            // The trial cut-off is half the file rounded down; for 25 lines this gives 12.
            int maxLinesToTranslate = (int)(originalSubtitles.Count * 0.5); // Calculate the maximum value

            // The trial limit is a random count from 1 to that half, e.g. 1 to 12 for 25 lines.
            // With 0 or 1 lines the half is 0, Next(1, 1) returns 1, and so the limit is 1.
            int linesToTranslate = rnd.Next(1, maxLinesToTranslate + 1); // rnd.Next is exclusive of the upper bound

            _logAction?.Invoke($"Translating first {linesToTranslate} lines of subtitle.");


            int currentProgress = 0;
            int i = 0; // Keep track of the index in the original subtitles


            // i is the position where the next batch scan starts; it moves forward by the size of
            // each batch, and the loop also ends when a scan finds nothing left to send.
            while (i < originalSubtitles.Count)
            {
                // Cancellation is checked only between batches; the file is still written with
                // whatever has been processed.
                if (_cts.Token.IsCancellationRequested)
                {
                    _logAction?.Invoke("Translation stopped by user.");
                    break;
                }


                List<KeyValuePair<int, SubtitleItem>> batch = new();
                // j counts only lines added to the batch, so lines already marked or replaced by
                // the trial message do not use up batch space; k keeps scanning until the batch is
                // full or the file ends.
                for (int j = 0, k = i; k < originalSubtitles.Count && j < _linesPerRequest; k++)
                {
                    if (!translatedStatus[k])
                    {

                        // In trial mode every line at or past the random limit gets the license
                        // message instead of a translation and is never sent to the service.
                        if (!_performFullTranslation && k >= linesToTranslate)
                        {
                            var messageLines = new List<string>
                            {
                                "Purchase license for full translation"
                            };
                            translatedSubtitles[k].Lines = messageLines;

                            translatedStatus[k] = true;
                            continue;
                        }
                        batch.Add(new KeyValuePair<int, SubtitleItem>(k, originalSubtitles[k]));
                        j++;
                    }
                }

                // An empty batch means every remaining line is already marked, so translation is
                // finished.
                if (batch.Count == 0)
                {
                    progress.Report(100);
                    break;
                }

                var batchForTranslation = batch.Select(b => new { index = b.Key, content = string.Join("\n", b.Value.Lines) }).Where(x => !string.IsNullOrWhiteSpace(x.content)).ToList();

                // Lines whose joined text is blank are left out of the request. If the whole batch
                // is blank, it is closed without a call: each line is set to one empty line,
                // marked done and counted toward progress.
                if (batchForTranslation.Count == 0)
                {
                    foreach (var item in batch)
                    {
                        translatedSubtitles[item.Key].Lines = new List<string> { "" };
                        translatedStatus[item.Key] = true;
                    }
                    i += batch.Count;
                    // Example: with 200 lines and i at 25 after the first batch, progress is 25 /
                    // 200 * 100 = 12.5, reported as 12.
                    currentProgress = (int)((double)i / originalSubtitles.Count * 100);
                    progress.Report(currentProgress);
                    if (_translationSpeed > 0) { await Task.Delay(_translationSpeed); }
                    continue;
                }

                _logAction?.Invoke($"Translating lines {batch.First().Key + 1} to {batch.Last().Key + 1}.");
                List<TranslatedLine>? translatedLines = null;
                bool translationSuccessful = false;
                int retryCount = 0;
                int maxRetriesPerBatch = 3;

                // Up to three outer attempts, each of which calls TranslateTextWithRetry with its
                // own three tries, so one batch can cause up to nine service calls.
                while (!translationSuccessful && retryCount < maxRetriesPerBatch && !_cts.Token.IsCancellationRequested)
                {
                    retryCount++;

                    // The payload is the filtered batch as a JSON array of {index, content}
                    // objects; index is the zero-based line position that the reply is matched
                    // against.
                    string? response = await TranslateTextWithRetry(JsonConvert.SerializeObject(batchForTranslation), _cts.Token);

                    if (!string.IsNullOrEmpty(response))
                    {
                        response = response.Trim();

                        // Removes a markdown fence the model may wrap around the JSON; 7 is the
                        // length of the opening marker and 3 the length of the closing one.
                        if (response.StartsWith("```json"))
                        {
                            response = response.Substring(7);
                        }
                        if (response.EndsWith("```"))
                        {
                            response = response.Substring(0, response.Length - 3);
                        }

#pragma warning disable SYSLIB1045
                        // Remove any extraneous escape sequences that might interfere with JSON parsing
                        response = Regex.Replace(response, @"\\[^\w\s{},.:;""''/\[\]-]", "");
                        // The first pattern drops a backslash and the character after it unless
                        // that character is a word character, whitespace or one of the listed
                        // punctuation marks; this one then drops a backslash before whitespace or
                        // a period.
                        response = Regex.Replace(response, @"\\[\s\.]", "");

                        // Turns a quote followed by spaces and content (a key with stray leading
                        // spaces) into the plain "content" key so it binds to TranslatedLine.
                        response = Regex.Replace(response, @"""\s*content""", @"""content""");

                        // Remove control characters
                        response = Regex.Replace(response, @"[\x00-\x1F]+", "");
#pragma warning restore

                        // Add retry logic for deserialization
                        int maxDeserializationRetries = 3;
                        int deserializationRetryCount = 0;
                        while (deserializationRetryCount < maxDeserializationRetries)
                        {
                            try
                            {
                                // The Error handler marks each error as handled, so bad elements
                                // are logged and skipped rather than thrown; each pass of this
                                // loop parses the same cleaned string.
                                translatedLines = JsonConvert.DeserializeObject<List<TranslatedLine>>(response, new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Ignore, Error = (sender, args) => { _logAction?.Invoke($"JSON Deserialization Error: {args.ErrorContext.Error.Message}"); args.ErrorContext.Handled = true; } });

                                break; // Success, exit the deserialization retry loop
                            }
                            catch (JsonReaderException jsonReaderError)
                            {
                                _logAction?.Invoke($"JSONReaderException during deserialization (attempt {deserializationRetryCount + 1}): {jsonReaderError.Message}. Raw JSON: {response}");
                                if (deserializationRetryCount == maxDeserializationRetries - 1)
                                {
                                    _logAction?.Invoke("Max retry attempts reached for deserialization.");
                                }
                                deserializationRetryCount++;
                            }
                            catch (Exception ex)
                            {
                                _logAction?.Invoke($"General exception during deserialization (attempt {deserializationRetryCount + 1}): {ex.Message}");
                                if (deserializationRetryCount == maxDeserializationRetries - 1)
                                {
                                    _logAction?.Invoke("Max retry attempts reached for deserialization.");
                                }
                                deserializationRetryCount++;
                            }
                        }
                        // A null result, for example from a blank reply after cleaning, counts as
                        // a failed attempt and triggers another outer attempt.
                        if (translatedLines != null)
                        {
                            if (translatedLines.Count != batchForTranslation.Count)
                            {
                                _logAction?.Invoke($"JSON decoding error or count mismatch. Expected {batchForTranslation.Count} lines, but got {translatedLines.Count}. Raw JSON: {response}");
                                // The reply is forced to the request's length. Extra entries at
                                // the end are dropped; missing ones are added further below.
                                if (translatedLines.Count > batchForTranslation.Count)
                                {
                                    int extraLines = translatedLines.Count - batchForTranslation.Count;
                                    translatedLines.RemoveRange(batchForTranslation.Count, extraLines);
                                    _logAction?.Invoke($"Removed {extraLines} extra lines.");
                                }
                                else
                                {
                                    // Example: 5 lines sent and 3 returned keeps the 3 and adds
                                    // empty entries carrying the indexes of request entries 3 and
                                    // 4, which the mapping step later writes as blank lines.
                                    int originalCount = batchForTranslation.Count;
                                    List<TranslatedLine> adjustedLines = new List<TranslatedLine>();
                                    for (int adjustLoopCounter = 0; adjustLoopCounter < Math.Min(translatedLines.Count, originalCount); adjustLoopCounter++)
                                    {
                                        adjustedLines.Add(translatedLines[adjustLoopCounter]);
                                    }
                                    for (int adjustLoopCounter = adjustedLines.Count; adjustLoopCounter < originalCount; adjustLoopCounter++)
                                    {
                                        adjustedLines.Add(new TranslatedLine { index = batchForTranslation[adjustLoopCounter].index, content = "" });
                                    }
                                    translatedLines = adjustedLines;
                                }
                            }
                            // Any parsed list counts as success after the length adjustment;
                            // per-line problems are handled by the index check in the mapping
                            // loop.
                            translationSuccessful = true;
                        }
                        else
                        {
                            _logAction?.Invoke($"Translation failed for batch, retrying (Attempt {retryCount}/{maxRetriesPerBatch}).");
                        }
                    }
                    else
                    {
                        _logAction?.Invoke($"Translation failed for batch, retrying (Attempt {retryCount}/{maxRetriesPerBatch}).");
                    }
                }


                // After all attempts fail, every line in the request keeps its source text and is
                // marked done so the run can move on to the next batch.
                if (!translationSuccessful)
                {
                    _logAction?.Invoke($"Failed to translate batch after {maxRetriesPerBatch} retries.  Leaving the lines untranslated.");
                    foreach (var b in batchForTranslation)
                    {
                        // Looks up the batch entry by its line index, because batchForTranslation
                        // may be shorter than batch once blank lines are filtered out.
                        var originalSubtitle = batch.FirstOrDefault(x => x.Key == b.index);
                        if (!originalSubtitle.Equals(default(KeyValuePair<int, SubtitleItem>)))
                        {
                            translatedSubtitles[originalSubtitle.Key].Lines = originalSubtitles[originalSubtitle.Key].Lines;
                            translatedStatus[originalSubtitle.Key] = true;
                        }
                    }
                    // Progress still advances by the full batch, including blank lines that were
                    // never sent.
                    i += batch.Count;
                    currentProgress = (int)((double)i / originalSubtitles.Count * 100);
                    progress.Report(currentProgress);

                    if (_translationSpeed > 0)
                    {
                        await Task.Delay(_translationSpeed);
                    }
                    continue;
                }


                // Entries are matched by position j and accepted only if the index also agrees, so
                // a reordered reply keeps the source text for the mismatched lines.
                for (int j = 0; j < batchForTranslation.Count; j++)
                {
                    try
                    {
                        var originalSubtitle = batch.FirstOrDefault(b => b.Key == batchForTranslation[j].index);
                        if (!originalSubtitle.Equals(default(KeyValuePair<int, SubtitleItem>)))
                        {
                            if (j < translatedLines.Count && translatedLines[j].index == batchForTranslation[j].index)
                            {
                                // The returned content is split on newline characters back into
                                // separate subtitle lines.
                                translatedSubtitles[originalSubtitle.Key].Lines = translatedLines[j].content.Split('\n').ToList();

                                // Times are shown from milliseconds in
                                // hours:minutes:seconds.milliseconds form; for example, 83500 ms
                                // becomes 00:01:23.500.
                                var newItem = new TranslationItem
                                {
                                    LineNumber = originalSubtitle.Key + 1,
                                    StartTime = TimeSpan.FromMilliseconds(originalSubtitle.Value.StartTime).ToString(@"hh\:mm\:ss\.fff"),
                                    EndTime = TimeSpan.FromMilliseconds(originalSubtitle.Value.EndTime).ToString(@"hh\:mm\:ss\.fff"),
                                    Translated = translatedLines[j].content
                                };
                                _addItemToCollection(newItem);
                                translatedStatus[originalSubtitle.Key] = true;
                            }
                            else
                            {
                                // A mismatch does not stop the batch: that line keeps its source
                                // text, is marked done, and -1 is logged when the reply had no
                                // entry at that position.
                                _logAction?.Invoke($"Index mismatch for line {j + 1}. Expected index: {batchForTranslation[j].index}, actual index: {(j < translatedLines.Count ? translatedLines[j].index : -1)}");
                                translatedSubtitles[originalSubtitle.Key].Lines = originalSubtitles[originalSubtitle.Key].Lines;
                                translatedStatus[originalSubtitle.Key] = true;
                            }
                        }
                    }
                    catch (Exception mapEx)
                    {
                        _logAction?.Invoke($"Error processing line {j + 1}: {mapEx.Message}");
                    }
                }
                // Reached only after a successful parse; blank lines that were not sent keep their
                // original content.
                i += batch.Count;
                currentProgress = (int)((double)i / originalSubtitles.Count * 100);
                progress.Report(currentProgress);

                if (_translationSpeed > 0)
                {
                    await Task.Delay(_translationSpeed);
                }

                translatedLines = null; // Reset translatedLines to null after processing
            }


            // Sorting by key restores file order no matter in which order lines were processed.
            List<SubtitleItem> sortedSubtitles = translatedSubtitles.OrderBy(x => x.Key).Select(x => x.Value).ToList();

            _logAction?.Invoke($"Start writing file: {_outputFile}");
            SrtWriter srtWriter = new();
            using (var outputStream = File.Create(_outputFile))
            {
                // The whole list is written, so lines never reached after a cancellation appear
                // with their source text.
                srtWriter.WriteStream(outputStream, sortedSubtitles, true);
            }
            _logAction?.Invoke("Writing Complete.");
        }


        /// <summary>
        /// Calls TranslateText up to three times and returns the first non-empty reply, or null.
        /// Waits of 2000 ms and then 4000 ms come between attempts, and there is no wait after the
        /// last one. A cancellation during a wait ends the attempts and returns null.
        /// </summary>
        private async Task<string?> TranslateTextWithRetry(string text, CancellationToken cancellationToken)
        {
            int maxRetries = 3;
            // The delay doubles with each attempt: 2000 * 2^0 = 2000 ms after the first try and
            // 2000 * 2^1 = 4000 ms after the second.
            int initialDelay = 2000;
            int retryCount = 0;

            while (retryCount < maxRetries)
            {
                try
                {
                    string? response = await TranslateText(text, cancellationToken);
                    if (!string.IsNullOrEmpty(response))
                    {
                        return response;
                    }
                }
                catch (HttpRequestException httpEx)
                {
                    _logAction?.Invoke($"Error on attempt {retryCount + 1}: {httpEx.Message}");
                    // On the Google branch a rejected key is marked invalid and another is chosen
                    // for the next attempt. On the other branch, a rejection ends the attempts for
                    // this batch, because that branch always uses the first key.
                    if (httpEx.StatusCode == HttpStatusCode.Forbidden || httpEx.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        if (_apiProvider == "Google")
                        {
                            _invalidApiKeys.Add(_currentApiKeyIndex);
                            if (!SwitchApiKey()) // Attempt to switch to another key
                            {
                                _logAction?.Invoke("No more valid API keys. Stopping retries.");
                                return null; // Stop retries for this batch
                            }
                        }
                        else
                        {
                            _logAction?.Invoke("API Key is invalid. Stopping retries for this batch.");
                            return null;
                        }
                    }
                    else if (httpEx.StatusCode == HttpStatusCode.TooManyRequests && _apiProvider == "Google")
                    {
                        // A rate limit on the Google branch is treated like a rejected key: the
                        // key is excluded for the rest of this instance's life. Other status codes
                        // go straight to the backoff wait.
                        _invalidApiKeys.Add(_currentApiKeyIndex);
                        if (!SwitchApiKey())
                        {
                            return null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logAction?.Invoke($"Unexpected error on attempt {retryCount + 1}: {ex.Message}");
                }

                // Wait and retry
                if (retryCount < maxRetries - 1)
                {
                    // Only the first two attempts wait; a third failure goes straight to the final
                    // log and null.
                    int delay = initialDelay * (int)Math.Pow(2, retryCount);
                    _logAction?.Invoke($"Waiting {delay}ms before retrying...");
                    try { await Task.Delay(delay, cancellationToken); }
                    catch (OperationCanceledException) { return null; }
                }
                retryCount++;
            }

            _logAction?.Invoke("Maximum retry attempts reached. Translation failed for this batch.");
            return null;
        }
        /// <summary>
        /// Sends one serialized batch to the configured provider and returns the raw reply text.
        /// The non-Google branch throws HttpRequestException with the response's status code, which
        /// TranslateTextWithRetry branches on. The Google branch returns null when the library
        /// gives no response text.
        /// </summary>
        private async Task<string?> TranslateText(string text, CancellationToken cancellationToken)
        {
            if (_apiKeys.Count == 0)
            {
                throw new InvalidOperationException("No API key provided.");
            }

            string apiKey;
            // The non-Google provider ignores key rotation and always uses the first key; the
            // Google branch uses the shared index that SwitchApiKey moves.
            if (_apiProvider == "GapGPT")
            {
                apiKey = _apiKeys[0].Trim(); // GapGPT uses the first key
                _logAction?.Invoke($"Using API Key for {_apiProvider}.");
            }
            else
            {
                apiKey = _apiKeys[_currentApiKeyIndex].Trim();
                _logAction?.Invoke($"Using API Key Index {_currentApiKeyIndex} ({_apiProvider}).");
            }

            // Checked after trimming, so a key made only of whitespace is also rejected.
            if (string.IsNullOrEmpty(apiKey))
            {
                throw new InvalidOperationException("API key is empty.");
            }

            if (_apiProvider == "GapGPT")
            {
                // --- OPENAI / GAPGPT LOGIC ---
                string modelToUse = !string.IsNullOrWhiteSpace(_modelName) ? _modelName : "gemini-2.5-flash-lite";
                _logAction?.Invoke($"Using model: {modelToUse}");

                string prompt = $"{_description}\nYou are an assistant that translates subtitles to {_targetLanguage}.\n" +
                                   "You will receive an array of objects like:\n[{'index': '1', 'content': 'Hello'}]\n" +
                                   "Respond ONLY with a valid JSON array of the same structure, with 'content' translated.\n" +
                                   "DO NOT add any extra text, markdown, or explanation. ONLY the JSON.";

                // The instructions and the batch go in a single user message in chat-completions
                // form; the model falls back to the default name when none is configured.
                var payload = new
                {
                    model = modelToUse,
                    messages = new[] { new { role = "user", content = prompt + "\n\nInput:\n" + text } },
                    temperature = 0.7
                };

                // Built before the request so it can be attached as the POST body below.
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

                string url = "https://api.gapgpt.app/v1/chat/completions";

                // The request message is disposed after each call, while the shared HttpClient is
                // kept for the life of the instance.
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    requestMessage.Content = content;

                    // GapGPT uses standard Bearer Token
                    requestMessage.Headers.TryAddWithoutValidation("Authorization", $"Bearer {apiKey}");

                    // The cancellation token aborts the HTTP call itself, not only the waits
                    // between calls.
                    HttpResponseMessage httpResponse = await _httpClient.SendAsync(requestMessage, cancellationToken);
                    string responseBody = await httpResponse.Content.ReadAsStringAsync();

                    if (!httpResponse.IsSuccessStatusCode)
                    {
                        _logAction?.Invoke($"GapGPT Full Error: {responseBody}");
                        // Passing the status code lets the retry logic tell key rejections (401,
                        // 403) and rate limits (429) apart from other failures.
                        throw new HttpRequestException("API key rejected: " + responseBody, null, httpResponse.StatusCode);
                    }

                    // Read dynamically, so a missing choices, message or content member throws
                    // inside the try below and is rethrown with the raw body logged.
                    dynamic jsonResponse = JsonConvert.DeserializeObject(responseBody);
                    try
                    {
                        // Parse OpenAI Style Response: choices[0].message.content
                        return jsonResponse.choices[0].message.content;
                    }
                    catch (Exception ex)
                    {
                        _logAction?.Invoke($"GapGPT Parsing Error. Raw response: {responseBody}");
                        throw new Exception("Invalid response format from GapGPT (OpenAI Style)", ex);
                    }
                }
            }
            else
            {
                // --- GOOGLE GEMINI LOGIC ---
                string modelName = !string.IsNullOrWhiteSpace(_modelName) ? _modelName : "gemini-1.5-flash-latest";
                _logAction?.Invoke($"Using model: {modelName}");

                string prompt = $"{_description}\n" +
                     "You will receive the following JSON type:\n" +
                     "class SubtitleObject(typing.TypedDict): { index: int, content: str }\n" +
                     "Request: list[SubtitleObject]. Response: list[SubtitleObject].\n" +
                     $"Translate 'content' to {_targetLanguage}. The size of the list must remain the same. Respond ONLY with the JSON array.";

                // A new client and model are created for every call, so a key change made by
                // SwitchApiKey takes effect on the next attempt.
                var googleAI = new GoogleAI(apiKey: apiKey);

                var content = new Content(text: prompt);

                // The prompt is passed as the system instruction, and the batch JSON is sent as
                // the request text.
                var model = googleAI.GenerativeModel(model: modelName, systemInstruction: content);

                // Wrap the string 'text' in the request object
                var request = new GenerateContentRequest(text);

                // Execute the request
                GenerateContentResponse response = await model.GenerateContent(request);

                // Return the text result
                return response?.Text;
            }
        }
        /// <summary>
        /// Cancels the shared token; Translate notices it between batches and network calls see it
        /// through the token passed to them.
        /// </summary>
        public void CancelTranslation()
        {
            _cts?.Cancel();
            _logAction?.Invoke("Translation process is cancelled");
        }

        /// <summary>
        /// Picks a random key whose index is not in _invalidApiKeys and returns false only when
        /// none is left. It returns true even when the current key is the only valid one and stays
        /// selected.
        /// </summary>
        private bool SwitchApiKey()
        {
            if (_apiKeys.Count == 0)
            {
                _logAction?.Invoke("No API keys available.");
                return false;
            }

            // Keeps each key's original position, because _currentApiKeyIndex and _invalidApiKeys
            // both store positions in _apiKeys.
            var validKeys = _apiKeys.Select((key, index) => new { key, index })
                                   .Where(x => !_invalidApiKeys.Contains(x.index))
                                   .ToList();

            if (validKeys.Count == 0)
            {
                _logAction?.Invoke("No valid API keys available.");
                return false;
            }

            Random rnd = new Random();
            // Example: with three keys and index 1 invalid, the pick is random between indexes 0
            // and 2.
            int newIndex = validKeys[rnd.Next(validKeys.Count)].index;

            if (newIndex != _currentApiKeyIndex)
            {
                _currentApiKeyIndex = newIndex;
                _logAction?.Invoke($"Switching to API key index {_currentApiKeyIndex}.");
                return true;
            }
            else if (validKeys.Count > 1)
            {
                // Drawing the current key again while others are valid just draws again until a
                // different one comes up.
                _logAction?.Invoke("Attempting to switch API key again");
                return SwitchApiKey(); // Try switching again
            }
            _logAction?.Invoke("Only one valid API key remaining and it's the current one.");
            return true; // Stay with the same key
        }


        /// <summary>
        /// Missing, unreadable or null-deserializing settings all fall back to a default Settings
        /// object, so the constructor always has values to fall back on.
        /// </summary>
        private Settings LoadSettings()
        {
            Settings settings;
            // Looked up relative to the working directory, as SettingsFileName is a bare file
            // name.
            if (File.Exists(SettingsFileName))
            {
                try
                {
                    settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(SettingsFileName)) ?? new Settings();
                }
                catch (Exception ex)
                {
                    _logAction?.Invoke($"Error loading settings: {ex.Message}");
                    settings = new Settings();
                }
            }
            else
            {
                settings = new Settings();
            }
            return settings;
        }

        /// <summary>
        /// Copies this run's values into the loaded settings and writes them as indented JSON.
        /// Fields not set here keep the values read at load time, and write errors are only logged.
        /// </summary>
        private void SaveSettings()
        {
            _settings.ApiKeys = _apiKeys;
            _settings.TargetLanguage = _targetLanguage;
            _settings.SourceLanguage = _sourceLanguage;
            _settings.Description = _description;
            _settings.LinesPerRequest = _linesPerRequest;
            _settings.TranslationSpeed = _translationSpeed;
            _settings.ApiProvider = _apiProvider;

            try
            {
                string jsonString = JsonConvert.SerializeObject(_settings, Formatting.Indented);
                File.WriteAllText(SettingsFileName, jsonString);
            }
            catch (Exception ex)
            {
                _logAction?.Invoke($"Error saving settings: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs on the ProcessExit event registered in the constructor, so settings are saved even
        /// if no translation was started.
        /// </summary>
        private void OnProcessExit(object? sender, EventArgs? e)
        {
            SaveSettings();
        }
    }
}
