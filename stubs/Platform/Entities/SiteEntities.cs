// Stand-in for the commerce platform (see README): the content, translation, website, language and configuration entities.
using System.ComponentModel.DataAnnotations.Schema;
using Jalnotec.Data.Extensions;

namespace Jalnotec.Data.Entities;

[Table("ContentManager")]
public class ContentManager : EntityBase
{
    public string Name { get; set; } = string.Empty;

    public virtual ICollection<Content> Contents { get; set; } = new List<Content>();
}

[Table("Content")]
public class Content : EntityBase
{
    public Guid ContentManagerId { get; set; }

    public virtual ContentManager ContentManager { get; set; }

    public Guid LanguageId { get; set; }

    public Guid PersonaId { get; set; }

    public string DeviceType { get; set; } = string.Empty;

    public int Revision { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Html { get; set; } = string.Empty;

    public DateTimeOffset? PublishToProductionOn { get; set; }

    public DateTimeOffset? SubmittedForApprovalOn { get; set; }

    public DateTimeOffset? ApprovedOn { get; set; }

    public Guid? CreatedByAdminUserProfileId { get; set; }

    public Guid? ApprovedByAdminUserProfileId { get; set; }
}

[Table("TranslationProperty")]
public class TranslationProperty : EntityBase
{
    [NaturalKey(0)]
    public Guid LanguageId { get; set; }

    [NaturalKey(1)]
    public string ParentTable { get; set; } = string.Empty;

    [NaturalKey(2)]
    public Guid ParentId { get; set; }

    [NaturalKey(3)]
    public string Name { get; set; } = string.Empty;

    public string TranslatedValue { get; set; } = string.Empty;

    public virtual Language Language { get; set; }
}

[Table("TranslationDictionary")]
public class TranslationDictionary : EntityBase
{
    [NaturalKey(0)]
    public Guid? LanguageId { get; set; }

    [NaturalKey(1)]
    public string Source { get; set; } = string.Empty;

    [NaturalKey(2)]
    public string Keyword { get; set; } = string.Empty;

    public string Translation { get; set; } = string.Empty;
}

[Table("Language")]
public class Language : EntityBase
{
    [NaturalKey(0)]
    public string LanguageCode { get; set; } = string.Empty;

    public bool IsDefault { get; set; }

    public virtual ICollection<WebsiteLanguage> WebsiteLanguages { get; set; } = new List<WebsiteLanguage>();
}

[Table("Website")]
public class Website : EntityBase
{
    public string Name { get; set; } = string.Empty;

    public bool IsActive { get; set; }
}

/// <summary>Link of a language to a website that offers it.</summary>
[Table("WebsiteLanguage")]
public class WebsiteLanguage : EntityBase
{
    public Guid LanguageId { get; set; }

    public Guid WebsiteId { get; set; }

    public virtual Website Website { get; set; }
}

[Table("Persona")]
public class Persona : EntityBase
{
    public bool IsDefault { get; set; }
}

[Table("SystemList")]
public class SystemList : EntityBase
{
    [NaturalKey(0)]
    public string Name { get; set; } = string.Empty;

    public DateTimeOffset? DeactivateOn { get; set; }
}

[Table("SystemListValue")]
public class SystemListValue : EntityBase
{
    [NaturalKey(0)]
    public Guid? SystemListId { get; set; }

    [NaturalKey(1)]
    public string Name { get; set; } = string.Empty;

    public DateTimeOffset? DeactivateOn { get; set; }

    public virtual SystemList SystemList { get; set; }
}

[Table("EntityConfiguration")]
public class EntityConfiguration : EntityBase
{
    [NaturalKey(0)]
    public string Name { get; set; } = string.Empty;
}

[Table("PropertyConfiguration")]
public class PropertyConfiguration : EntityBase
{
    [NaturalKey(0)]
    public Guid EntityConfigurationId { get; set; }

    [NaturalKey(1)]
    public string Name { get; set; } = string.Empty;

    public bool SyncToPim { get; set; }
}

[Table("SystemSetting")]
public class SystemSetting : EntityBase
{
    public string Name { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;
}

/// <summary>Only its table is used: the connector clears CategoryId by raw SQL.</summary>
[Table("PromotionResult")]
public class PromotionResult : EntityBase
{
    public Guid? CategoryId { get; set; }
}

/// <summary>Only its table is used: the connector blanks SimpleValue by raw SQL.</summary>
[Table("RuleClause")]
public class RuleClause : EntityBase
{
    public string CriteriaType { get; set; } = string.Empty;

    public string SimpleValue { get; set; } = string.Empty;
}
