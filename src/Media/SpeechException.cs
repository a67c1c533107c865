/*
 * Exception carrying a message, an optional inner cause, and an init-only OfTheModel flag.
 */
namespace Garmeza.Gui.Media;

public sealed class SpeechException : Exception
{
    public SpeechException(string message) : base(message)
    {
    }

    public SpeechException(string message, Exception inner) : base(message, inner)
    {
    }

    public bool OfTheModel { get; init; }
}
