/*
 * An exception type for the cache layer that only passes a message, or a message and an inner
 * exception, to CustomException.
 */
using System;
using Weltetor.Wildcat.Domain.Abstractions.Exceptions;

namespace Wildcat.Cache.Exceptions;

public class CacheException : CustomException
{
    public CacheException(string message) : base(message)
    {
    }

    public CacheException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
