/*
 * Loads the extra features defined for hosting plans from HELM.CExtraFeature, covering limit,
 * pricing, recurrence and status data. Row mapping lives in Create rather than in a lambda.
 * CPurchasedFeature reuses Create on purchased-feature rows, so any column read there must also
 * exist in that result set. Text columns and LastModified are optional, and every numeric and
 * boolean column is required.
 */
using System.Collections.Generic;
namespace Helm3 {
  class CExtraFeature {
    public const int CustomLimitPropertyId = 0;
    public int Id { get; private set; }
    public int PlanId { get; private set; }
    public string Name { get; private set; }
    public int LimitPropertyId { get; private set; }
    public int LimitValue { get; private set; }
    public double SetupFee { get; private set; }
    public double RecurringFee { get; private set; }
    public int RecurrenceInterval { get; private set; }
    public string RecurrenceIntervalType { get; private set; }
    public bool NotifiesOnPurchase { get; private set; }
    public bool IsShared { get; private set; }
    public bool IsActive { get; private set; }
    public System.DateTime? LastModified { get; private set; }

    /// <summary>
    /// Filters on the plan id. Search below passes Utils.InvalidId in the same slot.
    /// </summary>
    public static IList<CExtraFeature> SearchByPlan(int planId) {
      return DoSearch(planId);
    }

    public static IList<CExtraFeature> Search() {
      return DoSearch(Utils.InvalidId);
    }

    private static IList<CExtraFeature> DoSearch(int planId) {
      // The arguments are the feature id slot set to Utils.InvalidId, the plan id, a name slot set
      // to Utils.NullString and a literal false flag.
      var parameters = new object[] {Utils.InvalidId, planId, Utils.NullString, false};
      return Utils.LoadObjects("HELM.CExtraFeature", "SearchEx", parameters,
                    rs => Create(rs));
    }

    /// <summary>
    /// Each cast unboxes, so the boxed column value must already have exactly the target type. For
    /// example, SetupFee must arrive as a double, because a boxed decimal would raise
    /// InvalidCastException. Column names, including RecurranceInterval and RecurranceIntervalType,
    /// must match the recordset spelling exactly.
    /// </summary>
    internal static CExtraFeature Create(ADODB.Recordset rs) {
      return new CExtraFeature {
                                 Id = (int) Utils.GetNonNullRsField(rs, "ExtraFeatureId"),
                                 PlanId = (int) Utils.GetNonNullRsField(rs, "PlanId"),
                                 LimitPropertyId = (int) Utils.GetNonNullRsField(rs, "LimitPropertyId"),
                                 Name = (string) Utils.GetRsField(rs, "FeatureDescription"),
                                 LimitValue = (int) Utils.GetNonNullRsField(rs, "FeatureQuantity"),
                                 SetupFee = (double) Utils.GetNonNullRsField(rs, "SetupFee"),
                                 RecurringFee = (double) Utils.GetNonNullRsField(rs, "RecurringFee"),
                                 RecurrenceInterval = (int) Utils.GetNonNullRsField(rs, "RecurranceInterval"),
                                 RecurrenceIntervalType = (string) Utils.GetRsField(rs, "RecurranceIntervalType"),
                                 IsShared = (bool) Utils.GetNonNullRsField(rs, "SharedFeature"),
                                 IsActive = (bool) Utils.GetNonNullRsField(rs, "Active"),
                                 LastModified = (System.DateTime?) Utils.GetRsField(rs, "LastModified"),
                                 NotifiesOnPurchase = (bool) Utils.GetNonNullRsField(rs, "HasNotification")
                               };
    }
  }
}
