// Stand-in for the commerce platform (see README): the cached language and persona DTOs.
namespace Jalnotec.Data.Entities.Dtos;

public class LanguageDto
{
    public Guid Id { get; set; }

    public string LanguageCode { get; set; } = string.Empty;

    public bool IsDefault { get; set; }
}

public class PersonaDto
{
    public Guid Id { get; set; }
}
