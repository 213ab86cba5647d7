/*
 * Describes an asset record for protobuf serialization, with field numbers fixed by the
 * ProtoMember attributes. AssetTranslationProto holds per-key alternate text inside Translations.
 * Both types turn themselves into bytes through ConvertToByteArray.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Jalnotec.Pim.Data.Protos;

[ProtoContract]
public class AssetProto : IConvertToByteArray
{
    [ProtoMember(1)] public Guid Id { get; set; }

    [ProtoMember(2)] public string Name { get; set; } = string.Empty;

    [ProtoMember(3)] public string DisplayName { get; set; } = string.Empty;

    [ProtoMember(4)] public string AssetType { get; set; } = string.Empty;

    [ProtoMember(5)] public string AltText { get; set; } = string.Empty;

    [ProtoMember(6)] public string? Hash { get; set; }

    [ProtoMember(7)] public bool IsExternal { get; set; }

    [ProtoMember(10)] public string? UrlSmall { get; set; }

    [ProtoMember(11)] public string? UrlMedium { get; set; }

    [ProtoMember(12)] public string? UrlLarge { get; set; }

    [ProtoMember(13)] public string? UrlOther { get; set; }

    [ProtoMember(60)] public IDictionary<string, AssetTranslationProto> Translations { get; set; } = new Dictionary<string, AssetTranslationProto>();
    /// <summary>
    /// Derives the original-size URL from the large one by swapping every "_lg" for "_org", so
    /// ".../photo_lg.jpg" becomes ".../photo_org.jpg"; external assets and a null UrlLarge yield
    /// null.
    /// </summary>
    public string? GetUrlOriginal() => IsExternal ? null : UrlLarge?.Replace(oldValue: "_lg", newValue: "_org");

    public byte[] ToByteArray() => this.ConvertToByteArray();
}

[ProtoContract]
public class AssetTranslationProto : IConvertToByteArray
{
    [ProtoMember(1)] public string? AltText { get; set; }

    public byte[] ToByteArray() => this.ConvertToByteArray();
}
