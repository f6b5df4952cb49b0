/*
 * Loads a TaskResult saved as JSON on disk, using the shared case-insensitive settings.
 */
using System.IO;
using System.Text.Json;
using Devmasters;
using Devmasters.Net.HttpClient;


namespace WhisperXApi;

public static class File
{

    public static TaskResult? FromFile(string jsonfile)
    {
        return JsonSerializer.Deserialize<TaskResult>(System.IO.File.ReadAllText(jsonfile), Extensions.jSerOptions);
    }

}
