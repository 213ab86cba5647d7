// Stand-in for the PIM's HMAC request-signing package, which no registry serves. It holds the
// members the connector and the PIM replacement call, and computes a real HMAC-SHA256 over the
// application key, method, target, a timestamp, a nonce and a hash of the body. The declaration
// travels as "key:timestamp:nonce:signature".
using System.Security.Cryptography;
using System.Text;

namespace EPiServer.Turnstile.Contracts.Hmac;

public interface IHmacAlgorithm
{
    byte[] ComputeHash(byte[] data);
}

public sealed class Sha256HmacAlgorithm : IHmacAlgorithm
{
    private readonly byte[] key;

    public Sha256HmacAlgorithm(byte[] key) => this.key = key;

    public byte[] ComputeHash(byte[] data) => HMACSHA256.HashData(key, data);
}

public sealed class HmacMessage
{
    public required string ApplicationKey { get; init; }

    public required string Method { get; init; }

    public required string Target { get; init; }

    public required byte[] BodyHash { get; init; }

    public required long Timestamp { get; init; }

    public required string Nonce { get; init; }

    public byte[] ToBytes() => Encoding.UTF8.GetBytes(string.Join("\n",
        ApplicationKey, Method.ToUpperInvariant(), Target, Timestamp, Nonce, Convert.ToBase64String(BodyHash)));
}

public sealed class DefaultHmacMessageBuilder
{
    private string applicationKey = string.Empty;
    private string method = string.Empty;
    private string target = string.Empty;
    private byte[] body = [];
    private long? timestamp;
    private string? nonce;

    public DefaultHmacMessageBuilder AddApplicationKey(string applicationKey)
    {
        this.applicationKey = applicationKey;
        return this;
    }

    /// <summary>Only the path and query are signed, so both ends agree whatever host name is used.</summary>
    public DefaultHmacMessageBuilder AddTarget(Uri? target)
    {
        this.target = target is null ? string.Empty : target.IsAbsoluteUri ? target.PathAndQuery : target.OriginalString;
        return this;
    }

    public DefaultHmacMessageBuilder AddMethod(string method)
    {
        this.method = method;
        return this;
    }

    public DefaultHmacMessageBuilder AddBody(byte[] body)
    {
        this.body = body;
        return this;
    }

    /// <summary>Used by a receiver to rebuild the message with the sender's timestamp.</summary>
    public DefaultHmacMessageBuilder AddTimestamp(long timestamp)
    {
        this.timestamp = timestamp;
        return this;
    }

    /// <summary>Used by a receiver to rebuild the message with the sender's nonce.</summary>
    public DefaultHmacMessageBuilder AddNonce(string nonce)
    {
        this.nonce = nonce;
        return this;
    }

    public HmacMessage ToMessage() => new()
    {
        ApplicationKey = applicationKey,
        Method = method,
        Target = target,
        BodyHash = SHA256.HashData(body),
        Timestamp = timestamp ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        Nonce = nonce ?? Guid.NewGuid().ToString("N"),
    };
}

public interface IHmacDeclaration
{
    string ApplicationKey { get; }

    long Timestamp { get; }

    string Nonce { get; }

    string Signature { get; }
}

public sealed record HmacDeclaration(string ApplicationKey, long Timestamp, string Nonce, string Signature) : IHmacDeclaration
{
    public override string ToString() => $"{ApplicationKey}:{Timestamp}:{Nonce}:{Signature}";

    public static bool TryParse(string? value, out HmacDeclaration? declaration)
    {
        declaration = null;
        var parts = value?.Split(':');
        if (parts is not { Length: 4 } || !long.TryParse(parts[1], out var timestamp))
        {
            return false;
        }

        declaration = new HmacDeclaration(parts[0], timestamp, parts[2], parts[3]);
        return true;
    }
}

public interface IHmacDeclarationFactory
{
    IHmacDeclaration Create(HmacMessage message);
}

public sealed class DefaultHmacDeclarationFactory : IHmacDeclarationFactory
{
    private readonly IHmacAlgorithm algorithm;

    public DefaultHmacDeclarationFactory(IHmacAlgorithm algorithm) => this.algorithm = algorithm;

    public IHmacDeclaration Create(HmacMessage message) => new HmacDeclaration(
        message.ApplicationKey, message.Timestamp, message.Nonce, Convert.ToBase64String(algorithm.ComputeHash(message.ToBytes())));
}
