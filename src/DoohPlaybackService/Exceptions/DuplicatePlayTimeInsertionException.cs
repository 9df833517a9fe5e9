/*
 * Exception carrying only a message; DoohService logs it as a warning.
 */
namespace DoohPlaybackService.Exceptions;

public class DuplicatePlayTimeInsertionException : Exception
{
    public DuplicatePlayTimeInsertionException(string message) : base(message)
    {
    }
}
