/*
 * Collects compatibility issues for one named target into a tree of reports. Each issue passed to
 * AddIssue is first logged, prefixed with the target name, at a level mapped from its severity,
 * and then stored. Child reports are attached with AddReport.
 */
using System;
using System.Collections.Generic;
using ForeignMigratorCore.Logger;

namespace HelmMigrator.Compatibility
{
    public class Report
    {
        public Report(string target)
        {
            Target = target;
            Issues = new List<Issue>();
            SubReports = new List<Report>();
        }

        public string Target { get; private set; }

        public List<Issue> Issues { get; private set; }

        public List<Report> SubReports { get; private set; }

        /// <summary>
        /// Appends the exception text to the message on a new line and sends the issue through
        /// AddIssue, so it is logged like any other error.
        /// </summary>
        public void Error(string message, Exception e, string action)
        {
            AddIssue(new Issue("error", IssueSeverity.Error, message + "\n" + e.ToString(), action));
        }

        public void AddReport(Report child)
        {
            SubReports.Add(child);
        }

        public void AddIssue(Issue issue)
        {
            LogLevel logLevel;

            switch (issue.Severity)
            {
                case IssueSeverity.Error:
                    logLevel = LogLevel.Error;
                    break;

                case IssueSeverity.Warning:
                // NotImplemented is logged as a warning, not an error. Any severity not listed
                // here falls through to Info.
                case IssueSeverity.NotImplemented:
                    logLevel = LogLevel.Warning;
                    break;

                default:
                    logLevel = LogLevel.Info;
                    break;
            }

            Logger.Log(logLevel, string.Format("{0}: {1}", Target, issue.Description), issue.Action);
            Issues.Add(issue);
        }
    }
}
