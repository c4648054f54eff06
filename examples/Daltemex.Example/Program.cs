// Does the shell's part: joins the engine to the API client, prints each published state, and
// feeds it a recording and the drafts read from standard input, one a line.
// Usage: dotnet run --project examples/Daltemex.Example -- http://127.0.0.1:5080/v1 [sentence.wav]
using Daltemex.Core.AI;
using Daltemex.Core.Engine;
using Daltemex.Core.Settings;

var settings = new AppSettings { ServerUrl = args.Length > 0 ? args[0] : DaltemexApiClient.DefaultBaseUrl };
using var http = new HttpClient();
var client = new DaltemexApiClient(http, () => settings, "1.0.0");
using var engine = new CoachEngine(client, () => settings);

Console.WriteLine((await client.CheckConnectionAsync(CancellationToken.None)).Message);

TaskCompletionSource settled = new();
engine.StateChanged += s =>
{
    Console.WriteLine($"[{s.Phase}/{s.Mode}] {s.StatusMessage}");
    if (s.Suggestion is not null) Console.WriteLine("  suggestion:  " + s.Suggestion);
    if (!string.IsNullOrEmpty(s.Explanation)) Console.WriteLine("  explanation: " + s.Explanation);
    if (s.Transcript is not null) Console.WriteLine("  transcript:  " + s.Transcript);
    if (s.Phase is not (CoachPhase.Waiting or CoachPhase.Thinking)) settled.TrySetResult();
};

if (args.Length > 1)
{
    var wav = await File.ReadAllBytesAsync(args[1]);
    // The duration is the data chunk's size over the byte rate that the fmt chunk gives.
    int data = wav.AsSpan().IndexOf("data"u8);
    var duration = TimeSpan.FromSeconds((double)BitConverter.ToInt32(wav, data + 4) / BitConverter.ToInt32(wav, 28));
    engine.BeginListening("Listening…");
    await engine.ProcessSpeechAsync(wav, duration);
}

while (Console.ReadLine() is { } line)
{
    settled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    var before = engine.Current;
    engine.OnTextObserved("example-field", "Example", line);
    // A repeated draft publishes nothing, so there is nothing to wait for.
    if (!ReferenceEquals(before, engine.Current)) await settled.Task;
}
