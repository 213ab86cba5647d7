/*
 * Carries a category record over protobuf and adds members outside the protobuf contract:
 * Ancestors, Parent and a lazily built lookup of properties by PropertyId. The two date setters
 * normalize values to UTC on assignment. Replacing Properties drops the cached lookup, so it is
 * rebuilt on the next read.
 */
using ProtoBuf;

namespace Jalnotec.Pim.Data.Protos;

[ProtoContract]
public class CategoryProto : ISyncContractWithEndpoint, ISyncContractWithId, IConvertToByteArray
{
    // Default values
    public string EndpointSegment { get; } = "category";

    private ICollection<CategoryPropertyProto> properties = new List<CategoryPropertyProto>();

    [ProtoMember(1)] public Guid Id { get; set; }

    [ProtoMember(2)] public Guid TaxonomyId { get; set; }

    [ProtoMember(3)] public string Name { get; set; } = string.Empty;

    // The parent category
    [ProtoMember(4)] public Guid? ParentId { get; set; }

    [ProtoMember(5)] public string UrlSegment { get; set; } = string.Empty;

    [ProtoMember(6)] public string Description { get; set; } = string.Empty;

    [ProtoMember(7)] public int DisplaySequence { get; set; }

    [ProtoMember(8)] public bool ExcludedFromDynamicRecommendations { get; set; }

    private DateTime? activateOn;

    [ProtoMember(9)]
    public DateTime? ActivateOn
    {
        get => activateOn;
        // AsUtc converts a Local time with ToUniversalTime, keeps a Utc value as is, and relabels
        // Unspecified ticks as Utc without shifting them, so 10:00 Unspecified is stored as 10:00
        // Utc.
        set => activateOn = value.AsUtc();
    }

    private DateTime? deactivateOn;

    [ProtoMember(10)]
    public DateTime? DeactivateOn
    {
        get => deactivateOn;
        set => deactivateOn = value.AsUtc();
    }

    [ProtoMember(20)] public string PageTitle { get; set; } = string.Empty;

    [ProtoMember(21)] public string MetaDescription { get; set; } = string.Empty;

    [ProtoMember(22)] public string MetaKeywords { get; set; } = string.Empty;

    [ProtoMember(23)] public string OpenGraphTitle { get; set; } = string.Empty;

    [ProtoMember(24)] public string OpenGraphUrl { get; set; } = string.Empty;

    [ProtoMember(25)] public Guid? OpenGraphImageId { get; set; }

    [ProtoMember(30)] public Guid? ImageSmallId { get; set; }

    [ProtoMember(32)] public Guid? ImageLargeId { get; set; }

    [ProtoMember(40)] public ICollection<Guid> ChildrenIds { get; set; } = new List<Guid>();

    [ProtoMember(50)]
    public ICollection<CategoryPropertyProto> Properties
    {
        get => properties;
        set
        {
            properties             = value;
            // Clearing the cached lookup makes PropertiesByPropertyId rebuild from the new
            // collection instead of returning entries of the old one.
            propertiesByPropertyId = null;
        }
    }

    [ProtoMember(60)] public IDictionary<string, CategoryTranslationProto> Translations { get; set; } = new Dictionary<string, CategoryTranslationProto>();

    public List<Guid> Ancestors { get; } = new();

    public CategoryProto? Parent { get; set; }

    private IReadOnlyDictionary<Guid, CategoryPropertyProto>? propertiesByPropertyId;

    /// <summary>
    /// Built on first read and kept until Properties is replaced, so items added to the existing
    /// collection afterwards are not reflected; ToDictionary throws if two properties share a
    /// PropertyId.
    /// </summary>
    public IReadOnlyDictionary<Guid, CategoryPropertyProto> PropertiesByPropertyId => propertiesByPropertyId ??= Properties.ToDictionary(o => o.PropertyId);
    public byte[] ToByteArray() => this.ConvertToByteArray();
}

[ProtoContract]
public class CategoryPropertyProto : IConvertToByteArray
{
    [ProtoMember(1)] public Guid PropertyId { get; set; }

    [ProtoMember(2)] public int SortOrder { get; set; }

    public byte[] ToByteArray() => this.ConvertToByteArray();
}
