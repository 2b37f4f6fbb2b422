/*
 * Lists the custom HTTP error handlers of a domain from HELM.CHTTPError. The error code and
 * handler URL are optional strings, and each handler has no id of its own.
 */
using System;
using System.Collections.Generic;
namespace Helm3 {
  class CHTTPError {
    public int DomainId { get; private set; }
    public string ErrorCode { get; private set; }
    public string HandlerURL { get; private set; }
    public DateTime? LastModified { get; private set; }

    public static IList<CHTTPError> SearchByDomain(int domainId) {
      // The domain id comes first here, and Utils.InvalidId follows it. This order differs from
      // most other searches in this namespace.
      var parameters = new object[] { domainId, Utils.InvalidId };
      return Utils.LoadObjects("HELM.CHTTPError", "SearchEx", parameters,
                    rs => new CHTTPError {
                    	DomainId = (int) Utils.GetNonNullRsField(rs, "DomainId"),
                    	ErrorCode = (string) Utils.GetRsField(rs, "HTTPErrorCode"),
                    	HandlerURL = (string) Utils.GetRsField(rs, "HandlerURL"),
                    	LastModified = (DateTime?) Utils.GetRsField(rs, "LastModified")
                    		});
    }
  }
}
