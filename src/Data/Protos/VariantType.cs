/*
 * Defines protobuf contracts for variant types: the type itself, its properties with display and
 * swatch settings, each property's values with swatch details and an optional asset, and a sync
 * context that maps asset ids to assets. Every type serializes through ConvertToByteArray. The
 * context turns a value's AssetId into an image URL.
 */
namespace Jalnotec.Pim.Data.Protos;

using Jalnotec.Pim.Features.VariantTypes;

[ProtoContract]
public class VariantTypeProto : IConvertToByteArray, ISyncContractWithEndpoint, ISyncContractWithId
{
    /// <summary>
    /// Getter-only and without a ProtoMember, so it stays "variant-type" and is not serialized.
    /// </summary>
    public string EndpointSegment { get; } = "variant-type";

    [ProtoMember(1)]
    public Guid Id { get; set; }

    [ProtoMember(2)]

    public string Name { get; set; } = string.Empty;

    [ProtoMember(3)]
    public string Description { get; set; } = string.Empty;

    [ProtoMember(20)]
    public ICollection<VariantTypePropertyProto> VariantTypeProperties { get; set; } = new List<VariantTypePropertyProto>();

    public byte[] ToByteArray()
    {
        return this.ConvertToByteArray();
    }
}

[ProtoContract]
public class VariantTypePropertyProto : IConvertToByteArray
{
    [ProtoMember(1)]
    public Guid Id { get; set; }

    [ProtoMember(2)]
    public Guid PropertyId { get; set; }

    [ProtoMember(3)]
    public int SortOrder { get; set; }

    [ProtoMember(4)]
    public VariantTypePropertyDisplayStyle DisplayStyle { get; set; }

    [ProtoMember(5)]
    public string UnselectedValue { get; set; } = string.Empty;

    [ProtoMember(6)]
    public int NumberofSwatchesVisible { get; set; }

    [ProtoMember(7)]
    public bool ShowSwatchDescription { get; set; }

    [ProtoMember(20)]
    public ICollection<VariantTypePropertyValueProto> VariantTypePropertyValues { get; set; } = new List<VariantTypePropertyValueProto>();

    public byte[] ToByteArray()
    {
        return this.ConvertToByteArray();
    }
}

[ProtoContract]
public class VariantTypePropertyValueProto : IConvertToByteArray
{
    [ProtoMember(1)]
    public Guid Id { get; set; }

    [ProtoMember(2)]
    public Guid PropertyValueId { get; set; }

    /// <summary>
    /// Null when the value has no asset. GetImageForId on the sync context turns it into a URL or
    /// an empty string.
    /// </summary>
    [ProtoMember(3)]
    public Guid? AssetId { get; set; }

    [ProtoMember(4)]
    public string Name { get; set; } = string.Empty;

    [ProtoMember(5)]
    public SwatchType SwatchType { get; set; }

    [ProtoMember(6)]
    public string SwatchHexCode { get; set; } = string.Empty;

    [ProtoMember(7)]
    public string SwatchDescription { get; set; } = string.Empty;

    [ProtoMember(8)]
    public int SortOrder { get; set; }

    public byte[] ToByteArray()
    {
        return this.ConvertToByteArray();
    }
}

[ProtoContract]
public class VariantTypeSyncContextProto : IConvertToByteArray
{
    [ProtoMember(1)]
    public Dictionary<Guid, AssetProto> Assets { get; set; } = new();

    /// <summary>
    /// Never actually returns null. A null id, an id missing from Assets, or an asset without
    /// UrlSmall all give an empty string.
    /// </summary>
    public string? GetImageForId(Guid? assetId)
    {
        return assetId is not null && Assets.TryGetValue(assetId.Value, out var assetProto) ? assetProto.UrlSmall ?? string.Empty : string.Empty;
    }

    public byte[] ToByteArray()
    {
        return this.ConvertToByteArray();
    }
}
