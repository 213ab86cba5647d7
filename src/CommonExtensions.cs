using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;

namespace Jalnotec.Pim;

/// <summary>
/// Common Helpful extensions that increase developer conveniences, as well as code readability
/// </summary>
internal static class CommonExtensions
{
    /// <summary>
    /// Gets the number of times the <see cref="totalRecords"/> can be divided through by a given <see cref="batchSize"/>
    /// </summary>
    internal static int GetBatchCountForBatchSize(this int totalRecords, int batchSize) =>
        (int)Math.Ceiling((double)totalRecords / batchSize);

    /// <summary>
    /// Sends the flags as their underlying integer in invariant culture, so the text is the same on
    /// every machine locale.
    /// </summary>
    internal static string AsNumberString(this Capabilities.SyncClientCapabilities capabilities) =>
        Convert.ToString((long)capabilities, NumberFormatInfo.InvariantInfo);

    /// <summary>
    /// compares two strings using <see cref="StringComparison.OrdinalIgnoreCase"/>
    /// </summary>
    public static bool EqualsCaseInsensitive(this string s, string compare) =>
        string.Equals(s, compare, StringComparison.OrdinalIgnoreCase);

    public static bool EqualsInsensitive(this string? s,
                                         string       compare) =>
        s?.Equals(compare, StringComparison.OrdinalIgnoreCase) ?? false;

    public static bool EndsWithCaseInsensitive(this string s,
                                               string       endsWith) =>
        s.EndsWith(endsWith, StringComparison.OrdinalIgnoreCase);

    public static bool StartsWithCaseInsensitive(this string s,
                                                 string       startsWith) =>
        s.StartsWith(startsWith, StringComparison.OrdinalIgnoreCase);

    public static string ReplaceCaseInsensitive(this string s,
                                                string       toReplace,
                                                string       replaceWith) =>
        s.Replace(toReplace, replaceWith, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Helper for converting a collection to a dictionary without concern for duplicates ending program execution
    /// </summary>
    public static Dictionary<TKey, TValue> ToDictionarySkippingDuplicates<T, TKey, TValue>(this ICollection<T> collection,
                                                                                           Func<T, TKey>        keyProvider,
                                                                                           Func<T, TValue>      valueProvider,
                                                                                           bool throwErrorOnDuplicate = false)
    {
        // String keys are compared case-insensitively, so "Abc" and "abc" collapse into one entry.
        // Other key types use their default equality.
        IEqualityComparer<TKey> comparer = (typeof(TKey) == typeof(string)
                                                ? (IEqualityComparer<TKey>)StringComparer.OrdinalIgnoreCase
                                                : EqualityComparer<TKey>.Default);

        var dict = new Dictionary<TKey, TValue>(collection.Count, comparer);

        foreach (T item in collection)
        {
            TKey key   = keyProvider(item);
            var  value = valueProvider(item);

            // The first value seen for a key wins. Later duplicates are dropped silently unless
            // throwErrorOnDuplicate is set and the value differs.
            if (!dict.TryGetValue(key, out TValue? existing))
            {
                dict[key] = value;
            }
            else if (throwErrorOnDuplicate && !Equals(existing, value))
            {
                // An equal duplicate value never reaches this line, even when throwing is
                // requested.
                throw new InvalidOperationException($"Dictionary already contains {key} with value {existing} but wants to set value of {value}");
            }
        }

        return dict;
    }

    public static bool TryGetTypedValue<T>(this IReadOnlyDictionary<string, object>? parameter,
                                           string                                    key,
                                           [NotNullWhen(true)] out T?                value)
    {
        // Returns false both when the key is missing and when the stored object is not a T.
        if (parameter is not null && parameter.TryGetValue(key, out object? raw) && raw is T typed)
        {
            value = typed;
            return true;
        }

        value = default;

        return false;
    }

    public static DateTime? AsUtc(this DateTime? d)
    {
        if (!d.HasValue)
            return null;

        if (d.Value.Kind == DateTimeKind.Utc)
            return d;

        // Unspecified kind is taken to be UTC already: the ticks are kept and only the kind is
        // relabelled. Local times are shifted by the machine's offset.
        return d.Value.Kind == DateTimeKind.Local
                   ? d.Value.ToUniversalTime()
                   : new DateTime(d.Value.Ticks, DateTimeKind.Utc);
    }

    /// <summary>
    /// walks up the parent chain of every entity and reports each ancestor through <paramref name="ancestorSetter"/>
    /// </summary>
    /// <exception cref="InvalidDataException">a parent id is not contained in <paramref name="entities"/></exception>
    internal static void PopulateAncestors<TEntity>(this IReadOnlyDictionary<Guid, TEntity> entities,
                                                    Func<TEntity, Guid?>                    parentAccessor,
                                                    Action<TEntity, Guid, TEntity>          ancestorSetter)
    {
        // Each entity's chain is followed until it reaches an entity whose parent is null. Every
        // parent id on the way must be a key of the dictionary.
        if (entities.Count == 0)
            return;

        foreach (KeyValuePair<Guid, TEntity> pair in entities)
        {
            TEntity entity   = pair.Value;
            Guid?   parentId = parentAccessor(entity);

            while (parentId.HasValue)
            {
                if (!entities.TryGetValue(parentId.Value, out TEntity parent))
                    throw new InvalidDataException("Parent ID is not found in dataset!");

                // Ancestors are reported nearest first: parent, then grandparent, and so on up to
                // the root.
                ancestorSetter(entity, parentId.Value, parent);
                parentId = parentAccessor(parent);
            }
        }
    }

    /// <summary>
    /// Base64url swaps '+' for '-' and '/' for '_', and drops the '=' padding, so the result can
    /// sit in a URL.
    /// </summary>
    internal static class Base64UrlEncoder
    {
        /// <summary>
        /// The Base64 character used to represent character 62.
        /// </summary>
        private const char Base64Character62 = '+';

        /// <summary>
        /// The Base64 character used to represent character 63.
        /// </summary>
        private const char Base64Character63 = '/';

        /// <summary>
        /// The double pad character to pad a Base64-encoded string with double "==" padding.
        /// </summary>
        private const string Base64DoublePadCharacter = "==";

        /// <summary>
        /// The pad character used to pad a Base64-encoded string with.
        /// </summary>
        private const char Base64PadCharacter = '=';

        /// <summary>
        /// The Base64Url character used to represent character 62.
        /// </summary>
        private const char Base64UrlCharacter62 = '-';

        /// <summary>
        /// The Base64Url character used to represent character 63.
        /// </summary>
        private const char Base64UrlCharacter63 = '_';

        /// <summary>
        /// Decodes a base64url encoded string.
        /// </summary>
        public static string Decode(string s) => Encoding.UTF8.GetString(DecodeBytes(s));

        /// <summary>
        /// Converts the specified ASCII Base64url encoded string to an array of bytes.
        /// </summary>
        /// <param name="s"> The string to be converted.</param>
        /// <returns>An array of bytes. </returns>
        public static byte[] DecodeBytes(string? s)
        {
            if (s is null)
            {
                throw new ArgumentNullException(nameof(s));
            }

            s = s.Replace(Base64UrlCharacter62, Base64Character62);
            s = s.Replace(Base64UrlCharacter63, Base64Character63);

            // Unpadded input has a length remainder of 0, 2 or 3. A remainder of 1 can never come
            // from whole bytes, so it is rejected. For example, "YWI" has remainder 3 and becomes
            // "YWI=".
            switch (s.Length % 4)
            {
            case 2:
                s += Base64DoublePadCharacter;

                break;

            case 3:
                s += Base64PadCharacter;

                break;

            case 0:
                return Convert.FromBase64String(s);

            default:
                throw new FormatException("Invalid Base64 URL encoding.");
            }

            return Convert.FromBase64String(s);
        }

        /// <summary>
        /// Converts the specified string to a base64url encoding.
        /// </summary>
        /// <param name="s"> string to be converted.</param>
        /// <returns>The strings as base64url encoded string.</returns>
        public static string Encode(string? s)
        {
            if (s is null)
            {
                throw new ArgumentNullException(nameof(s));
            }

            return Encode(Encoding.UTF8.GetBytes(s));
        }

        /// <summary>
        /// Converts the specified array of bytes to a base64url encoding.
        /// </summary>
        /// <param name="bytes"> Array of bytes to be converted. </param>
        /// <returns>The set of bytes as base64url encoded string.</returns>
        /// <exception cref="ArgumentNullException">The bytes array is null.</exception>
        public static string Encode(byte[]? bytes)
        {
            if (bytes is null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }

            // Splitting on '=' keeps only the text before the padding. For example, "ab" encodes
            // to "YWI=", which becomes "YWI".
            string s = Convert.ToBase64String(bytes).Split(Base64PadCharacter)[0];

            return s.Replace(Base64Character62, Base64UrlCharacter62).Replace(Base64Character63, Base64UrlCharacter63);
        }

        /// <summary>
        /// Converts the specified array of bytes to a base64url encoding.
        /// </summary>
        /// <param name="bytes">Array of bytes to be converted.</param>
        /// <param name="offset">The position in <paramref name="bytes"/> to start converting.</param>
        /// <param name="length">The number of bytes to convert.</param>
        /// <returns>The set of bytes as base64url encoded string.</returns>
        /// <exception cref="ArgumentNullException">The bytes array is null.</exception>
        public static string Encode(byte[]? bytes, int offset, int length)
        {
            if (bytes is null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }

            string s = Convert.ToBase64String(bytes, offset, length).Split(Base64PadCharacter)[0];
            return s.Replace(Base64Character62, Base64UrlCharacter62).Replace(Base64Character63, Base64UrlCharacter63);
        }
    }
}
