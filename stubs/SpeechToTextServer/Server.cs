/*
 * Stand-in for the speech-to-text server, which runs speech models on a GPU and can't be had here.
 * It answers the four endpoints that the client calls and recognises no words: a job's segments
 * are the stretches of sound in a 16-bit PCM WAV, found by the level of 20 ms frames, with no text
 * and no speaker. Each job is done before its queue call answers and is kept in memory.
 *
 *     dotnet run --project stubs/SpeechToTextServer -- --urls http://127.0.0.1:8000
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace SpeechToTextServer;

/// <summary>
/// Serves both POST endpoints the same way: TaskParams turns the query into task_params, checking
/// each value against Params, and a bad value or a missing form field is answered with 422. The
/// audio bytes come from the upload or from a download, and a failed download is answered with 500.
/// Queue then stores a Job under a fresh GUID in the dictionary that Build creates, and both GET
/// endpoints read from that dictionary. Audio that FindSound rejects as invalid data becomes a
/// failed job carrying its message, not an error reply.
/// </summary>
public static class Server
{
    /// <summary>
    /// Every query parameter with its type, the part of task_params it is nested in and the
    /// default that the client's RequestOptions has.
    /// </summary>
    static readonly (string name, Type type, string? group, object? value)[] Params =
    [
        ("language", typeof(string), null, "en"), ("task", typeof(string), null, "transcribe"),
        ("model", typeof(string), null, "large-v3-turbo"), ("device", typeof(string), null, "cuda"),
        ("device_index", typeof(int), null, 0), ("threads", typeof(int), null, 0),
        ("batch_size", typeof(int), null, 8), ("chunk_size", typeof(int), null, 20),
        ("compute_type", typeof(string), null, "float16"), ("align_model", typeof(string), null, null),
        ("interpolate_method", typeof(string), null, "nearest"), ("return_char_alignments", typeof(bool), null, false),
        ("min_speakers", typeof(int), null, null), ("max_speakers", typeof(int), null, null),
        ("hotwords", typeof(string), null, ""),
        ("beam_size", typeof(int), "asr_options", 5), ("best_of", typeof(int), "asr_options", 5),
        ("patience", typeof(double), "asr_options", 1.0), ("length_penalty", typeof(double), "asr_options", 1.0),
        ("temperatures", typeof(double), "asr_options", 0.0), ("compression_ratio_threshold", typeof(double), "asr_options", 2.4),
        ("log_prob_threshold", typeof(double), "asr_options", -1.0), ("no_speech_threshold", typeof(double), "asr_options", 0.6),
        ("initial_prompt", typeof(string), "asr_options", null), ("suppress_tokens", typeof(int[]), "asr_options", new[] { -1 }),
        ("suppress_numerals", typeof(bool), "asr_options", false),
        ("vad_onset", typeof(double), "vad_options", 0.5), ("vad_offset", typeof(double), "vad_options", 0.363),
    ];

    record Job(string identifier, string task_type, string status, object? result, Dictionary<string, object?> metadata, string? error);

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var jobs = new ConcurrentDictionary<string, Job>();
        var download = new HttpClient();

        app.MapPost("/speech-to-text", async (HttpRequest request) =>
        {
            var taskParams = TaskParams(request.Query, out var error);
            var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files["file"] : null;
            if (error != null || file == null)
                return Detail(422, error ?? "form field file is missing");
            using var audio = new MemoryStream();
            await file.CopyToAsync(audio);
            return Queue(jobs, "speech-to-text", taskParams, audio.ToArray(), "file_name", file.FileName);
        });
        app.MapPost("/speech-to-text-url", async (HttpRequest request) =>
        {
            var taskParams = TaskParams(request.Query, out var error);
            string? url = request.HasFormContentType ? (await request.ReadFormAsync())["url"].ToString() : null;
            if (error != null || string.IsNullOrEmpty(url))
                return Detail(422, error ?? "form field url is missing");
            byte[] audio;
            try
            {
                audio = await download.GetByteArrayAsync(url);
            }
            catch (Exception ex)
            {
                return Detail(500, $"can't download {url}: {ex.Message}");
            }
            return Queue(jobs, "speech-to-text-url", taskParams, audio, "url", url);
        });
        app.MapGet("/task/all", () => new { tasks = jobs.Values.Select(j => new { j.identifier, j.status, j.task_type }) });
        app.MapGet("/task/{identifier}", (string identifier) => jobs.TryGetValue(identifier, out var job)
            ? Results.Json(new { job.status, job.result, job.metadata, job.error })
            : Detail(404, $"task {identifier} not found"));
        return app;
    }

    static IResult Detail(int status, string detail) => Results.Json(new { detail }, statusCode: status);

    /// <summary>
    /// The query as task_params, with the defaults where a value is empty or not given; error
    /// tells of the first value that can't be taken.
    /// </summary>
    static Dictionary<string, object?> TaskParams(IQueryCollection query, out string? error)
    {
        error = null;
        var taskParams = new Dictionary<string, object?> { ["asr_options"] = new Dictionary<string, object?>(), ["vad_options"] = new Dictionary<string, object?>() };
        foreach (var (name, type, group, value) in Params)
        {
            string? text = query[name];
            var parsed = string.IsNullOrEmpty(text) ? value : Parse(text, type);
            if (parsed == null && !string.IsNullOrEmpty(text))
                error ??= $"{name}: '{text}' is not a valid {type.Name}";
            ((Dictionary<string, object?>)(group == null ? taskParams : taskParams[group]!))[name] = parsed;
        }
        if (taskParams["task"] is not ("transcribe" or "translate"))
            error ??= $"task: '{taskParams["task"]}' is neither transcribe nor translate";
        return taskParams;
    }

    static object? Parse(string text, Type type)
    {
        var culture = CultureInfo.InvariantCulture;
        if (type == typeof(int))
            return int.TryParse(text, NumberStyles.Integer, culture, out var i) ? i : null;
        if (type == typeof(double))
            return double.TryParse(text, NumberStyles.Float, culture, out var d) ? d : null;
        if (type == typeof(bool))
            return bool.TryParse(text, out var b) ? b : null;
        if (type == typeof(int[]))
        {
            var numbers = text.Split(',').Select(n => (int?)Parse(n, typeof(int))).ToArray();
            return numbers.Contains(null) ? null : numbers.Select(n => n!.Value).ToArray();
        }
        return text;
    }

    static IResult Queue(ConcurrentDictionary<string, Job> jobs, string taskType, Dictionary<string, object?> taskParams, byte[] audio, string source, string name)
    {
        var watch = Stopwatch.StartNew();
        var metadata = new Dictionary<string, object?> { ["task_type"] = taskType, ["task_params"] = taskParams, ["language"] = taskParams["language"], [source] = name };
        var vad = (Dictionary<string, object?>)taskParams["vad_options"]!;
        object? result = null;
        string? error = null;
        try
        {
            var (segments, duration) = FindSound(audio, (double)vad["vad_onset"]!, (double)vad["vad_offset"]!);
            result = new { segments };
            metadata["audio_duration"] = duration;
        }
        catch (InvalidDataException ex)
        {
            error = ex.Message;
        }
        metadata["duration"] = watch.Elapsed.TotalSeconds;
        var job = new Job(Guid.NewGuid().ToString(), taskType, error == null ? "completed" : "failed", result, metadata, error);
        jobs[job.identifier] = job;
        return Results.Json(new { job.identifier, message = "Task queued" });
    }

    /// <summary>
    /// Reads a 16-bit PCM WAV and returns a segment for each stretch of sound: it starts where
    /// the RMS of a 20 ms frame, against the loudest frame, rises to onset and ends where it falls
    /// below offset.
    /// </summary>
    static (List<object> segments, double duration) FindSound(byte[] wav, double onset, double offset)
    {
        if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
            throw new InvalidDataException("audio is not a WAV file");
        int format = 0, channels = 0, rate = 0, bits = 0, pos = 12;
        // Chunks follow the header as a 4-letter id, a size and a body padded to an even length.
        while (pos + 8 <= wav.Length && Encoding.ASCII.GetString(wav, pos, 4) != "data")
        {
            if (Encoding.ASCII.GetString(wav, pos, 4) == "fmt " && pos + 24 <= wav.Length)
                (format, channels, rate, bits) = (BitConverter.ToInt16(wav, pos + 8), BitConverter.ToInt16(wav, pos + 10), BitConverter.ToInt32(wav, pos + 12), BitConverter.ToInt16(wav, pos + 22));
            var size = (int)BitConverter.ToUInt32(wav, pos + 4);
            pos += 8 + size + (size & 1);
        }
        if (pos + 8 > wav.Length)
            throw new InvalidDataException("WAV file has no data chunk");
        if (format != 1 || bits != 16 || channels < 1 || rate < 50)
            throw new InvalidDataException($"audio is not 16-bit PCM (format {format}, {bits} bits)");

        var data = wav.AsSpan(pos + 8, (int)Math.Min(BitConverter.ToUInt32(wav, pos + 4), wav.Length - pos - 8));
        int count = data.Length / 2, frame = rate / 50 * channels;
        var levels = new List<double>();
        for (int start = 0; start < count; start += frame)
        {
            double sum = 0;
            int end = Math.Min(start + frame, count);
            for (int i = start; i < end; i++)
                sum += Math.Pow(BitConverter.ToInt16(data.Slice(2 * i, 2)), 2);
            levels.Add(Math.Sqrt(sum / (end - start)));
        }

        double duration = (double)count / channels / rate, loudest = levels.DefaultIfEmpty(0).Max();
        var segments = new List<object>();
        double? begin = null;
        for (int f = 0; f <= levels.Count; f++)
        {
            var level = f < levels.Count && loudest > 0 ? levels[f] / loudest : 0;
            var time = Math.Round(Math.Min((double)f * frame / channels / rate, duration), 3);
            if (begin == null && f < levels.Count && level >= onset)
                begin = time;
            else if (begin != null && level < offset)
            {
                segments.Add(new { start = begin, end = time, text = (string?)null, speaker = (string?)null });
                begin = null;
            }
        }
        return (segments, Math.Round(duration, 3));
    }
}
