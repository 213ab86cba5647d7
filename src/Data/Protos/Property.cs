/*
 * Defines protobuf contracts for properties: the property with its values, mappings and
 * per-language display names, each value with its own translations, and an empty sync context.
 * Every type serializes through ConvertToByteArray. PropertyProto also exposes its values indexed
 * by Id; the index is built lazily and dropped whenever the value collection is replaced.
 */
namespace Jalnotec.Pim.Data.Protos;

[ProtoContract]
public class PropertyProto : IConvertToByteArray, ISyncContractWithEndpoint, ISyncContractWithId
{
    /// <summary>
    /// Getter-only and without a ProtoMember, so it stays "property" and is never serialized.
    /// </summary>
    public string EndpointSegment { get; } = "property";

    /// <summary>
    /// Cache behind PropertyValuesById. Null means it must be rebuilt on the next read.
    /// </summary>
    private IReadOnlyDictionary<Guid, PropertyValueProto>? propertyValuesById;

    [ProtoMember(1)]
    public Guid Id { get; set; }

    [ProtoMember(2)]
    public string Name { get; set; } = string.Empty;

    [ProtoMember(3)]
    public string DisplayName { get; set; } = string.Empty;

    [ProtoMember(4)]
    public bool IsExternallyManaged { get; set; }

    [ProtoMember(20)]
    public ICollection<PropertyValueProto> PropertyValues
    {
        get => propertyValues;
        set
        {
            propertyValues = value;
            // Clears the cache so the next PropertyValuesById read indexes the new collection.
            // Items added to the existing collection after the index is built are not picked up.
            propertyValuesById = null;
        }
    }

    [ProtoMember(30)]
    public ICollection<PropertyMappingProto> Mappings { get; set; } = new List<PropertyMappingProto>();

    /// <summary>
    /// Keys use the default comparer, which is ordinal and case-sensitive.
    /// </summary>
    [ProtoMember(60)]
    public IDictionary<string, PropertyTranslationProto> Translations { get; set; } = new Dictionary<string, PropertyTranslationProto>();

    /// <summary>
    /// ToDictionary throws if two values share an Id, so Ids must be unique within one property.
    /// </summary>
    public IReadOnlyDictionary<Guid, PropertyValueProto> PropertyValuesById => propertyValuesById ??= PropertyValues.ToDictionary(o => o.Id);

    /// <summary>
    /// Starts as an empty list, so PropertyValuesById yields an empty index before anything is
    /// assigned.
    /// </summary>
    private ICollection<PropertyValueProto> propertyValues = new List<PropertyValueProto>();

    public byte[] ToByteArray()
    {
        return this.ConvertToByteArray();
    }
}

[ProtoContract]
public class PropertyTranslationProto : IConvertToByteArray
{
    [ProtoMember(1)]
    public string? DisplayName { get; set; }

    public byte[] ToByteArray()
    {
        return this.ConvertToByteArray();
    }
}

[ProtoContract]
public class PropertyValueProto : IConvertToByteArray
{
    [ProtoMember(1)]
    public Guid Id { get; set; }

    [ProtoMember(2)]
    public string Value { get; set; } = string.Empty;

    [ProtoMember(3)]
    public int DisplaySequence { get; set; }

    [ProtoMember(60)]
    public IDictionary<string, PropertyValueTranslationProto> Translations { get; set; } = new Dictionary<string, PropertyValueTranslationProto>();

    public byte[] ToByteArray()
    {
        return this.ConvertToByteArray();
    }
}

[ProtoContract]
public class PropertyValueTranslationProto : IConvertToByteArray
{
    [ProtoMember(1)]
    public string? Value { get; set; }

    public byte[] ToByteArray()
    {
        return this.ConvertToByteArray();
    }
}

[ProtoContract]
public class PropertyMappingProto : IConvertToByteArray
{
    [ProtoMember(1)]
    public string MappedToIscField { get; set; } = string.Empty;

    [ProtoMember(2)]
    public bool AttributeIsFilter { get; set; }

    [ProtoMember(3)]
    public bool AttributeIsComparable { get; set; }

    [ProtoMember(4)]
    public bool AttributeIncludeOnProduct { get; set; }

    [ProtoMember(5)]
    public bool AttributeIsSearchable { get; set; }

    [ProtoMember(10)]
    public int SpecificationSortOrder { get; set; }

    [ProtoMember(11)]
    public string SpecificationDescription { get; set; } = string.Empty;

    public byte[] ToByteArray()
    {
        return this.ConvertToByteArray();
    }
}

/// <summary>
/// Has no members, so it can fill the TContext slot of ResultSetWithContextProto while carrying no
/// data.
/// </summary>
[ProtoContract]
public class PropertySyncContextProto : IConvertToByteArray
{
    public byte[] ToByteArray()
    {
        return this.ConvertToByteArray();
    }
}
