/*
 * Holds the transcription settings sent with each queue request. Every public instance property
 * becomes one query parameter through Util.PropertiesToQueryString, and suppress_tokens is written
 * by a custom renderer as comma-separated numbers. Properties keep the defaults below unless the
 * caller changes them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using Devmasters.Net;

namespace WhisperXApi;

public class RequestOptions
{
    /// <summary>
    /// Being a method, this stays out of the query string, and model is never checked against it;
    /// each call returns a new array.
    /// </summary>
    public string[] available_models()
    {
        return ["tiny", "tiny.en", "base", "base.en", "small", "small.en", "medium", "medium.en", "large", "large-v1", "large-v2", "large-v3", "large-v3-turbo", "distil-large-v2", "distil-medium.en", "distil-small.en", "distil-large-v3", "nyrahealth/faster_CrisperWhisper"];
    }

    /// <summary>
    /// for example ?cs_CZ
    /// </summary>
    public string? align_model { get; set; } = null;
    /// <summary>
    /// Minimum number of speakers to in audio
    /// </summary>
    public int? min_speakers { get; set; } = null;
    /// <summary>
    /// Maximum number of speakers to in audio
    /// </summary>
    public int? max_speakers { get; set; } = null;
    public string? initial_prompt { get; set; } = null;

    /// <summary>
    /// The language-only overloads in Client set this field and nothing else.
    /// </summary>
    public string language { get; set; } = "en";
    public string task { get; set; } = "transcribe";
    public string model { get; set; } = "large-v3-turbo";
    public string device { get; set; } = "cuda";
    public int? device_index { get; set; } = 0;
    public int? threads { get; set; } = 0;
    public int? batch_size { get; set; } = 8;
    public int chunk_size { get; set; } = 20;
    public string compute_type { get; set; } = "float16";
    public string interpolate_method { get; set; } = "nearest";
    public bool? return_char_alignments { get; set; } = false;
    public int? beam_size { get; set; } = 5;
    public int? best_of { get; set; } = 5;
    public double? patience { get; set; } = 1;
    public double? length_penalty { get; set; } = 1;
    public double? temperatures { get; set; } = 0;
    public double? compression_ratio_threshold { get; set; } = 2.4;
    public double? log_prob_threshold { get; set; } = -1.0;
    public double? no_speech_threshold { get; set; } = 0.6;

    class suppressTokensRenderer : IQueryStringRenderer
    {
        public string? RenderQueryString(object? objValue)
        {
            // Joins the list with commas: the default [-1] renders as -1, and [1, 2, 3] as 1,2,3.
            return string.Join(",", (IEnumerable<int>)objValue!);
        }
    }

    [QueryStringRenderer(typeof(suppressTokensRenderer))]
    public List<int> suppress_tokens { get; set; } = new List<int>() { -1 };
    public bool? suppress_numerals { get; set; } = false;
    public string? hotwords { get; set; } = "";
    public double? vad_onset { get; set; } = 0.500;
    public double? vad_offset { get; set; } = 0.363;
    /// <summary>
    /// Reads the current property values by reflection on every call, so later changes show up in
    /// the next request.
    /// </summary>
    public string ToQueryString()
    {
        return Util.PropertiesToQueryString(this, BindingFlags.Instance | BindingFlags.Public);
    }



}
