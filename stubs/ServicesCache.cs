// Stand-in for the maker's abstractions package: where a cached call's answer came from.
using System.ComponentModel.DataAnnotations;

namespace Weltetor.Wildcat.Domain.Abstractions.Services.Cache;

public enum SourceType
{
    [Display(Name = "from cache")]
    Cache,
    [Display(Name = "from database")]
    Database,
    [Display(Name = "from change tracker")]
    ChangeTracker
}
