/*
 * Holds the shared JSON settings for reading saved results and converts a TaskResult into an array
 * of Term values, one per segment.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Devmasters.SpeechToText;

namespace WhisperXApi;

public static class Extensions
{
    /// <summary>
    /// Case-insensitive names and field inclusion let saved files bind to these lowercase
    /// properties.
    /// </summary>
    internal static JsonSerializerOptions jSerOptions = new JsonSerializerOptions()
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true
    };


    public static IEnumerable<Term> ToTerms(this TaskResult data)
    {
        if (data?.result == null)
            return Enumerable.Empty<Term>();

        if (data.result.segments == null || !data.result.segments.Any())
            return Enumerable.Empty<Term>();

        // Each segment becomes one Term: start cast to decimal as Timestamp, speaker copied, text
        // as Value, character UNKNOWN.
        return data.result.segments.Select(u => new Term(){ Timestamp =(decimal) u.start, Speaker = u.speaker != null ? u.speaker.ToString() : null, Character = Term.TermCharacter.UNKNOWN,  Value = u.text}).ToArray();
    }




}
