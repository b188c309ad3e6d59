using System;
using System.Collections.Generic;
using System.Linq;
using Weltetor.Wildcat.Domain.Abstractions.Dtos;

namespace Wildcat.Cache.Redis.Models
{
    /// <summary>
    ///     Container to embed versioned DTOs lists
    /// </summary>
    public class RedisDtoListContainer<T> : RedisBaseContainer where T : IVersionableDto
    {
        #region - Ctors -

        /// <summary>
        ///     Initializes a new instance of the <see cref="RedisDtoListContainer{T}" /> class.
        /// </summary>
        public RedisDtoListContainer()
        {

        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="RedisDtoListContainer{T}" /> class.
        /// </summary>
        /// <param name="dtoList">The dto list.</param>
        public RedisDtoListContainer(IEnumerable<T> dtoList)
        {
            // Only the first item's version is recorded, so the list is assumed to share one
            // version. A null or empty list records "0.0". This call enumerates the sequence once
            // before it is stored.
            this.Version = dtoList?.FirstOrDefault()?.GetDtoVersion()?.ToString() ?? "0.0";
            this.Data = dtoList;
            // The name comes from the runtime collection type, not from T. A List<T> yields T's
            // name, but an array has no generic arguments and yields an empty string.
            this.Type = dtoList?.GetType()?.GetGenericArguments().FirstOrDefault()?.Name ?? string.Empty;
        }

        #endregion

        #region - Public properties and methods -

        /// <summary>
        /// Gets or sets the dto list.
        /// </summary>
        /// <value>
        /// The dto list.
        /// </value>
        public IEnumerable<T> Data { get; set; }

        /// <summary>
        /// Gets the version.
        /// </summary>
        public Version GetVersion()
        {
            // Null falls back to "0.0", but a malformed stored string makes the Version
            // constructor throw.
            return new Version(this.Version ?? "0.0");
        }

        #endregion

    }
}
