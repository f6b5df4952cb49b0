/*
 * Stand-in for the maker's Devmasters.SpeechToText library, which no registry here serves: the
 * Term that a transcript segment becomes.
 */
namespace Devmasters.SpeechToText;

public class Term
{
    public enum TermCharacter
    {
        UNKNOWN
    }

    public decimal Timestamp { get; set; }
    public string? Speaker { get; set; }
    public TermCharacter Character { get; set; } = TermCharacter.UNKNOWN;
    public string? Value { get; set; }
}
