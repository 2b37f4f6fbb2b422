/*
 * Reads the scheduled URL tasks of one domain from the HELM.CWebScheduler search, one object per
 * row. The task id filter is left unset, so every task of the domain is returned.
 */
using System.Collections.Generic;
namespace Helm3 {
  /// <summary>
  /// A scheduled call of a URL; the Exec* fields are crontab-style strings.
  /// </summary>
  class CWebScheduler {
    public int Id { get; private set; }
    public string TaskName { get; private set; }
    public string TaskURLtoExecute { get; private set; }
    public string ExecMinute { get; private set; }
    public string ExecHour { get; private set; }
    public string ExecMonthDay { get; private set; }
    public string ExecMonth { get; private set; }
    public string ExecWeekDay { get; private set; }
    /// <summary>
    /// Read from TaskEnabled, so a disabled task is still returned.
    /// </summary>
    public bool IsTaskEnabled { get; private set; }

    /// <summary>
    /// Arguments by position: task id, domain id.
    /// </summary>
    public static IList<CWebScheduler> SearchByDomain(int domainId) {
      // Every column except TaskName must be non-NULL, or loading throws and no task of the domain
      // is returned. The Exec* strings are copied as read, without parsing.
      return Utils.LoadObjects("HELM.CWebScheduler", "SearchEx", new object[] {Utils.InvalidId, domainId}, rs => new CWebScheduler {
        Id = (int) Utils.GetNonNullRsField(rs, "WebSchedulerId"),
        TaskName = (string) Utils.GetRsField(rs, "TaskName"),
        TaskURLtoExecute = (string) Utils.GetNonNullRsField(rs, "TaskURLtoExecute"),
        ExecMinute = (string) Utils.GetNonNullRsField(rs, "ExecMinute"),
        ExecHour = (string) Utils.GetNonNullRsField(rs, "ExecHour"),
        ExecMonthDay = (string) Utils.GetNonNullRsField(rs, "ExecMonthDay"),
        ExecMonth = (string) Utils.GetNonNullRsField(rs, "ExecMonth"),
        ExecWeekDay = (string) Utils.GetNonNullRsField(rs, "ExecWeekDay"),
        IsTaskEnabled = (bool) Utils.GetNonNullRsField(rs, "TaskEnabled")
      });
    }
  }
}
