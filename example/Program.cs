/*
 * The library's one short example: transcribes an audio file or an http(s) address on a server,
 * waits for the result and prints it, its Terms and the server's jobs.
 *
 *     dotnet run --project example -- <server address> <audio file or http(s) address> [language]
 */
using WhisperXApi;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: example <server address> <audio file or http(s) address> [language]");
    return 1;
}

var client = new Client(new Uri(args[0]));
var language = args.Length > 2 ? args[2] : "en";
var result = args[1].StartsWith("http://") || args[1].StartsWith("https://")
    ? await client.TranscribeAudioFromUrlWaitForResultAsync(new Uri(args[1]), language)
    : await client.TranscribeAudioFileWaitForResultAsync(args[1], language);

Console.WriteLine($"status: {result.status}, detail: {result.detail}, error: {result.error}");
foreach (var term in result.ToTerms())
    Console.WriteLine($"{term.Timestamp,8:0.000}  {term.Speaker ?? "-"}  {term.Value}");

Console.WriteLine("jobs:");
foreach (var task in (await client.GetAllTasksStatusAsync()).tasks ?? [])
    Console.WriteLine($"{task.identifier}  {task.status}");
return 0;
