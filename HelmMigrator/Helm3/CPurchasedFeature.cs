/*
 * Lists the extra features bought for one package. Each row carries the purchase data plus the
 * full feature definition, which CExtraFeature.Create builds from the same row.
 */
using System.Collections.Generic;
namespace Helm3 {
  class CPurchasedFeature {
    public int Id { get; private set; }
    public int PackageId { get; private set; }
    public int Quantity { get; private set; }
    public bool IsActioned { get; private set; }
    public CExtraFeature Feature { get; private set; }

    public static IList<CPurchasedFeature> SearchByPackage(int packageId) {
      var parameters = new object[] {Utils.InvalidId, packageId, Utils.InvalidId};
      // Reuses the HELM.CExtraFeature COM object through SearchPurchasedFeaturesEx, with the
      // package id as the middle slot. Feature is filled from this row, so the row must also carry
      // every column that Create reads.
      return Utils.LoadObjects("HELM.CExtraFeature", "SearchPurchasedFeaturesEx", parameters,
                          rs => new CPurchasedFeature {
                          	Quantity = (int) Utils.GetNonNullRsField(rs, "Quantity"),
                          	Id = (int) Utils.GetNonNullRsField(rs, "PurchasedFeatureId"),
                          	PackageId = (int) Utils.GetNonNullRsField(rs, "PackageId"),
                          	IsActioned = (bool) Utils.GetNonNullRsField(rs, "Actioned"),
                          	Feature = CExtraFeature.Create(rs)
                          	                                             });
    }
  }
}
