// Stand-in for the maker's abstractions package: an entity with nothing in it, whose DTO is empty too.
using Weltetor.Wildcat.Domain.Abstractions.Dtos;

namespace Weltetor.Wildcat.Domain.Abstractions.Models.Empty;

public class EmptyEntity : IEntity, IDtoable<EmptyDto>
{
    public EmptyDto CreateDto()
    {
        return new EmptyDto();
    }
}

public class EmptyDto : Dto<EmptyDto>, ICacheableDto
{
    public Version GetDtoVersion()
    {
        return new Version(1, 0);
    }

    public override EmptyDto CopyOf()
    {
        return new EmptyDto();
    }

    protected override IEnumerable<object> GetEqualityComponents()
    {
        yield break;
    }
}
