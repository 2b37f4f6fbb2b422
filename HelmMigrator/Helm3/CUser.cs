/*
 * Loads Helm accounts through the HELM.CUser search, whose three positional filters are account
 * name, account type and reseller. Each public search fills some of these filters and leaves the
 * rest unset with the Utils sentinels. Each row becomes a CUser with a decrypted password, a
 * joined full name and contact fields that read as empty when NULL. SearchResellersByPlan has no
 * server-side filter, so it walks the packages of each reseller.
 */
using System;
using System.Collections.Generic;
namespace Helm3 {
  /// <summary>
  /// A Helm account: the administrator, a reseller or a customer.
  /// </summary>
  class CUser {
    public string AccountName { get; private set; }
    public string ResellerAccountName { get; private set; }
    public string AccountPassword { get; private set; }
    public string FullName { get; private set; }
    public string CompanyName { get; private set; }
    public string Address1 { get; private set; }
    public string Address2 { get; private set; }
    public string Address3 { get; private set; }
    public string Town { get; private set; }
    public string County { get; private set; }
    public string PostCode { get; private set; }
    public string CountryCode { get; private set; }
    public string HomePhone { get; private set; }
    public string WorkPhone { get; private set; }
    public string MobilePhone { get; private set; }
    public string FaxNumber { get; private set; }
    public string PrimaryEmail { get; private set; }
    public string SecondaryEmail { get; private set; }
    public DateTime? SignUpDate { get; private set; }
    public bool IsDemo { get; private set; }

    public static IList<CUser> Search() {
      // Every filter is unset, so this returns all accounts of any type.
      return DoSearch(Utils.NullString, Utils.InvalidId, Utils.NullString);
    }

    public static IList<CUser> SearchByType(AccountType type) {
      return DoSearch(Utils.NullString, (int) type, Utils.NullString);
    }

    public static IList<CUser> SearchCustomersByReseller(string resellerAccountName) {
      // Returns the customers of one reseller, matching the reseller by account name.
      return DoSearch(Utils.NullString, (int) AccountType.Customer, resellerAccountName);
    }

    /// <summary>
    /// Resellers whose package instantiates the given reseller plan.
    /// </summary>
    public static IList<CUser> SearchResellersByPlan(int planId) {
      List<CUser> resellers = new List<CUser>();
      foreach (CUser reseller in SearchByType(AccountType.Reseller)) {
        foreach (CPackage package in CPackage.SearchByAccount(reseller.AccountName)) {
          // Runs one package search per reseller, and the break adds a reseller at most once even
          // when several of its packages use the plan.
          if (package.PlanId == planId) {
            resellers.Add(reseller);
            break;
          }
        }
      }
      // Resellers come back in the order of the type search.
      return resellers;
    }

    public static CUser GetByName(string accountName, AccountType type) {
      // Throws when no account, or more than one account, matches the name and type.
      return Utils.SingleElement(DoSearch(accountName, (int) type, Utils.NullString), string.Format("Account {0} ({1}) not found.", accountName, type),
                                 string.Format("Account {0} ({1}) is not unique.", accountName, type));
    }

    /// <summary>
    /// Arguments by position: account name, account type, the reseller's account name.
    /// </summary>
    private static IList<CUser> DoSearch(string accountName, int accountType, string resellerAccountName) {
      var parameters = new object[] {accountName, accountType, resellerAccountName};
      // The AccountNumber column becomes AccountName. Only AccountNumber and DemoAccount must be
      // non-NULL. A NULL password stays null and is not sent for decryption. FullName trims the
      // joining space, so a row with only a last name gives that name alone, and a row with
      // neither name gives an empty string.
      return Utils.LoadObjects("HELM.CUser", "SearchEx", parameters, rs => new CUser {
        AccountName = (string) Utils.GetNonNullRsField(rs, "AccountNumber"),
        ResellerAccountName = (string) Utils.GetRsField(rs, "ResellerAccountNumber"),
        AccountPassword = Utils.DecryptPassword((string) Utils.GetRsField(rs, "AccountPassword")),
        // First and last name joined; either may be missing.
        FullName = (Text(rs, "FirstName") + " " + Text(rs, "LastName")).Trim(),
        CompanyName = Text(rs, "CompanyName"),
        Address1 = Text(rs, "Address1"),
        Address2 = Text(rs, "Address2"),
        Address3 = Text(rs, "Address3"),
        Town = Text(rs, "Town"),
        County = Text(rs, "County"),
        PostCode = Text(rs, "PostCode"),
        CountryCode = Text(rs, "CountryCode"),
        HomePhone = Text(rs, "HomePhone"),
        WorkPhone = Text(rs, "WorkPhone"),
        MobilePhone = Text(rs, "MobilePhone"),
        FaxNumber = Text(rs, "FaxNumber"),
        PrimaryEmail = Text(rs, "PrimaryEmail"),
        SecondaryEmail = Text(rs, "SecondaryEmail"),
        SignUpDate = (DateTime?) Utils.GetRsField(rs, "SignUpDate"),
        IsDemo = (bool) Utils.GetNonNullRsField(rs, "DemoAccount")
      });
    }

    /// <summary>
    /// An unset contact field reads as empty.
    /// </summary>
    private static string Text(ADODB.Recordset rs, string field) {
      // GetRsField turns DBNull into null, which ?? then replaces with an empty string.
      return (string) Utils.GetRsField(rs, field) ?? "";
    }
  }
}
