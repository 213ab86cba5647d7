// Stand-in for the commerce platform (see README): the base class of every entity.
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;
using Jalnotec.Core.Interfaces.Data;

namespace Jalnotec.Data.Entities;

public abstract class EntityBase : IBusinessObject
{
    public Guid Id { get; set; }

    public string CreatedBy { get; set; } = string.Empty;

    public string ModifiedBy { get; set; } = string.Empty;

    public DateTimeOffset CreatedOn { get; set; }

    public DateTimeOffset ModifiedOn { get; set; }

    /// <summary>
    /// Sets a custom property: the matching row of the entity's CustomProperties collection, added
    /// when missing. An entity without that collection gets its public property of that name set
    /// instead, as the field-mapping helper sets it; an unknown name is ignored.
    /// </summary>
    public virtual void SetProperty(string name, string? value)
    {
        var type = GetType();
        if (type.GetProperty("CustomProperties")?.GetValue(this) is ICollection<CustomProperty> customProperties)
        {
            var row = customProperties.FirstOrDefault(o => o.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (row == null)
            {
                row = new CustomProperty
                {
                    Id = Guid.NewGuid(),
                    ParentId = Id,
                    ParentTable = type.GetCustomAttribute<TableAttribute>()?.Name ?? type.Name,
                    Name = name,
                };
                customProperties.Add(row);
            }

            row.Value = value;
            return;
        }

        Jalnotec.Integration.WebService.PlugIns.Postprocessor.FieldMap.FieldMapHelper.SetPropertyValue(type, this, name, value);
    }
}
