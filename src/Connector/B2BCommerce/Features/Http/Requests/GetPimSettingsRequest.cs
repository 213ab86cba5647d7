/*
 * Fetches system settings as a list of name/value pairs and answers whether a
 * publishing-environment setting exists and whether it matches a given environment. Lookups go
 * through a name-keyed dictionary that is built lazily from the collection and cached until the
 * collection changes.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Http.Requests
{
    internal sealed class PimSettingsResponse : ObservableCollection<PimSettingsResponse.PimSetting>
    {
        internal const string PublishingEnvironmentSettingName = "ACTIVE_PUBLISHING_ENVIRONMENT";

        /// <summary>
        /// Lazily built lookup by setting name; null means it is rebuilt on the next access.
        /// </summary>
        private Dictionary<string, PimSetting> settingsByNameCache;

        public PimSettingsResponse()
        {
            // Any change to the collection clears the cache, so the next lookup rebuilds it from
            // the current items.
            CollectionChanged += (s, e) => settingsByNameCache = null;
        }

        /// <summary>
        /// The comparison ignores case, e.g. a stored value "Prod" matches "prod"; a missing
        /// setting returns false.
        /// </summary>
        internal bool IsPublishEnvironment(string environment) => GetSettings().TryGetValue(PublishingEnvironmentSettingName, out var environmentSetting) &&
                                                            environmentSetting.Value.EqualsCaseInsensitive(environment);

        internal bool HasEnvironmentSetting() => GetSettings().ContainsKey(PublishingEnvironmentSettingName);

        /// <summary>
        /// Builds the name-keyed dictionary on first use through ToDictionarySkippingDuplicates and
        /// keeps it in the cache field.
        /// </summary>
        [SuppressMessage("", "CA1506: Avoid excessive class coupling", Justification = "")]
        private Dictionary<string, PimSetting> GetSettings() => settingsByNameCache
                 ??= this.ToDictionarySkippingDuplicates(o => o.Name, o => o, false);

        internal class PimSetting
        {
            [JsonProperty("name")]
            public string Name { get; set; } = string.Empty;

            [JsonProperty("storageValue")]
            public string Value { get; set; } = string.Empty;
        }
    }

    internal sealed class GetPimSettingsRequest : BaseRequest<PimSettingsResponse>
    {
        public GetPimSettingsRequest()
        {
        }


        public GetPimSettingsRequest(IEndpointRequest endpoint) : base(endpoint)
        {
        }

        public override string GetEndpoint()
        {
            return $"odata/systemsettings/all/false";
        }
    }
}
