// Stand-in for the commerce platform (see README): settings, providers and small helpers. Their
// values are whatever the start (or a test) sets; nothing is read from a real installation.
using System.Reflection;
using Jalnotec.Integration.WebService.Interfaces;

namespace Jalnotec.Common.Providers
{
    public class AppSettingProvider
    {
        public static AppSettingProvider Current { get; set; } = new();

        public Dictionary<string, string> Settings { get; } = new(StringComparer.OrdinalIgnoreCase);

        public virtual string this[string key] => Settings.TryGetValue(key, out var value) ? value : string.Empty;
    }

    public class DateTimeProvider
    {
        public static DateTimeProvider Current { get; set; } = new();

        public virtual DateTimeOffset Now => DateTimeOffset.Now;
    }
}

namespace Jalnotec.Core.Interfaces.Providers
{
    public class ConnectionStringProvider
    {
        public static ConnectionStringProvider Current { get; set; } = new();

        public virtual string ConnectionString { get; set; } = string.Empty;
    }
}

namespace Jalnotec.Core.Providers
{
    public class PrivateConnectionStringProvider
    {
        public static PrivateConnectionStringProvider Current { get; set; } = new();

        public virtual string AdminConnectionString { get; set; } = string.Empty;
    }
}

namespace Jalnotec.Core.SystemSetting.Groups.Integration
{
    public class IntegrationConnectorSettings
    {
        public virtual string? JalnotecPimIntegrationConnectionId { get; set; }

        public virtual bool JalnotecPimGroupAttributes { get; set; }
    }
}

namespace Jalnotec.Integration.WebService.SystemSettings
{
    public class IntegrationGeneralSettings
    {
        public virtual int ProcessingBatchSize { get; set; }
    }
}

namespace Jalnotec.Common.Helpers
{
    public static class EncryptionHelper
    {
        /// <summary>
        /// This stand-in stores connection passwords unencrypted, so the stored value is returned
        /// as it is.
        /// </summary>
        public static string DecryptAes(string encryptedValue) => encryptedValue;
    }
}

namespace Jalnotec.Admin
{
    public class AdminUserProfile
    {
        public Guid Id { get; set; }
    }

    /// <summary>The signed-in admin user; a job runs without one.</summary>
    public class AdminContext
    {
        public static AdminContext? Current { get; set; }

        public AdminUserProfile? UserProfile { get; set; }
    }
}

namespace Jalnotec.Admin.ControlTypes
{
    public class TextAreaControl
    {
    }
}

namespace Jalnotec.Core.Interfaces.Plugins
{
    public static class DeviceTypeProvider
    {
        public enum DeviceType
        {
            Desktop,
            Tablet,
            Phone,
        }
    }
}

namespace Jalnotec.Common.Extensions
{
    public static class StringExtensions
    {
        public static bool IsBlank(this string? value) => string.IsNullOrWhiteSpace(value);

        public static bool IsNotBlank(this string? value) => !string.IsNullOrWhiteSpace(value);

        public static bool EqualsIgnoreCase(this string? value, string? other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

        public static bool ContainsCaseInsensitive(this string? value, string other) => value?.Contains(other, StringComparison.OrdinalIgnoreCase) ?? false;

        public static string ReplaceIgnoreCase(this string value, string oldValue, string newValue) => value.Replace(oldValue, newValue, StringComparison.OrdinalIgnoreCase);
    }

    public static class EnumerableExtensions
    {
        public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> source, int batchSize) => source.Chunk(batchSize);
    }
}

namespace Jalnotec.Common.Logging
{
    public interface ILogger
    {
        void Error(object message);
    }

    public static class LogHelper
    {
        /// <summary>Lines written through <see cref="For"/>, for a caller to read back.</summary>
        public static List<string> Lines { get; } = [];

        public static ILogger For(this object source) => new Logger(source.GetType().Name);

        private sealed class Logger(string source) : ILogger
        {
            public void Error(object message)
            {
                lock (Lines)
                {
                    Lines.Add($"ERROR {source}: {message}");
                }
            }
        }
    }
}

namespace Jalnotec.Integration.WebService.PlugIns.Postprocessor.FieldMap
{
    public static class FieldMapHelper
    {
        /// <summary>Sets a public property by name (ignoring case), converting the value to its type.</summary>
        public static void SetPropertyValue(Type objectType, object targetObject, string propertyName, object? value)
        {
            var property = objectType.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property is null || !property.CanWrite)
            {
                return;
            }

            var targetType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (value is null || value is string { Length: 0 } && targetType != typeof(string))
            {
                property.SetValue(targetObject, null);
            }
            else if (targetType.IsInstanceOfType(value))
            {
                property.SetValue(targetObject, value);
            }
            else if (targetType == typeof(Guid))
            {
                property.SetValue(targetObject, Guid.Parse(value.ToString()!));
            }
            else if (targetType == typeof(DateTimeOffset))
            {
                property.SetValue(targetObject, DateTimeOffset.Parse(value.ToString()!, System.Globalization.CultureInfo.InvariantCulture));
            }
            else
            {
                property.SetValue(targetObject, Convert.ChangeType(value, targetType, System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }
}

namespace Jalnotec.Public.Integration.Helpers.Internal
{
    public static class FieldMapHelper
    {
        public static void SetPropertyValueForObject(Type objectType, object targetObject, string propertyName, object? value, IJobLogger? jobLogger) =>
            Jalnotec.Integration.WebService.PlugIns.Postprocessor.FieldMap.FieldMapHelper.SetPropertyValue(objectType, targetObject, propertyName, value);
    }
}
