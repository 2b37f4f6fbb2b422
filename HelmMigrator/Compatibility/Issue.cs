using System;

namespace HelmMigrator.Compatibility
{
    /// <summary>
    /// One finding of the compatibility report: what is wrong and what migration does about it.
    /// </summary>
    public class Issue
    {
        public Issue(string code, IssueSeverity severity, string description, string action)
        {
            Code = code;
            Severity = severity;
            Description = description;
            Action = action;
        }

        public string Code { get; private set; }

        public IssueSeverity Severity { get; private set; }

        public string Description { get; private set; }

        public string Action { get; private set; }
    }

    /// <summary>
    /// Stops dumping one object; the dumper of its parent adds the issue to the report.
    /// </summary>
    public class IssueException : Exception
    {
        public IssueException(Issue issue)
            : base(issue.Description)
        {
            Issue = issue;
        }

        public Issue Issue { get; private set; }
    }

    /// <summary>
    /// Stops the whole dump; the agent writes the message to migration.result.
    /// </summary>
    public class FatalErrorException : Exception
    {
        public FatalErrorException(string message)
            : base(message)
        {
        }

        public FatalErrorException(Exception innerException)
            : base(innerException.Message, innerException)
        {
        }
    }
}
