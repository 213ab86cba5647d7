/*
 * Decides which property definitions are synced to the PIM and maps each one to the field name,
 * data type and control types the PIM expects. The data-type and control-type mappings classify
 * the property type in the same order: date types, then booleans, then decimal or int, then
 * everything else. Both the name mapping and the control mapping give a property named
 * ContentManager special treatment.
 */
using System.Collections.Generic;
using Jalnotec.Data.Entities;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.PushDataToPim
{
    using System;
    using System.Linq;

    using Jalnotec.Core.ApplicationDictionary;
    using Jalnotec.Data.Entities;

    public static class JalnotecPimSyncHelper
    {
        /// <summary>
        /// Matched ignoring case; a property with one of these names is never synced, even when it
        /// can be viewed or edited.
        /// </summary>
        private static readonly HashSet<string> ignoredProperties = new(StringComparer.OrdinalIgnoreCase)
        {
            "Id",
            "CreatedBy",
            "CreatedOn",
            "ModifiedBy",
            "ModifiedOn",
            "DeactivateOn",
            "ErpNumber",
            "ShortDescription",
            "StyleClass",
            "StyleParent",
            "UrlSegment"
        };

        internal const string ProductContentPropertyName = "ProductContent";

        /// <summary>
        /// Rejects a definition that can be neither viewed nor edited, a property declared as
        /// ICollection&lt;T&gt;, a Guid or nullable Guid property, and any name in the ignored set.
        /// For example, a viewable string property passes, while an editable
        /// ICollection&lt;string&gt; property does not.
        /// </summary>
        public static bool ShouldSyncPropertyDefinition(PropertyDefinitionDto propertyDefinition)
        {
            if (!propertyDefinition.CanView && !propertyDefinition.CanEdit)
                return false;
            if (propertyDefinition.PropertyType.IsGenericType && typeof(ICollection<>) == propertyDefinition.PropertyType.GetGenericTypeDefinition())
                return false;
            if (propertyDefinition.PropertyType == typeof(Guid) || propertyDefinition.PropertyType == typeof(Guid?))
                return false;
            return !ignoredProperties.Contains(propertyDefinition.Name);
        }

        /// <summary>
        /// Maps ContentManager in any case to ProductContent; otherwise the first character is
        /// upper-cased, e.g. "color" becomes "Color". An empty name throws from First().
        /// </summary>
        public static string GetPropertyDefinitionFieldName(PropertyDefinitionDto propertyDefinition)
        {
            if (propertyDefinition.Name.EqualsIgnoreCase("ContentManager"))
            {
                return ProductContentPropertyName;
            }
            else
                return propertyDefinition.Name.First().ToString().ToUpperInvariant() + propertyDefinition.Name.Substring(1);
        }

        public static string GetPropertyDefinitionDataType(PropertyDefinitionDto propertyDefinition)
        {
            // Types outside the listed ones, such as long, double or enums, fall through to
            // String.
            return propertyDefinition.PropertyType is var type && (type == typeof(DateTimeOffset) 
                                  || type == typeof(DateTimeOffset?) 
                                  || type == typeof(DateTime) 
                                  || type == typeof(DateTime?))
                ? "DateTime"
                : (type == typeof(bool) || type == typeof(bool?))
                    ? "Boolean"
                    : (type == typeof(decimal) 
                       || type == typeof(decimal?) 
                       || type == typeof(int) 
                       || type == typeof(int?))
                        ? "Number"
                        : "String";
        }

        public static string GetPropertyDefinitionControlType(PropertyDefinitionDto propertyDefinition)
        {
            // A null definition and a null PropertyType both end in the ArgumentException.
            var type = propertyDefinition?.PropertyType;
            
            if (type == null)
                throw new ArgumentException("PropertyType cannot be null!");
            
            // The checks run in order, so a ContentManager property of type bool still maps to
            // Toggle. Only non-date, non-bool, non-numeric types reach the EntityBase,
            // ContentManager and text-area tests. The EntityBase test matches that exact type, not
            // subclasses. A control whose runtime type is named TextAreaControl gets TextArea
            // first, and every other type gets the default text list.
            return type == typeof(DateTimeOffset) 
                   || type == typeof(DateTimeOffset?) 
                   || type == typeof(DateTime) 
                   || type == typeof(DateTime?)
                ? "DatePicker,DateTimePicker"
                : (type == typeof(bool) || type == typeof(bool?))
                    ? "Toggle"
                    : (type == typeof(decimal) 
                       || type == typeof(decimal?) 
                       || type == typeof(int) 
                       || type == typeof(int?))
                        ? "Decimal"
                        : type == typeof(EntityBase)
                            ? "TextField"
                            : propertyDefinition?.Name.EqualsIgnoreCase("ContentManager") == true
                                ? "HTML,TextArea,TextField"
                                : propertyDefinition.ControlType?.GetType().Name.EqualsCaseInsensitive("TextAreaControl") == true
                                    ? "TextArea,TextField,RadioButton,Dropdown"
                                    : "TextField,RadioButton,MultiSelect,Dropdown";
        }
    }
}
