/*
 * Loads database logins from HELM.CDatabaseUser, one read-only object per row. The stored
 * DBPassword is passed through Utils.DecryptPassword as each row is built, so Password holds the
 * decrypted value rather than the stored text.
 */
using System;
using System.Collections.Generic;
namespace Helm3 {
  class CDatabaseUser {
    public int Id { get; private set; }
    public int DatabaseId { get; private set; }
    public string UserName { get; private set; }
    public string Password { get; private set; }
    public DateTime? LastModified { get; private set; }

    /// <summary>
    /// Passes Utils.InvalidId as the database id, the same value used elsewhere for search slots
    /// that are not filtered on.
    /// </summary>
    public static IList<CDatabaseUser> Search() {
      return SearchByDatabase(Utils.InvalidId);
    }

    public static IList<CDatabaseUser> SearchByDatabase(int databaseId) {
      var parameters = new object[] {Utils.InvalidId, databaseId};
      // The first slot, the user id, is always Utils.InvalidId, so this method cannot look up a
      // single user by its id.
      return Utils.LoadObjects("HELM.CDatabaseUser", "SearchDatabaseUserEx", parameters,
                          rs => new CDatabaseUser {
                          	Id = (int) Utils.GetNonNullRsField(rs, "DataBaseUserId"),
                          	DatabaseId = (int) Utils.GetNonNullRsField(rs, "DatabaseId"),
                          	UserName = (string) Utils.GetNonNullRsField(rs, "DBUserName"),
                          	Password = Utils.DecryptPassword((string) Utils.GetNonNullRsField(rs, "DBPassword")),
                          	LastModified = (DateTime?) Utils.GetRsField(rs, "LastModified")
                          	                                            });
    }
  }
}
