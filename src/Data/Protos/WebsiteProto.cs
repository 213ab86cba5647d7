/*
 * Holds a website's Id, ExternalId and Name as a protobuf contract that serializes through
 * ConvertToByteArray.
 */
namespace Jalnotec.Pim.Data.Protos;

[ProtoContract]
public class WebsiteProto : IConvertToByteArray
{
    [ProtoMember(1)]
    public Guid Id { get; set; }

    [ProtoMember(2)]
    public Guid ExternalId { get; set; }

    [ProtoMember(3)]
    public string Name { get; set; } = string.Empty;

    public byte[] ToByteArray()
    {
        return this.ConvertToByteArray();
    }
}
