/*
 * Wraps a batch of protobuf items and a long Total, optionally with a context object, so they
 * travel as one serialized message. The new() constraint lets each Context start as a fresh
 * instance. Total is set on its own and is not derived from Items.
 */
namespace Jalnotec.Pim.Data.Protos;

[ProtoContract]
public class ResultSet<TItemType> : IConvertToByteArray
    where TItemType : IConvertToByteArray, new()
{
    [ProtoMember(1)]
    public ICollection<TItemType> Items { get; set; } = new List<TItemType>();

    [ProtoMember(2)]
    public long Total { get; set; }

    public byte[] ToByteArray()
    {
        return this.ConvertToByteArray();
    }
}

[ProtoContract]
public class ResultSetWithContextProto<TItemType, TContext> : IConvertToByteArray
    where TItemType : IConvertToByteArray, new()
    where TContext : IConvertToByteArray, new()
{
    [ProtoMember(1)]
    public ICollection<TItemType> Items { get; set; } = new List<TItemType>();

    [ProtoMember(2)]
    public long Total { get; set; }

    [ProtoMember(3)]
    public TContext Context { get; set; } = new();

    public byte[] ToByteArray()
    {
        return this.ConvertToByteArray();
    }
}
