/*
 * Decides how a property definition becomes a synced field: whether to sync it, which field name
 * to use, which data type label to report and which comma-separated list of control types to
 * offer. Each method reads only the definition's name, CLR property type, permission flags and
 * control type, so the methods can be called in any order. The data type and control type methods
 * group types the same way (dates, booleans, numbers), so the two must change together to stay
 * consistent.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Services
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    using Jalnotec.Admin.ControlTypes;
    using Jalnotec.Core.ApplicationDictionary;
    using Jalnotec.Data.Entities;

    public static class JalnotecPimSyncHelper
    {
        public static bool ShouldSyncPropertyDefinition(PropertyDefinitionDto propertyDefinition)
        {
            // A definition that is neither viewable nor editable is never synced, whatever its
            // type or name.
            if (!propertyDefinition.CanView
                && !propertyDefinition.CanEdit)
            {
                return false;
            }

            // Because && binds tighter than ||, this excludes properties typed exactly as
            // ICollection<T>, and any Guid or nullable Guid. Other generic types such as List<T>
            // do not match the ICollection<> check.
            if (propertyDefinition.PropertyType.IsGenericType && propertyDefinition.PropertyType.GetGenericTypeDefinition() == typeof(ICollection<>)
                || propertyDefinition.PropertyType == typeof(Guid) || propertyDefinition.PropertyType == typeof(Guid?))
            {
                return false;
            }

            // These are identity, audit and structural fields. They are matched
            // case-insensitively, so "createdon" is skipped too.
            var skippedProperties = new List<string>()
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

            if (skippedProperties.Any(o => propertyDefinition.Name.EqualsIgnoreCase(o)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// "ContentManager", in any case, maps to "ProductContent". Any other name gets its first
        /// character upper-cased, so "shortName" becomes "ShortName". An empty name throws, because
        /// First needs at least one character.
        /// </summary>
        public static string GetPropertyDefinitionFieldName(PropertyDefinitionDto propertyDefinition)
        {
            if (propertyDefinition.Name.EqualsIgnoreCase("ContentManager"))
            {
                return "ProductContent";
            }

            return propertyDefinition.Name.First().ToString().ToUpper(CultureInfo.CurrentCulture) + propertyDefinition.Name.Substring(1);
        }

        public static string GetPropertyDefinitionDataType(PropertyDefinitionDto propertyDefinition)
        {
            // Nullable and non-nullable forms are treated alike. Any type not listed here, such as
            // long, double or an enum, falls through to "String".
            if (propertyDefinition.PropertyType == typeof(DateTimeOffset)
                || propertyDefinition.PropertyType == typeof(DateTimeOffset?)
                || propertyDefinition.PropertyType == typeof(DateTime)
                || propertyDefinition.PropertyType == typeof(DateTime?))
            {
                return "DateTime";
            }

            if (propertyDefinition.PropertyType == typeof(bool)
                || propertyDefinition.PropertyType == typeof(bool?))
            {
                return "Boolean";
            }

            if (propertyDefinition.PropertyType == typeof(decimal)
                || propertyDefinition.PropertyType == typeof(decimal?)
                || propertyDefinition.PropertyType == typeof(int)
                || propertyDefinition.PropertyType == typeof(int?))
            {
                return "Number";
            }

            return "String";
        }

        public static string GetPropertyDefinitionControlType(PropertyDefinitionDto propertyDefinition)
        {
            if (propertyDefinition.PropertyType == typeof(DateTimeOffset)
                || propertyDefinition.PropertyType == typeof(DateTimeOffset?)
                || propertyDefinition.PropertyType == typeof(DateTime)
                || propertyDefinition.PropertyType == typeof(DateTime?))
            {
                return "DatePicker,DateTimePicker";
            }

            if (propertyDefinition.PropertyType == typeof(bool)
                || propertyDefinition.PropertyType == typeof(bool?))
            {
                return "Toggle";
            }

            if (propertyDefinition.PropertyType == typeof(decimal)
                || propertyDefinition.PropertyType == typeof(decimal?)
                || propertyDefinition.PropertyType == typeof(int)
                || propertyDefinition.PropertyType == typeof(int?))
            {
                return "Decimal";
            }

            // Only the exact EntityBase type matches; derived entity types fall through to the
            // checks below.
            if (propertyDefinition.PropertyType == typeof(EntityBase))
            {
                return "TextField";
            }

            // This name check runs after the type checks, so a ContentManager property with a
            // date, boolean or number type gets that type's controls instead.
            if (propertyDefinition.Name.EqualsIgnoreCase("ContentManager"))
            {
                return "HTML,TextArea,TextField";
            }

            // The control type is consulted only for properties that matched none of the type or
            // name tests above.
            if (propertyDefinition.ControlType is TextAreaControl)
            {
                return "TextArea,TextField,RadioButton,Dropdown";
            }

            return "TextField,RadioButton,MultiSelect,Dropdown";
        }
    }
}
