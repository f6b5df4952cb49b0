/*
 * The jobs that talk to the server, through Client as a caller uses it, against the stand-in
 * server that the fixture starts on a free loopback port, beside a second one that serves the WAV
 * files by address.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using WhisperXApi;
using Xunit;

namespace WhisperXApi.Tests;

public class ServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the system pick a free loopback port for each app, so the real addresses are
    /// only known from Urls after StartAsync; the logging switch keeps test output down to
    /// warnings.
    /// </summary>
    static readonly string[] Args = ["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"];
    readonly WebApplication server = SpeechToTextServer.Server.Build(Args);
    /// <summary>
    /// A bare second app that only serves the WAV by address, for the tests that queue audio from a
    /// URL.
    /// </summary>
    readonly WebApplication files = WebApplication.CreateBuilder(Args).Build();
    public Client Client = null!;
    /// <summary>
    /// GetTempFileName creates an empty file; InitializeAsync then writes the WAV into it.
    /// </summary>
    public string TwoTones = Path.GetTempFileName();
    public Uri TwoTonesUrl = null!, MissingUrl = null!;

    /// <summary>
    /// A 16 kHz mono WAV of half seconds, each a 440 Hz tone or silence.
    /// </summary>
    static byte[] Wav(params bool[] tones)
    {
        // Each flag gives 8000 samples, which is half a second at 16 kHz: either a 440 Hz sine
        // with peak 8000 or zeros. Five flags give 40000 samples.
        var samples = tones.SelectMany(tone => Enumerable.Range(0, 8000).Select(i => tone ? (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 16000)) : (short)0)).ToArray();
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8);
        // The RIFF size counts everything after its own 8 bytes: 4 for WAVE, 24 for the fmt chunk,
        // 8 for the data header, then the samples. With 40000 samples that is 36 + 80000 = 80036.
        writer.Write(36 + 2 * samples.Length);
        writer.Write("WAVEfmt "u8);
        // The fmt chunk: its size, PCM, one channel, the sample rate, bytes a second, bytes a frame
        // and bits a sample.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(16000);
        // The bytes per second are 16000 samples × 2 bytes, and each frame is 2 bytes for one
        // 16-bit channel.
        writer.Write(32000);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(2 * samples.Length);
        foreach (var sample in samples)
            writer.Write(sample);
        writer.Flush();
        return stream.ToArray();
    }

    public async Task InitializeAsync()
    {
        var wav = Wav(false, true, false, true, false);
        System.IO.File.WriteAllBytes(TwoTones, wav);
        files.MapGet("/two-tones.wav", () => Results.Bytes(wav, "audio/wav"));
        // The apps are started before Urls is read, because only then does Urls hold the port that
        // was actually bound.
        await server.StartAsync();
        await files.StartAsync();
        Client = new Client(new Uri(server.Urls.First() + "/"));
        TwoTonesUrl = new Uri(files.Urls.First() + "/two-tones.wav");
        // The files app maps no such route, so this address answers 404.
        MissingUrl = new Uri(files.Urls.First() + "/missing.wav");
    }

    public async Task DisposeAsync()
    {
        await server.StopAsync();
        await files.StopAsync();
    }
}

public class ClientTests(ServerFixture fixture) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// xUnit runs the fixture's InitializeAsync before it builds this class, so Client is already
    /// set here.
    /// </summary>
    readonly Client client = fixture.Client;

    [Fact]
    public async Task Queues_a_local_file()
    {
        var queued = await client.PutAudioFileToApiQueueAsync(fixture.TwoTones, new RequestOptions());

        Assert.True(queued.success);
        Assert.NotNull(queued.identifier);
    }

    [Fact]
    public async Task Queues_audio_by_its_address()
    {
        var queued = await client.PutAudioFromUrlToApiQueueAsync(fixture.TwoTonesUrl, new RequestOptions(), checkUrl: true);

        Assert.True(queued.success);
        Assert.Equal("completed", (await client.GetTasksResultAsync(queued.identifier!)).status);
    }

    [Fact]
    public async Task Fetches_one_job()
    {
        // vad_onset 0.9 still passes both tones, whose levels are near the loudest frame, so two
        // segments are expected. Both options should come back in metadata.
        var queued = await client.PutAudioFileToApiQueueAsync(fixture.TwoTones, new RequestOptions { language = "cs", vad_onset = 0.9 });

        var result = await client.GetTasksResultAsync(queued.identifier!);

        Assert.True(result.success);
        Assert.Equal("completed", result.status);
        Assert.Equal(2, result.result!.segments!.Length);
        Assert.Equal(("speech-to-text", "cs", fixture.TwoTones), (result.metadata!.task_type, result.metadata.language, result.metadata.file_name));
        Assert.Equal(0.9f, result.metadata.task_params!.vad_options.vad_onset);
        // 40000 samples / 1 channel / 16000 Hz = 2.5 s.
        Assert.Equal(2.5f, result.metadata.audio_duration);
    }

    [Fact]
    public async Task Lists_the_jobs()
    {
        var queued = await client.PutAudioFileToApiQueueAsync(fixture.TwoTones, new RequestOptions());

        // Other tests add jobs to the same shared server, so the test picks out its own job by
        // identifier.
        var task = Assert.Single((await client.GetAllTasksStatusAsync()).tasks!, t => t.identifier == queued.identifier);

        Assert.Equal(("completed", "speech-to-text", true), (task.status, task.task_type, task.result_ready));
    }

    [Fact]
    public async Task Transcribes_a_file_and_waits()
    {
        var result = await client.TranscribeAudioFileWaitForResultAsync(fixture.TwoTones, "en", TimeSpan.FromMinutes(1));

        Assert.True(result.success);
        Assert.Equal("completed", result.status);
        // These are the two stretches of sound traced in the fixture: 0.5–1.0 s and 1.5–2.0 s.
        Assert.Equal([(0.5f, 1f), (1.5f, 2f)], result.result!.segments!.Select(s => (s.start, s.end)));
    }

    [Fact]
    public async Task Transcribes_an_address_and_waits()
    {
        var result = await client.TranscribeAudioFromUrlWaitForResultAsync(fixture.TwoTonesUrl, "en", checkUrl: true, TimeSpan.FromMinutes(1));

        Assert.Equal("completed", result.status);
        Assert.Equal(fixture.TwoTonesUrl.AbsoluteUri, result.metadata!.url);
        Assert.Equal(2, result.ToTerms().Count());
    }

    [Fact]
    public async Task Queue_failures_give_their_message()
    {
        var badTask = await client.PutAudioFileToApiQueueAsync(fixture.TwoTones, new RequestOptions { task = "dance" });
        var probed = await client.PutAudioFromUrlToApiQueueAsync(fixture.MissingUrl, new RequestOptions(), checkUrl: true);
        var unreachable = await client.PutAudioFromUrlToApiQueueAsync(fixture.MissingUrl, new RequestOptions(), checkUrl: false);

        Assert.Equal((false, "task: 'dance' is neither transcribe nor translate"), (badTask.success, badTask.message));
        Assert.False(probed.success);
        Assert.Contains("404", probed.message);
        Assert.Equal((false, "invalid or unreachable url"), (unreachable.success, unreachable.message));
        // A missing local file is expected to throw, not to come back as an unsuccessful result.
        await Assert.ThrowsAsync<FileNotFoundException>(() => client.PutAudioFileToApiQueueAsync("no-such.wav", new RequestOptions()));
    }

    [Fact]
    public async Task An_unknown_job_is_no_success()
    {
        Assert.False((await client.GetTasksResultAsync("no-such-job")).success);
    }

    [Fact]
    public async Task Waiting_reports_a_queue_failure_and_a_failed_job()
    {
        var notWav = Path.GetTempFileName();
        System.IO.File.WriteAllText(notWav, "no audio");

        var queueFailure = await client.TranscribeAudioFileWaitForResultAsync(fixture.TwoTones, new RequestOptions { task = "dance" });
        var failed = await client.TranscribeAudioFileWaitForResultAsync(notWav, "en");

        Assert.Equal((false, "task: 'dance' is neither transcribe nor translate"), (queueFailure.success, queueFailure.detail));
        Assert.True(failed.success);
        Assert.True(failed.result_failed);
        Assert.Equal("audio is not a WAV file", failed.error);
        Assert.Empty(failed.ToTerms());
    }

    [Fact]
    public async Task Waiting_with_a_cancelled_token_reports_the_cancellation()
    {
        // The token is cancelled before the call, and a result with this detail is expected rather
        // than an exception.
        var result = await client.TranscribeAudioFileWaitForResultAsync(fixture.TwoTones, "en", TimeSpan.FromMinutes(1), new CancellationToken(true));

        Assert.Equal((false, "Cancelation token requested"), (result.success, result.detail));
    }
}
