/*
 * Applies the value changes recorded in a property-audit row to an attribute type's list of
 * allowed values. Handle reads a JSON list of old/new value pairs from the StringValueBagChanges
 * column and merges it through PropertyValueChange.GetConsolidatedList. It then treats each entry
 * as a delete, an add or a rename against attributeType.AttributeValues. The entity manager
 * creates and deletes AttributeValue entities, and product links are repointed when a value is
 * replaced. Values are matched case-insensitively throughout.
 */
using System.Data;

using Jalnotec.Data.Entities;
using Jalnotec.Pim.Connector.B2BCommerce.Extensions;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;

using Newtonsoft.Json;

namespace Jalnotec.Pim.Connector.B2BCommerce.Services;

internal class ProcessAttributeValueChangeHandler
{
    internal static void Handle(IJalnotecPimRefreshEntityManager jalnotecPimRefreshEntityManager, AttributeType attributeType, DataRow propertyAuditDataRow)
    {
        // A missing or empty column falls back to an empty string and leaves the attribute type
        // untouched.
        var stringValueBagChanges = propertyAuditDataRow.ParseColumnValue<string>("StringValueBagChanges", string.Empty);
        if (stringValueBagChanges.Length == 0)
        {
            return;
        }

        // A JSON "null" deserializes to null and is replaced by an empty list, so no changes are
        // applied.
        var changeSets = PropertyValueChange.GetConsolidatedList(JsonConvert.DeserializeObject<List<PropertyValueChange>>(stringValueBagChanges) ?? []);

        for (int count = changeSets.Count, index = 0; index < count; index++)
        {
            var changeSet = changeSets[index];

            // A delete whose old value is not in the list is silently ignored.
            if (changeSet.IsDelete)
            {
                var existingAttributeValue = attributeType.AttributeValues.FirstOrDefault(o => o.Value.EqualsInsensitive(changeSet.OldValue));
                if (existingAttributeValue != null)
                {
                    attributeType.AttributeValues.Remove(existingAttributeValue);
                    jalnotecPimRefreshEntityManager.DeleteEntity(existingAttributeValue);
                }

                continue;
            }

            if (changeSet.IsAdd)
            {
                // An add that matches an existing value case-insensitively reactivates and updates
                // that entity instead of creating a duplicate.
                var existingAttributeValue = attributeType.AttributeValues.FirstOrDefault(o => o.Value.EqualsInsensitive(changeSet.NewValue));
                if (existingAttributeValue != null)
                {
                    existingAttributeValue.Value = changeSet.NewValue;
                    existingAttributeValue.SortOrder = changeSet.SortOrder;
                    existingAttributeValue.IsActive = true;
                    continue;
                }

                var newAttributeValue = jalnotecPimRefreshEntityManager.CreateEntity<AttributeValue>(attributeType.Id, changeSet.NewValue!);
                newAttributeValue.Value = changeSet.NewValue!;
                newAttributeValue.SortOrder = changeSet.SortOrder;
                newAttributeValue.IsActive = true;

                attributeType.AttributeValues.Add(newAttributeValue);
                continue;
            }

            var oldAttributeValue = attributeType.AttributeValues.FirstOrDefault(o => o.Value.EqualsInsensitive(changeSet.OldValue));
            // A case-only change such as "red" to "Red" keeps the same entity, updating its text
            // and sort order and leaving product links alone.
            if (oldAttributeValue is not null && changeSet.OldValue!.EqualsIgnoreCase(changeSet.NewValue))
            {
                // update in place
                oldAttributeValue.Value = changeSet.NewValue;
                oldAttributeValue.SortOrder = changeSet.SortOrder;
                continue;
            }

            // For a real rename, an existing value equal to the new text is reused and the two are
            // merged; otherwise a new active value is created.
            var changeToAttributeValue = attributeType.AttributeValues.FirstOrDefault(o => o.Value.EqualsInsensitive(changeSet.NewValue));
            if (changeToAttributeValue is null)
            {
                changeToAttributeValue = jalnotecPimRefreshEntityManager.CreateEntity<AttributeValue>(attributeType.Id, changeSet.NewValue!);
                changeToAttributeValue.Value = changeSet.NewValue!;
                changeToAttributeValue.SortOrder = changeSet.SortOrder;
                changeToAttributeValue.IsActive = true;

                attributeType.AttributeValues.Add(changeToAttributeValue);
            }

            // Products on the old value are moved to the target before the old entity is deleted.
            // For example, renaming "Blu" when "Blue" exists moves those products to "Blue" and
            // removes "Blu". If the old value is not found, the target is still ensured but
            // nothing is deleted.
            if (oldAttributeValue != null)
            {
                var productAttributeValues = jalnotecPimRefreshEntityManager.GetProductAttributeValuesByAttributeId(oldAttributeValue.Id);
                if (productAttributeValues != null)
                {
                    foreach (var productAttributeValue in productAttributeValues)
                    {
                        productAttributeValue.AttributeValueId = changeToAttributeValue.Id;
                    }
                }

                attributeType.AttributeValues.Remove(oldAttributeValue);
                jalnotecPimRefreshEntityManager.DeleteEntity(oldAttributeValue);
            }
        }
    }

    /// <summary>
    /// The setters track whether each side is non-empty, so null and "" both count as absent. IsAdd
    /// and IsDelete are built from those flags.
    /// </summary>
    private sealed class PropertyValueChange
    {
        private bool hasNewValue;
        private bool hasOldValue;
        private string newValue = string.Empty;
        private string oldValue = string.Empty;

        public bool IsAdd => !hasOldValue && hasNewValue;

        /// <summary>
        /// A removal with a non-zero sort order does not count as a delete and falls through to the
        /// rename path in Handle.
        /// </summary>
        public bool IsDelete => hasOldValue && !hasNewValue && SortOrder == 0;

        public string? NewValue
        {
            get => newValue;
            set
            {
                newValue = value;
                hasNewValue = value is not null && value.Length > 0;
            }
        }

        public string? OldValue
        {
            get => oldValue;
            set
            {
                oldValue = value;
                hasOldValue = value is not null && value.Length > 0;
            }
        }

        public int SortOrder { get; set; }

        private bool IsEmpty => !hasOldValue && !hasNewValue;

        /// <summary>
        /// Merges a removal and an add of the same text into one change. For example, removing
        /// "Red" at sort order 0 and adding "Red" at sort order 5 become one change from "Red" to
        /// "Red" at sort order 5. Handle then applies that as an in-place update, so the entity
        /// survives.
        /// </summary>
        public static List<PropertyValueChange> GetConsolidatedList(ICollection<PropertyValueChange> originalList)
        {
            var consolidatedList = new List<PropertyValueChange>(originalList.Count);
            // Processing in ascending sort order puts a merged entry in the list before its
            // add-only partner is reached, which lets the duplicate check below drop that partner.
            foreach (var record in originalList.OrderBy(o => o.SortOrder))
            {
                if (record.IsEmpty)
                {
                    continue;
                }

                if (record is { hasNewValue: true, hasOldValue: true })
                {
                    consolidatedList.Add(record);
                }
                else if (record is { hasOldValue: true, hasNewValue: false })
                {
                    var consolidatedRecord = originalList.FirstOrDefault(o => o.NewValue.EqualsIgnoreCase(record.OldValue) && string.Empty.Equals(o.OldValue));
                    if (consolidatedRecord is not null)
                    {
                        consolidatedList.Add(new PropertyValueChange
                        {
                            SortOrder = consolidatedRecord.SortOrder,
                            OldValue = record.OldValue,
                            NewValue = consolidatedRecord.NewValue,
                        });
                    }
                    else
                    {
                        consolidatedList.Add(record);
                    }
                }
                else
                {
                    // An add-only record is dropped when an entry already in the list has the same
                    // new value and sort order, which is the case for an add already folded into a
                    // merged change.
                    var addRecord = consolidatedList.FirstOrDefault(o => o.NewValue.EqualsIgnoreCase(record.NewValue) && o.SortOrder == record.SortOrder);
                    if (addRecord is null)
                    {
                        consolidatedList.Add(record);
                    }
                }
            }

            return consolidatedList;
        }
    }
}
