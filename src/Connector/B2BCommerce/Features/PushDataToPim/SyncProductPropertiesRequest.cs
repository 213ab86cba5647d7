/*
 * Payload carrying product property definitions for the PIM, each describing the field's name,
 * data type, allowed controls, classification flags, and length, value and decimal limits.
 */
using System.Collections.Generic;
using Jalnotec.Pim.Data.Protos;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.PushDataToPim;

public class SyncProductPropertiesRequest
{
    /// <summary>
    /// Each entry is built from one synced property definition through JalnotecPimSyncHelper.
    /// </summary>
    public List<ProductPropertyDefinition> IscProductDictionaries { get; set; } = new();
}

public sealed class ProductPropertyDefinition
{
    public string FieldName { get; set; } = string.Empty;
    public string DataType { get; set; } = string.Empty;
    public string ControlTypes { get; set; } = string.Empty;
    public bool IsSpecification { get; set; }
    public bool IsAttribute { get; set; }
    /// <summary>
    /// The limits stay at zero when they are not set.
    /// </summary>
    public int MinimumLength { get; set; }
    public int MaximumLength { get; set; }
    public decimal MinimumValue { get; set; }
    public decimal MaximumValue { get; set; }
    public int MaximumDecimals { get; set; }   
}
