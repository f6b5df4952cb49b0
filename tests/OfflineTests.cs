/*
 * The jobs that need no server: building a request's query string, loading a saved result and
 * turning a result into Terms.
 */
using WhisperXApi;
using Xunit;

namespace WhisperXApi.Tests;

public class OfflineTests
{
    /// <summary>
    /// Values arrive escaped, so a literal &amp; or = inside a value, such as "a&amp;b=c", doesn't
    /// split the pair; the split happens first and unescaping after. A repeated name would make
    /// ToDictionary throw.
    /// </summary>
    static Dictionary<string, string> Pairs(string query) =>
        query.Split('&').Select(p => p.Split('=')).ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1]));

    [Fact]
    public void ToQueryString_writes_every_public_property_with_its_defaults()
    {
        var options = new RequestOptions();
        var pairs = Pairs(options.ToQueryString());

        // GetProperties() returns the public properties, so each of them must appear exactly once
        // in the query.
        Assert.Equal(typeof(RequestOptions).GetProperties().Length, pairs.Count);
        Assert.Equal("-1", pairs["suppress_tokens"]);
        Assert.Equal("en", pairs["language"]);
        // align_model defaults to null, which must render as an empty value.
        Assert.Equal("", pairs["align_model"]);
        Assert.Equal("0.363", pairs["vad_offset"]);
        Assert.Contains("large-v3-turbo", options.available_models());
    }

    [Fact]
    public void ToQueryString_renders_changed_values()
    {
        // A machine whose culture writes a decimal comma must still send 2.5.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Under cs-CZ, 2.5 would print as "2,5". The culture is restored in finally so that later
        // code on this thread isn't affected.
        System.Globalization.CultureInfo.CurrentCulture = new("cs-CZ");
        try
        {
            // The values cover the number array, a double, a string holding & and = that must be
            // escaped, and a nullable int.
            var pairs = Pairs(new RequestOptions { suppress_tokens = [1, 2, 3], compression_ratio_threshold = 2.5, initial_prompt = "a&b=c", min_speakers = 2 }.ToQueryString());

            Assert.Equal("1,2,3", pairs["suppress_tokens"]);
            Assert.Equal("2.5", pairs["compression_ratio_threshold"]);
            Assert.Equal("a&b=c", pairs["initial_prompt"]);
            Assert.Equal("2", pairs["min_speakers"]);
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void FromFile_loads_a_saved_result()
    {
        var path = Path.GetTempFileName();
        System.IO.File.WriteAllText(path, """
            {"status": "completed",
             "result": {"segments": [{"start": 0.5, "end": 1.0, "text": "hello", "speaker": "SPEAKER_00"}]},
             "metadata": {"task_type": "speech-to-text", "task_params": {"language": "cs", "vad_options": {"vad_onset": 0.4}}},
             "error": null}
            """);

        // The name is qualified because System.IO.File is also in scope here.
        var result = WhisperXApi.File.FromFile(path)!;

        // The saved JSON has no result_ready field, so its true value isn't read from the file.
        Assert.True(result.result_ready);
        Assert.Equal("hello", result.result!.segments![0].text);
        Assert.Equal("cs", result.metadata!.task_params!.language);
        Assert.Equal(0.4f, result.metadata.task_params.vad_options.vad_onset);
    }

    [Fact]
    public void ToTerms_gives_one_term_per_segment_and_none_without_a_result()
    {
        // The float start 1.5f should become the decimal Timestamp 1.5m. The second segment has no
        // speaker, so its Term should carry null.
        var result = new TaskResult
        {
            status = "completed",
            result = new TaskResult.Result { segments = [new() { start = 1.5f, text = "one", speaker = "S1" }, new() { start = 3f, text = "two" }] }
        };

        var terms = result.ToTerms().ToArray();

        Assert.Equal(2, terms.Length);
        Assert.Equal((1.5m, "S1", "one"), (terms[0].Timestamp, terms[0].Speaker, terms[0].Value));
        Assert.Equal((3m, null, "two"), (terms[1].Timestamp, terms[1].Speaker, terms[1].Value));
        // An empty result is expected both when result is null and when it exists but segments is
        // null.
        Assert.Empty(new TaskResult { status = "failed" }.ToTerms());
        Assert.Empty(new TaskResult { status = "completed", result = new TaskResult.Result() }.ToTerms());
    }
}
