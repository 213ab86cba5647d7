using ProtoBuf;

namespace Jalnotec.Pim.Data;

/// <summary>
/// We use ProtoBuf for it's speed, optimized chunks of data. We use this helper for more concise code readability
/// </summary>
public static class ByteArrayExtensions
{
    public static byte[] ConvertToByteArray<T>(this T convertToByteArray) where T : IConvertToByteArray
    {
        using var stream = new MemoryStream();
        // Property order on the wire follows the ProtoMember numbers, not the declaration order.
        Serializer.Serialize(stream, convertToByteArray);

        var bytes = stream.ToArray();

        // The size is checked after serializing, so an oversize payload is fully built before the
        // throw.
        CheckLargeSize(bytes);

        return bytes;
    }

    public static T ConvertFromByteArray<T>(this byte[] bytes) where T : IConvertToByteArray
    {
        CheckLargeSize(bytes);

        using var stream = new MemoryStream();
        stream.Write(bytes, 0, bytes.Length);
        stream.Seek(0, SeekOrigin.Begin);

        return Serializer.Deserialize<T>(stream);
    }


    public static object? ConvertFromByteArray(this byte[] bytes, Type dataType)
    {
        CheckLargeSize(bytes);

        using var stream = new MemoryStream();
        stream.Write(bytes, offset: 0, bytes.Length);
        stream.Seek(0, SeekOrigin.Begin);

        return Serializer.Deserialize(dataType, stream);
    }

    /// <summary>
    /// To assist developers, if any ProtoBuf file is over 64mb, throws an error
    /// </summary>
    /// <param name="bytes"></param>
    /// <param name="megabyteLimit"></param>
    /// <exception cref="NotSupportedException"> Error thrown if megabytes exceed set limit </exception>
    internal static void CheckLargeSize(byte[] bytes, float megabyteLimit = 64f)
    {
        // The limit is 64 MB, which is 67,108,864 bytes. Reaching the limit exactly also throws.
        if(bytes.Length / 1024f / 1024f < megabyteLimit)
            return;

        throw new NotSupportedException("Protobuf stream is too large, try reducing the page size!");
    }

    /// <summary>
    /// For example, 10 records with a batch size of 3 give 4 batches.
    /// </summary>
    public static int GetNumberOfBatches(this long totalRecords, int batchSize) =>
        (int)Math.Ceiling((double)totalRecords / batchSize);
}

public interface IConvertToByteArray
{
    public byte[] ToByteArray() => this.ConvertToByteArray();
}
