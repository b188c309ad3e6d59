/*
 * Defines base classes for values kept in Redis: a container holding only Version and Type
 * strings, and a collection base whose ToRedisString turns one value into the string that is
 * stored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Weltetor.Wildcat.Domain.Abstractions.Dtos;
using Newtonsoft.Json;

namespace Wildcat.Cache.Redis.Models
{
    public abstract class RedisBaseContainer
    {
        public string Version { get; set; }
        public string Type { get; set; }
    }

    public abstract class RedisCollection
    {
        protected string ToRedisString(object obj)
        {
            // The checks run in order and the first match wins. Null becomes an empty string, so
            // null and "" are stored the same way.
            if (obj is null)
            {
                return string.Empty;
            }

            if (obj is string str)
            {
                return str;
            }

            if (obj is DateTime dateTime)
            {
                // The "o" format is ISO 8601 round-trip text, so the DateTime keeps its ticks and
                // Kind when it is parsed back.
                return dateTime.ToString("o");
            }
            if (obj is IDto)
            {
                return JsonConvert.SerializeObject(obj);
            }
            // Lists and arrays of DTOs are written as JSON too.
            if (obj is IEnumerable<IDto>)
            {
                return JsonConvert.SerializeObject(obj);
            }

            // Any other value, such as a number or an enum, is stored as its ToString() text.
            return obj.ToString();
        }
    }
}
