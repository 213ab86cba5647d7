/*
 * Defines protobuf contracts for products: a polymorphic property-value hierarchy, the product
 * record itself, its links to assets, properties and related products, and a sync context that
 * holds assets by id. Each contract serializes through ConvertToByteArray. GetValueAsString gives
 * a string form of any property value, and the base type returns null.
 */
namespace Jalnotec.Pim.Data.Protos;

/// <summary>
/// The ProtoInclude tags 1 to 4 record which subclass was written, so deserialization can rebuild
/// the right type. Payloads written earlier depend on these tags keeping their numbers.
/// </summary>
[ProtoContract]
[ProtoInclude(1, typeof(PropertyValueString))]
[ProtoInclude(2, typeof(PropertyValueBool))]
[ProtoInclude(3, typeof(PropertyValueStringList))]
[ProtoInclude(4, typeof(PropertyValueDate))]
public class ProductPropertyValue
{
    public virtual string? GetValueAsString()
    {
        return null;
    }
}

[ProtoContract]
public class PropertyValueString : ProductPropertyValue
{
    [ProtoMember(1)]
    public string? Value { get; set; }

    public override string? GetValueAsString()
    {
        return Value;
    }
}

[ProtoContract]
public class PropertyValueBool : ProductPropertyValue
{
    [ProtoMember(1)]
    public bool Value { get; set; }

    public override string? GetValueAsString()
    {
        // bool.ToString gives "True" or "False".
        return Value.ToString();
    }
}

[ProtoContract]
public class PropertyValueStringList : ProductPropertyValue
{
    [ProtoMember(1)]
    public List<string> Value { get; set; } = new();

    public override string? GetValueAsString()
    {
        return AsString();
    }

    internal string AsString(string separator = ", ")
    {
        // An empty list gives an empty string, and a single item gives that item with no
        // separator.
        return string.Join(separator, Value);
    }
}

[ProtoContract]
public class PropertyValueDate : ProductPropertyValue
{
    /// <summary>
    /// Defaults to DateTime.MinValue rather than null, so an unset date still formats to text.
    /// </summary>
    [ProtoMember(1)]
    public DateTime? Value { get; set; } = default(DateTime);

    public override string? GetValueAsString()
    {
        return AsString(string.Empty, CultureInfo.InvariantCulture);
    }

    internal string? AsString(string? format, IFormatProvider? formatProvider)
    {
        var formatProviderToUse = formatProvider ?? CultureInfo.InvariantCulture;
        // A null or empty format falls back to the provider's general date and time pattern. A
        // null Value gives null in both branches.
        return format is { Length: > 0 }
            ? Value?.ToString(format, formatProviderToUse)
            : Value?.ToString(formatProviderToUse);
    }
}

[ProtoContract]
public class ProductProto : IConvertToByteArray, ISyncContractWithEndpoint, ISyncContractWithId
{
    private DateTime? deactivateOn;

    /// <summary>
    /// Getter-only and without a ProtoMember, so it is never serialized and always reads "product".
    /// </summary>
    public string EndpointSegment { get; } = "product";

    [ProtoMember(1)]
    public Guid Id { get; set; }

    [ProtoMember(2)]
    public string ProductNumber { get; set; } = string.Empty;

    [ProtoMember(3)]
    public string ProductTitle { get; set; } = string.Empty;

    /// <summary>
    /// Keys are matched case-insensitively while this initial instance is in use.
    /// </summary>
    [ProtoMember(4)]
    public Dictionary<string, ProductPropertyValue> PropertyBag { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [ProtoMember(5)]
    public string UrlSegment { get; set; } = string.Empty;

    [ProtoMember(6)]
    public Guid? ParentProductId { get; set; }

    [ProtoMember(7)]
    public Guid? CategoryTreeId { get; set; }

    [ProtoMember(8)]
    public Guid? VariantTypeId { get; set; }

    [ProtoMember(9)]
    public DateTime? DeactivateOn
    {
        get => deactivateOn;
        // Every assignment passes through AsUtc before it is stored.
        set => deactivateOn = value.AsUtc();
    }

    /// <summary>
    /// Collection fields use numbers 20 to 50, apart from the scalar fields numbered 1 to 9.
    /// </summary>
    [ProtoMember(20)]
    public List<Guid> ChildrenIds { get; set; } = new();

    [ProtoMember(30)]
    public List<Guid> CategoryIds { get; set; } = new();

    [ProtoMember(40)]
    public List<ProductAssetProto> AssetIds { get; set; } = new();

    [ProtoMember(50)]
    public List<ProductRelatedProductProto> RelatedProducts { get; set; } = new();

    public byte[] ToByteArray()
    {
        return this.ConvertToByteArray();
    }
}

[ProtoContract]
public class ProductAssetProto
{
    [ProtoMember(1)]
    public Guid AssetId { get; set; }

    [ProtoMember(2)]
    public int SortOrder { get; set; }
}

[ProtoContract]
public class ProductPropertyProto : IConvertToByteArray
{
    [ProtoMember(1)]
    public Guid PropertyId { get; set; }

    [ProtoMember(2)]
    public int SortOrder { get; set; }

    public byte[] ToByteArray()
    {
        return this.ConvertToByteArray();
    }
}

[ProtoContract]
public class ProductRelatedProductProto : IConvertToByteArray
{
    [ProtoMember(1)]
    public Guid ProductId { get; set; }

    [ProtoMember(2)]
    public string ProductRelationShipName { get; set; } = string.Empty;

    [ProtoMember(3)]
    public Guid ProductRelatedProductNumber { get; set; }

    public byte[] ToByteArray()
    {
        return this.ConvertToByteArray();
    }
}

[ProtoContract]
public class ProductSyncContextProto : IConvertToByteArray
{
    [ProtoMember(1)]
    public Dictionary<Guid, AssetProto> Assets { get; set; } = new();

    public byte[] ToByteArray()
    {
        return this.ConvertToByteArray();
    }
}
