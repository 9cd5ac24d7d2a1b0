// Stands in for the maker's shared library (not available): the one error type whose message is
// shown to a person as it is.
namespace RedCedar;

public class AppException(string message, Exception? inner = null) : Exception(message, inner)
{
    public bool IsAuthentication { get; init; }

    public bool IsConflict { get; init; }

    public bool IsNotFound { get; init; }
}
