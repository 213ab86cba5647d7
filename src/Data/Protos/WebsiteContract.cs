/*
 * Protobuf contract for a website's id, external id and name; member numbers 1–3 fix the wire
 * layout, and ToByteArray delegates serialization.
 */
using System;
using ProtoBuf;

namespace Jalnotec.Pim.Data.Protos;

[ProtoContract]
public class WebsiteContract : IConvertToByteArray
{
    [ProtoMember(1)]
    public Guid Id { get; set; }

    [ProtoMember(2)]
    public Guid ExternalId { get; set;}

    [ProtoMember(3)]
    public string Name { get; set; } = string.Empty;

    public byte[] ToByteArray()
    {
        return ByteArrayExtensions.ConvertToByteArray(this);
    }
}
