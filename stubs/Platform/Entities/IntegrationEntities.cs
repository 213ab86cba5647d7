// Stand-in for the commerce platform (see README): the integration entities (connections, job definitions, jobs).
using System.ComponentModel.DataAnnotations.Schema;

namespace Jalnotec.Data.Entities;

[Table("IntegrationConnection")]
public class IntegrationConnection : EntityBase
{
    public string Url { get; set; } = string.Empty;

    public string LogOn { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;
}

[Table("JobDefinition")]
public class JobDefinition : EntityBase
{
    public string JobType { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string PostProcessor { get; set; } = string.Empty;

    public Guid? IntegrationConnectionId { get; set; }

    public bool DebuggingEnabled { get; set; }

    public int RefreshBatchSize { get; set; }

    public virtual ICollection<JobDefinitionParameter> JobDefinitionParameters { get; set; } = new List<JobDefinitionParameter>();
}

[Table("JobDefinitionParameter")]
public class JobDefinitionParameter : EntityBase
{
    public Guid JobDefinitionId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Prompt { get; set; } = string.Empty;

    public string DefaultValue { get; set; } = string.Empty;

    public string ValueType { get; set; } = string.Empty;

    public int Sequence { get; set; }
}

[Table("JobDefinitionStep")]
public class JobDefinitionStep : EntityBase
{
}

[Table("IntegrationJob")]
public class IntegrationJob : EntityBase
{
    public Guid? JobDefinitionId { get; set; }

    public virtual JobDefinition JobDefinition { get; set; }

    public int RecordCount { get; set; }

    public int RecordsAdded { get; set; }

    public virtual ICollection<IntegrationJobParameter> IntegrationJobParameters { get; set; } = new List<IntegrationJobParameter>();
}

[Table("IntegrationJobParameter")]
public class IntegrationJobParameter : EntityBase
{
    public Guid IntegrationJobId { get; set; }

    public Guid? JobDefinitionParameterId { get; set; }

    public virtual JobDefinitionParameter JobDefinitionParameter { get; set; }

    public string Value { get; set; } = string.Empty;
}
