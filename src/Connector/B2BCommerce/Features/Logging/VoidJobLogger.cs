/*
 * A logger that discards every message and serves as the default Logger of requests, so they never
 * hold a null logger. Each method body is empty except the two that return a value.
 */
using Jalnotec.Data.Entities;
using Jalnotec.Integration.Enums;
using Jalnotec.Integration.WebService.Interfaces;

// ReSharper disable once CheckNamespace
namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Logging;

/// <summary>
/// No-Op implementation of the <see cref="IJobLogger"/> interface.
/// </summary>
internal class VoidJobLogger : IJobLogger
{
    /// <summary>
    /// Shared instance; the private constructor keeps other code from creating new ones.
    /// </summary>
    internal static VoidJobLogger Default = new VoidJobLogger();

    private VoidJobLogger()
    {
    }
    public void AddLogMessage(IntegrationJob integrationJob, IntegrationJobLogType jobLogType, string message)
    {
    }

    public void Debug(string message)
    {
    }

    public void Debug(string message, JobDefinitionStep jobDefinitionStep)
    {
    }

    public void DebugOrInfo(string message, bool logAsDebug)
    {
    }

    public void DebugOrInfo(string message, JobDefinitionStep jobDefinitionStep, bool logAsDebug)
    {
    }

    public void Error(string message)
    {
    }

    public void Error(string message, JobDefinitionStep jobDefinitionStep)
    {
    }

    public void Fatal(string message)
    {
    }

    public void Fatal(string message, JobDefinitionStep jobDefinitionStep)
    {
    }

    public void Info(string message)
    {
    }

    public void Info(string message, JobDefinitionStep jobDefinitionStep)
    {
    }

    public void LogMissingLookup(string message, LookupErrorHandlingType lookupErrorHandling)
    {
    }

    /// <summary>
    /// Always returns true, so the threshold counts as reached.
    /// </summary>
    public bool ThresholdReached()
    {
        return true;
    }

    /// <summary>
    /// Returns false because no message is ever stored.
    /// </summary>
    public bool TryAddLogMessage(IntegrationJobLogType jobLogType, string message)
    {
        return false;
    }

    public void Warning(string message)
    {
    }

    public void Warning(string message, JobDefinitionStep jobDefinitionStep)
    {
    }
}
