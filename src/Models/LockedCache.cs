/*
 * Cache record marking an object as locked: protobuf serializes its Guid and type string, it is
 * stored under a key derived from the Guid, and equality and copying use both fields.
 */
using Weltetor.Wildcat.Domain.Abstractions.Databases;
using Weltetor.Wildcat.Domain.Abstractions.Dtos;
using Weltetor.Wildcat.Domain.Abstractions.Extensions;
using ProtoBuf;

namespace Wildcat.Cache.Models;

using System;
using System.Collections.Generic;

[DatabaseModelProperties(DatabaseType.Cache, Version = "1.0")]
[ProtoContract]
public class LockedCache : Dto<LockedCache>, ICacheableDto
{
    public LockedCache(Guid id, string objectType)
    {
        Id = id;
        ObjectType = objectType;
    }

    private LockedCache()
    {
    }

    public static bool ReplaceIfExists => true;

    [ProtoMember(1)]
    public Guid Id { get; set; }

    [ProtoMember(2)]
    public string ObjectType { get; set; }

    public static string CacheKey(Guid id)
    {
        // The key depends only on the id, so locks for one Guid share a key whatever their
        // ObjectType.
        return $"lock:{id}";
    }

    public Version GetDtoVersion()
    {
        return GetType().GetHighestDatabaseVersion();
    }

    public override LockedCache CopyOf()
    {
        return new LockedCache(Id, ObjectType);
    }

    protected override IEnumerable<object> GetEqualityComponents()
    {
        yield return Id;
        yield return ObjectType;
    }
}
