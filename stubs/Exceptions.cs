// Stand-in for the maker's abstractions package: the base of the products' own exceptions.
namespace Weltetor.Wildcat.Domain.Abstractions.Exceptions;

public class CustomException : Exception
{
    public CustomException(string message) : base(message)
    {
    }

    public CustomException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
