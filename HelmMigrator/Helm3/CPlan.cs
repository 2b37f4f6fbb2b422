using System;
using System.Collections.Generic;
namespace Helm3 {
  /// <summary>
  /// A plan packages are made from: a reseller plan (owned by the administrator) or a reseller's
  /// hosting plan. Its limits are read at plan level.
  /// </summary>
  class CPlan : CPackageBase {
    public int Id { get; private set; }
    public string Name { get; private set; }

    public static CPlan Get(int planId) {
      return Utils.SingleElement(DoSearch(planId, Utils.NullString, Utils.InvalidId), string.Format("Plan with Id {0} not found", planId),
                                 string.Format("Multiple plans with Id {0} found", planId));
    }

    public static IList<CPlan> SearchResellerPlans() {
      return DoSearch(Utils.InvalidId, Utils.NullString, 1);
    }

    public static IList<CPlan> SearchHostingPlans(string accountName) {
      return DoSearch(Utils.InvalidId, accountName, 0);
    }

    /// <summary>
    /// Arguments by position: plan id, owner's account name, reseller plan (1) or hosting plan (0).
    /// </summary>
    private static IList<CPlan> DoSearch(int planId, string accountName, int resellerPlan) {
      var parameters = new object[] {planId, accountName, resellerPlan};
      return Utils.LoadObjects("HELM.CPlan", "SearchEx", parameters, rs => new CPlan {
        Id = (int) Utils.GetNonNullRsField(rs, "PlanId"),
        Name = (string) Utils.GetNonNullRsField(rs, "PlanName"),
        DNSEnabled = (bool) Utils.GetNonNullRsField(rs, "DNSEnabled"),
        WebEnabled = (bool) Utils.GetNonNullRsField(rs, "WebEnabled"),
        FTPEnabled = (bool) Utils.GetNonNullRsField(rs, "FTPEnabled"),
        MailEnabled = (bool) Utils.GetNonNullRsField(rs, "MailEnabled"),
        StatsEnabled = (bool) Utils.GetNonNullRsField(rs, "StatsEnabled"),
        DBEnabled = (bool) Utils.GetNonNullRsField(rs, "DBEnabled")
      });
    }

    protected override LimitLevel LimitLevel {
      get { return LimitLevel.PlanLevel; }
    }

    protected override int LimitItemId {
      get { return Id; }
    }
  }
}
