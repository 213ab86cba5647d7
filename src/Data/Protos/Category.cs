/*
 * Defines protobuf contracts for category data: per-language translation text, a sync context that
 * holds taxonomies and assets by id, and taxonomies with their websites. Each type serializes
 * itself through the shared ConvertToByteArray extension. CategoryTranslationProto also lets
 * callers look up its eight text fields by property name, ignoring case.
 */
namespace Jalnotec.Pim.Data.Protos;

[ProtoContract]
public class CategoryTranslationProto : IConvertToByteArray
{
    [ProtoMember(1)]
    public string? Name { get; set; }

    [ProtoMember(2)]
    public string? UrlSegment { get; set; }

    [ProtoMember(3)]
    public string? PageTitle { get; set; }

    [ProtoMember(4)]
    public string? Description { get; set; }

    [ProtoMember(5)]
    public string? MetaDescription { get; set; }

    [ProtoMember(6)]
    public string? MetaKeywords { get; set; }

    [ProtoMember(7)]
    public string? OpenGraphTitle { get; set; }

    [ProtoMember(8)]
    public string? OpenGraphUrl { get; set; }

    public string? GetTranslationValueFor(string propertyName)
    {
        // Returns null both for an unknown name and for a field that was null when the dictionary
        // was first built.
        return AsDictionary().TryGetValue(propertyName, out var value) ? value : null;
    }

    public IReadOnlyDictionary<string, string> AsDictionary()
    {
        // Built on the first call and cached, so later assignments to the properties are not
        // reflected. Values may be null despite the non-null value type.
        return translations ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { nameof(Name), Name! },
            { nameof(UrlSegment), UrlSegment! },
            { nameof(PageTitle), PageTitle! },
            { nameof(Description), Description! },
            { nameof(MetaDescription), MetaDescription! },
            { nameof(MetaKeywords), MetaKeywords! },
            { nameof(OpenGraphTitle), OpenGraphTitle! },
            { nameof(OpenGraphUrl), OpenGraphUrl! }
        };
    }

    /// <summary>
    /// Cache for AsDictionary. It has no ProtoMember, so it is never serialized.
    /// </summary>
    private Dictionary<string, string>? translations;

    public byte[] ToByteArray()
    {
        return this.ConvertToByteArray();
    }
}

[ProtoContract]
public class CategorySyncContextProto : IConvertToByteArray
{
    [ProtoMember(1)]
    public Dictionary<Guid, CategoryTaxonomyProto> Taxonomies { get; set; } = new();

    [ProtoMember(2)]
    public Dictionary<Guid, AssetProto> Assets { get; set; } = new();

    public byte[] ToByteArray()
    {
        return this.ConvertToByteArray();
    }
}

[ProtoContract]
public class CategoryTaxonomyProto : IConvertToByteArray
{
    [ProtoMember(1)]
    public Guid Id { get; set; }

    [ProtoMember(2)]
    public string Name { get; set; } = string.Empty;

    [ProtoMember(20)]
    public ICollection<WebsiteProto> Websites { get; set; } = new List<WebsiteProto>();

    public byte[] ToByteArray()
    {
        return this.ConvertToByteArray();
    }
}
