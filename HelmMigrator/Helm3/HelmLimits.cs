/*
 * Defines the fixed set of Helm limit names, each paired with the service it belongs to, and a
 * single call that reads a limit value. The names are static instances of two subclasses,
 * IntLimitName and BoolLimitName. A name's kind is therefore fixed by its declared type and not by
 * the string it holds. The HelmName string is what identifies a limit to Helm, and it often
 * differs from the C# field name. CLimit.GetValue takes a plain string name and always returns a
 * non-negative number.
 */
using System;
namespace Helm3 {
  /// <summary>
  /// Base for the typed limit names. The constructor is internal, so limit names are only created
  /// inside this assembly.
  /// </summary>
  class LimitName {
    internal LimitName(string helmName, ServiceType serviceType) {
      HelmName = helmName;
      ServiceType = serviceType;
    }

    /// <summary>
    /// The exact key Helm uses for this limit. For example, MaxDomains holds "MaxNumDomains" and
    /// MaxASPInstalls holds "MaxASPInstals".
    /// </summary>
    internal string HelmName {
      get; private set;
    }

    internal ServiceType ServiceType {
		get; private set;
    }

    /// <summary>
    /// Flag-style limits. All of them belong to the Web service except DNSZoneEditorEnabled, which
    /// belongs to Dns.
    /// </summary>
    public readonly static BoolLimitName DNSZoneEditorEnabled = new BoolLimitName("DNSZoneEditorEnabled", ServiceType.Dns);
    public readonly static BoolLimitName MIMETypeEditorEnabled = new BoolLimitName("MIMETypeEditorEnabled", ServiceType.Web);
    public readonly static BoolLimitName FileManagerEnabled = new BoolLimitName("FileManagerEnabled", ServiceType.Web);
    public readonly static BoolLimitName CustomErrorsEnabled = new BoolLimitName("CustomErrorsEnabled", ServiceType.Web);
    public readonly static BoolLimitName WebForwardingEnabled = new BoolLimitName("WebForwardingEnabled", ServiceType.Web);
    public readonly static BoolLimitName ParentPathEnabled = new BoolLimitName("ParentPathEnabled", ServiceType.Web);
    public readonly static BoolLimitName WebsitePermissionsEnabled = new BoolLimitName("WebsitePermissionsEnabled", ServiceType.Web);
    public readonly static BoolLimitName DefaultDocsEnabled = new BoolLimitName("DefaultDocsEnabled", ServiceType.Web);

    /// <summary>
    /// Count and size limits. The first three belong to ServiceType.None and the rest to a specific
    /// service. MaxBandwidthMB and MaxDiskspaceMB map to "MaxBandwidth" and "MaxDiskSpace".
    /// </summary>
    public readonly static IntLimitName MaxBandwidthMB = new IntLimitName("MaxBandwidth", ServiceType.None);
    public readonly static IntLimitName MaxDomains = new IntLimitName("MaxNumDomains", ServiceType.None);
    public readonly static IntLimitName MaxDiskspaceMB = new IntLimitName("MaxDiskSpace", ServiceType.None);
    public readonly static IntLimitName MaxFTPAccounts = new IntLimitName("MaxFTP", ServiceType.Ftp);
    public readonly static IntLimitName MaxPOP3Accounts = new IntLimitName("MaxPOP3", ServiceType.Mail);
    public readonly static IntLimitName MaxMailAliases = new IntLimitName("MaxMailAlias", ServiceType.Mail);
    public readonly static IntLimitName MaxMRAs = new IntLimitName("MaxMRA", ServiceType.Mail);
    public readonly static IntLimitName MaxMRAListSize = new IntLimitName("MaxMRAListSize", ServiceType.Mail);
    public readonly static IntLimitName MaxODBCDSNs = new IntLimitName("MaxODBCDSNs", ServiceType.Web);
    public readonly static IntLimitName MaxSubDomains = new IntLimitName("MaxSubDomains", ServiceType.Web);
    public readonly static IntLimitName MaxDomainAliases = new IntLimitName("MaxDomainAliases", ServiceType.Web);
    public readonly static IntLimitName MaxSharedSSLs = new IntLimitName("MaxSharedSSL", ServiceType.Web);
    public readonly static IntLimitName MaxVirtualDirectories = new IntLimitName("MaxVirtualDirectories", ServiceType.Web);
    public readonly static IntLimitName MaxASPInstalls = new IntLimitName("MaxASPInstals", ServiceType.Web);
    public readonly static IntLimitName MaxPERLInstalls = new IntLimitName("MaxPERLInstals", ServiceType.Web);
    public readonly static IntLimitName MaxPHPInstalls = new IntLimitName("MaxPHPInstals", ServiceType.Web);
    public readonly static IntLimitName MaxPHP5Installs = new IntLimitName("MaxPHP5Instals", ServiceType.Web);
    public readonly static IntLimitName MaxCGIInstalls = new IntLimitName("MaxCGIInstals", ServiceType.Web);
    public readonly static IntLimitName MaxASPNETInstalls = new IntLimitName("MaxASPNETInstals", ServiceType.Web);
    public readonly static IntLimitName MaxASPNET2Installs = new IntLimitName("MaxASPNET2Instals", ServiceType.Web);
    public readonly static IntLimitName MaxPYTHONInstalls = new IntLimitName("MaxPYTHONInstals", ServiceType.Web);
    public readonly static IntLimitName MaxCFInstalls = new IntLimitName("MaxCFInstals", ServiceType.Web);
    public readonly static IntLimitName MaxCFDSNs = new IntLimitName("MaxCFDSNs", ServiceType.Web);
    public readonly static IntLimitName MaxSecureFolders = new IntLimitName("MaxSecureFolder", ServiceType.Web);
    public readonly static IntLimitName MaxLiveStats5 = new IntLimitName("MaxLiveStats5", ServiceType.Statistics);
    public readonly static IntLimitName MaxLiveStats6 = new IntLimitName("MaxLiveStats6", ServiceType.Statistics);
    public readonly static IntLimitName MaxLiveStatsXSP = new IntLimitName("MaxLiveStatsXSP", ServiceType.Statistics);
    public readonly static IntLimitName MaxAWStats5 = new IntLimitName("MaxAWStats5", ServiceType.Statistics);
    public readonly static IntLimitName MaxDBUsers = new IntLimitName("MaxDBUsers", ServiceType.Database);
    public readonly static IntLimitName MaxMSSQL2KDBs = new IntLimitName("MaxMSSQL2KDBs", ServiceType.Database);
    public readonly static IntLimitName MaxMySQLDBs = new IntLimitName("MaxMySQLDBs", ServiceType.Database);
    public readonly static IntLimitName MaxMySQL5DBs = new IntLimitName("MaxMySQL5DBs", ServiceType.Database);
    public readonly static IntLimitName MaxMSSQL7DBs = new IntLimitName("MaxMSSQL7DBs", ServiceType.Database);
    public readonly static IntLimitName MaxMSSQL2005DBs = new IntLimitName("MaxMSSQL2005DBs", ServiceType.Database);
    public readonly static IntLimitName MaxSmarterStats2 = new IntLimitName("MaxSmarterStats2", ServiceType.Statistics);
    public readonly static IntLimitName MaxWebSchedules = new IntLimitName("MaxWebSchedules", ServiceType.Web);
  }

  /// <summary>
  /// Marks a limit whose value is a number. It adds no members, and only its type sets it apart
  /// from a flag limit.
  /// </summary>
  class IntLimitName: LimitName {
    internal IntLimitName(string name, ServiceType serviceType): base(name, serviceType) {
    }
  }

  /// <summary>
  /// Marks a limit whose value is a flag. Like IntLimitName, it adds no members.
  /// </summary>
  class BoolLimitName: LimitName {
    internal BoolLimitName(string name, ServiceType serviceType) : base(name, serviceType) {
    }
  }

  /// <summary>
  /// Reads one limit through HELM.CLimit.SearchEx.
  /// </summary>
  class CLimit {
    /// <summary>
    /// The level, item id and name are passed positionally. The COM result must be a boxed decimal
    /// or the cast throws.
    /// </summary>
    public static long GetValue(LimitLevel level, int itemId, string limitName) {
      var value = (decimal) Utils.CallComObject("HELM.CLimit", "SearchEx", new object[] {level, itemId, limitName});
      // Converting decimal to long truncates toward zero, and negatives are raised to 0. For
      // example, 2.7 gives 2 and -1 gives 0. A value outside the long range throws
      // OverflowException.
      return Math.Max((long) value, 0);
    }
  }
}
