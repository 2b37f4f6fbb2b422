using System.Collections.Generic;
namespace Helm3 {
  /// <summary>
  /// Password-protected folders of a domain with their groups and users, all by name.
  /// </summary>
  static class CSecureFolder {
    /// <summary>
    /// SearchEx arguments: domain id.
    /// </summary>
    public static IList<string> SearchFolders(int domainId) {
      return Utils.LoadObjects("HELM.CSecureFolder", "SearchEx", new object[] {domainId},
                               rs => (string) Utils.GetNonNullRsField(rs, "FolderPath"));
    }

    public static IList<string> SearchGroups(int domainId) {
      return Distinct(SearchGroupsByFolder(domainId, Utils.NullString));
    }

    /// <summary>
    /// SearchGroupsEx arguments: domain id, folder path.
    /// </summary>
    public static IList<string> SearchGroupsByFolder(int domainId, string folderPath) {
      return Utils.LoadObjects("HELM.CSecureFolder", "SearchGroupsEx", new object[] {domainId, folderPath},
                               rs => (string) Utils.GetNonNullRsField(rs, "GroupName"));
    }

    public static IList<string> SearchUsersByGroup(int domainId, string groupName) {
      return SearchUsers(domainId, groupName, Utils.NullString);
    }

    /// <summary>
    /// Users given access to the folder directly, not through a group.
    /// </summary>
    public static IList<string> SearchUsersByFolder(int domainId, string folderPath) {
      return SearchUsers(domainId, Utils.NullString, folderPath);
    }

    /// <summary>
    /// SearchUsersEx arguments: domain id, group name, folder path.
    /// </summary>
    private static IList<string> SearchUsers(int domainId, string groupName, string folderPath) {
      return Utils.LoadObjects("HELM.CSecureFolder", "SearchUsersEx", new object[] {domainId, groupName, folderPath},
                               rs => (string) Utils.GetNonNullRsField(rs, "UserName"));
    }

    private static IList<string> Distinct(IList<string> names) {
      List<string> result = new List<string>();
      foreach (string name in names) {
        if (!result.Contains(name)) result.Add(name);
      }
      return result;
    }
  }
}
