/*
 * Exposes a Helm domain in two layers. The first is a set of columns copied from the HELM.CDomain
 * search row when the object is built. The second is web-site settings fetched from COM each time
 * a property is read. The setting getters go through GetProperty and GetBoolProperty, and none of
 * them caches a value. Each read therefore makes at least one COM call, and two for the names
 * listed in LazyProperties. Because every COM call uses Id, the object must come from
 * SearchByPackage or Search for these getters to address the right domain.
 */
using System;
using System.Collections.Generic;
namespace Helm3 {
  class CDomain {
    public int Id { get; private set; }
    public int PackageId { get; private set; }
    public string Name { get; private set; }
    public DomainStatus Status { get; private set; }
    public int SubDomainId { get; private set; }
    public int AliasId { get; private set; }
    public DateTime? LastModified { get; private set; }
    public decimal? CurrentDiskspaceUsage { get; private set; }
    public string FriendlyName { get; private set; }
    public string AccountName { get; private set; }
    public string ResellerAccountName { get; private set; }

    /// <summary>
    /// Calls HELM.CWebSite directly instead of going through GetProperty, and returns the COM
    /// result cast to string.
    /// </summary>
    public string WebSiteIp {
      get { return (string)Utils.CallComObject("HELM.CWebSite", "GetWebSiteIPEx", new object[] {Id}); }
    }
    public string WebForwardingURL {
      get { return GetProperty("WebForwardingURL"); }
    }
    /// <summary>
    /// True only when the forwarding URL is non-null and non-empty. Each check repeats both COM
    /// calls that WebForwardingURL makes.
    /// </summary>
    public bool IsForwardingEnabled {
      get { return !string.IsNullOrEmpty(WebForwardingURL); }
    }
    public bool IsDirectoryBrowsingEnabled {
      get { return GetBoolProperty("DirBrowseEnabled"); }
    }
    public bool IsParentPathsEnabled {
      get { return GetBoolProperty("ParentPathsEnabled"); }
    }
    /// <summary>
    /// Stored defaults are separated by CRLF and returned comma-separated. For example,
    /// "default.htm\r\nindex.asp" becomes "default.htm,index.asp".
    /// </summary>
    public string DefaultDocuments {
      get { return GetProperty("DefaultDocs").Replace("\r\n", ","); }
    }
    public bool HasIsolatedAppPool {
      get { return GetBoolProperty("AppPoolEnabled"); }
    }
    public bool IsWritePermissionsGranted {
      get { return GetBoolProperty("SetModifyPermissions"); }
    }
    public bool IsAspEnabled {
      get { return GetBoolProperty("ASPEnabled"); }
    }
    public bool IsAspNetEnabled {
      get { return GetBoolProperty("ASPNETEnabled"); }
    }
    public bool IsAspNet2Enabled {
      get { return GetBoolProperty("ASPNET2Enabled"); }
    }
    public bool IsPerlEnabled {
      get { return GetBoolProperty("PerlEnabled"); }
    }
    public bool IsPhpEnabled {
      get { return GetBoolProperty("PHPEnabled"); }
    }
    public bool IsPhp5Enabled {
      get { return GetBoolProperty("PHP5Enabled"); }
    }
    public bool IsPythonEnabled {
      get { return GetBoolProperty("PYTHONEnabled"); }
    }
    public bool IsCgiEnabled {
      get { return GetBoolProperty("CGIEnabled"); }
    }
    public bool IsColdFusionEnabled {
      get { return GetBoolProperty("CFEnabled"); }
    }
    public bool IsSslEnabled {
      get { return GetBoolProperty("SSLEnabled"); }
    }
    public bool IsSecureFoldersEnabled {
      get { return GetBoolProperty("SecureFolderEnabled"); }
    }

    /// <summary>
    /// Utils.InvalidId in the package slot makes this the unfiltered form of SearchByPackage.
    /// </summary>
    public static IList<CDomain> Search() {
      return SearchByPackage(Utils.InvalidId);
    }

    public static IList<CDomain> SearchByPackage(int packageId) {
      // Positional arguments: the domain id, three string slots set to Utils.NullString, then the
      // package id last.
      var parameters = new object[] {Utils.InvalidId, Utils.NullString, Utils.NullString, Utils.NullString, packageId};
      return Utils.LoadObjects("HELM.CDomain", "SearchEx", parameters,
        rs => new CDomain {
          Id = (int) Utils.GetNonNullRsField(rs, "DomainId"),
          PackageId = (int) Utils.GetNonNullRsField(rs, "PackageId"),
          Name = (string) Utils.GetRsField(rs, "DomainName"),
          Status = (DomainStatus) Utils.GetNonNullRsField(rs, "DomainStatus"),
          SubDomainId = (int) Utils.GetNonNullRsField(rs, "SubDomainId"),
          AliasId = (int) Utils.GetNonNullRsField(rs, "DomainAliasId"),
          LastModified = (DateTime?) Utils.GetRsField(rs, "LastModified"),
          CurrentDiskspaceUsage = (decimal?) Utils.GetRsField(rs, "CurrentDiskspaceUsage"),
          FriendlyName = (string) Utils.GetRsField(rs, "FriendlyName"),
          AccountName = (string) Utils.GetRsField(rs, "AccountNumber"),
          ResellerAccountName = (string) Utils.GetRsField(rs, "ResellerAccountNumber")
                           });
    }

    /// <summary>
    /// Maps the property names used by GetProperty to the configuration keys sent to
    /// CWebSite.GetSiteConfigurationEx. Only these three names trigger that extra call.
    /// </summary>
    readonly static Dictionary<string,string> LazyProperties = new Dictionary<string, string> {
    	{ "DefaultDocs", "DEFAULTDOCS" },
    	{ "ParentPathsEnabled", "PARENTPATHS" },
    	{ "WebForwardingURL", "WEBFORWARDING" }
    };

    /// <summary>
    /// For a mapped name, this first calls GetSiteConfigurationEx with the domain id and its key,
    /// and discards the result. It then always reads the value from HELM.CDomainProperty.SearchEx
    /// using the property's own name. For example, "DefaultDocs" sends "DEFAULTDOCS" first and then
    /// queries "DefaultDocs".
    /// </summary>
    private string GetProperty(string name) {
      if (LazyProperties.ContainsKey(name)) {
        Utils.CallComObject("HELM.CWebSite", "GetSiteConfigurationEx", new object[] {Id, LazyProperties[name]});
      }
      return (string) Utils.CallComObject("HELM.CDomainProperty", "SearchEx", new object[] {Id, name});
    }

    /// <summary>
    /// Uses an exact, case-sensitive comparison with "True". Any other text, including "true", "1"
    /// or null, yields false.
    /// </summary>
    private bool GetBoolProperty(string name) {
      return GetProperty(name) == "True";
    }
  }
}
