using System.Collections.Generic;
namespace Helm3 {
  /// <summary>
  /// An IIS virtual directory of a domain: Path is the URL path of its parent, Name its own name.
  /// </summary>
  class CVirtualDirectory {
    public string Name { get; private set; }
    public string Path { get; private set; }
    public string PhysicalFolder { get; private set; }
    public VirtualDirectoryType Type { get; private set; }
    public bool AllowsDirectoryBrowsing { get; private set; }

    /// <summary>
    /// Arguments by position: virtual directory id, domain id.
    /// </summary>
    public static IList<CVirtualDirectory> SearchByDomain(int domainId) {
      return Utils.LoadObjects("HELM.CVirtualDirectory", "SearchEx", new object[] {Utils.InvalidId, domainId}, rs => new CVirtualDirectory {
        Name = (string) Utils.GetNonNullRsField(rs, "VirtualDirName"),
        Path = (string) Utils.GetNonNullRsField(rs, "VirtualDirPath"),
        PhysicalFolder = (string) Utils.GetRsField(rs, "PhysicalFolder"),
        Type = (VirtualDirectoryType) Utils.GetNonNullRsField(rs, "VirtualDirType"),
        AllowsDirectoryBrowsing = (bool) Utils.GetNonNullRsField(rs, "DirBrowseEnabled")
      });
    }
  }
}
