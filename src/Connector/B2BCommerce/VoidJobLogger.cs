/*
 * Implements the job logger interface with methods that do nothing: every logging call discards
 * its arguments. This lets code that needs an IJobLogger run without recording anything. The
 * constructor is private, so the shared Default instance is the only way to obtain one.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce
{
    using Jalnotec.Data.Entities;
    using Jalnotec.Integration.Enums;
    using Jalnotec.Integration.WebService.Interfaces;

    internal class VoidJobLogger : IJobLogger
    {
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
        /// Returns true on every call, however many messages have been passed in.
        /// </summary>
        public bool ThresholdReached()
        {
            return true;
        }

        public bool TryAddLogMessage(IntegrationJobLogType jobLogType, string message)
        {
            // Returns false on every call, because the message is never stored.
            return false;
        }

        public void Warning(string message)
        {
        }

        public void Warning(string message, JobDefinitionStep jobDefinitionStep)
        {
        }
    }
}
