using System;
using Weltetor.Wildcat.Domain.Abstractions.Dtos;
using Weltetor.Wildcat.Domain.Abstractions.Databases;

namespace Wildcat.Cache.Redis.Models
{
    public class RedisDtoContainer<T> : RedisBaseContainer where T : ICacheableDto
    {
        public RedisDtoContainer() { }

        public RedisDtoContainer(T dto)
        {
            // Version is taken from the Redis schema version that readers compare; a null dto or a
            // null version falls back to "0.0".
            Version = dto?.GetDtoVersion(DatabaseType.Redis)?.ToString() ?? "0.0";
            Data = dto;
            Type = dto?.GetType()?.Name ?? string.Empty;
        }

        public T Data { get; set; }

        public Version GetVersion()
        {
            // A missing Version parses as 0.0, so callers always get a comparable value.
            return new Version(Version ?? "0.0");
        }
    }
}
