using System;
using System.Collections.Generic;
using ADODB;

namespace Helm3
{
    /// <summary>
    /// A container of grouped Helm resources (domains, emails, databases, web spaces, etc. allocated 
    /// by an account. Each package can have a set of resources, where each resource has a type.
    /// </summary>
    internal class CPackage : CPackageBase
    {
        /// <summary>
        /// The delegate is shared by every search; each column read with GetNonNullRsField must be
        /// non-null on every package row.
        /// </summary>
        private static Utils.Func<CPackage, Recordset> ReadRow = 
            delegate(Recordset rs) {
                return new CPackage {
                    Id = (Int32)Utils.GetNonNullRsField(rs, "PackageId"),
		            PlanId = (Int32)Utils.GetNonNullRsField(rs, "PackageTypeId"),
		            AccountName = (String)Utils.GetRsField(rs, "AccountNumber"),
		            Status = (PackageStatus)Utils.GetNonNullRsField(rs, "PackageStatus"),
		            FriendlyName = (String)Utils.GetRsField(rs, "FriendlyName"),
		            ResellerAccountName = (String)Utils.GetRsField(rs, "ResellerAccountNumber"),
		            PlanName = (String)Utils.GetRsField(rs, "PackageTypeName"),
		            IsBoundToReseller = (Boolean)Utils.GetNonNullRsField(rs, "ResellerPackageType"),
		            DNSEnabled = (Boolean)Utils.GetNonNullRsField(rs, "DNSEnabled"),
		            WebEnabled = (Boolean)Utils.GetNonNullRsField(rs, "WebEnabled"),
		            FTPEnabled = (Boolean)Utils.GetNonNullRsField(rs, "FTPEnabled"),
		            MailEnabled = (Boolean)Utils.GetNonNullRsField(rs, "MailEnabled"),
		            StatsEnabled = (Boolean)Utils.GetNonNullRsField(rs, "StatsEnabled"),
		            DBEnabled = (Boolean)Utils.GetNonNullRsField(rs, "DBEnabled"),
		            DNSResourceId = (Int32)Utils.GetNonNullRsField(rs, "DNSResourceId"),
		            WebResourceId = (Int32)Utils.GetNonNullRsField(rs, "WebResourceId"),
		            FTPResourceId = (Int32)Utils.GetNonNullRsField(rs, "FTPResourceId"),
		            MailResourceId = (Int32)Utils.GetNonNullRsField(rs, "MailResourceId"),
		            StatsResourceId = (Int32)Utils.GetNonNullRsField(rs, "StatsResourceId"),
		            DBResourceId = (Int32)Utils.GetNonNullRsField(rs, "DBResourceId"),
		            NumDomains = (Int32)Utils.GetNonNullRsField(rs, "NumDomains")
		        };
            };
        
        /// <summary>
        /// Gets package ID.
        /// </summary>
        public Int32 Id
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets ID of a plan, this package instantiates.
        /// </summary>
        public Int32 PlanId
        {
            get;
            private set;
        }

		/// <summary>
		/// Gets the name of the owner's account.
		/// </summary>
		public String AccountName
		{
            get;
            private set;
		}

		/// <summary>
		/// Gets the package lifecycle status.
		/// </summary>
		public PackageStatus Status
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the friendly name of the package.
		/// </summary>
		public String FriendlyName
		{
            get;
            private set;
		}

		/// <summary>
		/// Gets the reseller's account name.
		/// </summary>
		public String ResellerAccountName
		{
            get;
            private set;
		}

		/// <summary>
		/// Gets the name of the plan, the package is instantiated from.
		/// </summary>
		public String PlanName
		{
            get;
            private set;
		}

		/// <summary>
		/// Gets the flag that indicated whether package is customizable by the reseller.
		/// </summary>
		public Boolean IsBoundToReseller
		{
            get;
            private set;
		}

		/// <summary>
		/// Gets the total number of web, POP3 (emails), database and ODBC (from user and system collections) domains
		/// assigned to the package.
		/// </summary>
		public Int32 NumDomains
		{
            get;
            private set;
		}

		public static CPackage GetByAccount(String accountName)
		{
		    IList<CPackage> packages = SearchByAccount(accountName);
		    // packages.Count is formatted before SingleElement runs, so the count shown in the
		    // message is the actual number found.
		    return Utils.SingleElement(packages, String.Format("Account {0} doesn't have packages.", accountName),
		        String.Format("Account {0} has too many packages ({1}).", accountName, packages.Count));
		}
		
		/// <summary>
		/// Searches for packages owned by the specified user.
		/// </summary>
		/// <param name="accountName">A name of a user, owned the packages to search.</param>
		public static IList<CPackage> SearchByAccount(String accountName)
		{
            // Casting InvalidId to ServiceType matches no case in DoSearch, so every resource
            // filter stays InvalidId.
            return DoSearch(accountName, (ServiceType)Utils.InvalidId, Utils.InvalidId);
		}

		public static IList<CPackage> SearchByResource(ServiceType resourceType, Int32 resourceId)
		{
            return DoSearch(Utils.NullString, resourceType, resourceId);
		}

        public static IList<CPackage> Search()
        {
            return DoSearch(Utils.NullString, (ServiceType)Utils.InvalidId, Utils.InvalidId);
        }

        private static IList<CPackage> DoSearch(String accountName, ServiceType resourceType, Int32 resourceId)
        {
            // The argument order must match SearchEx. The six trailing slots are the DNS, Web,
            // FTP, Mail, Statistics and Database resource IDs, and only the slot matching
            // resourceType gets resourceId.
            Object[] args = new Object[] { Utils.InvalidId, accountName, Utils.NullString, Utils.NullString, Utils.InvalidId, Utils.InvalidId,
                resourceType == ServiceType.Dns ? resourceId : Utils.InvalidId, 
                resourceType == ServiceType.Web ? resourceId : Utils.InvalidId, 
                resourceType == ServiceType.Ftp ? resourceId : Utils.InvalidId, 
                resourceType == ServiceType.Mail ? resourceId : Utils.InvalidId,
                resourceType == ServiceType.Statistics ? resourceId : Utils.InvalidId, 
                resourceType == ServiceType.Database ? resourceId : Utils.InvalidId };

            return Utils.LoadObjects("HELM.CPackage", "SearchEx", args, ReadRow);
        }

        protected override LimitLevel LimitLevel
        {
            get { return Helm3.LimitLevel.PackageLevel; }
        }

        protected override Int32 LimitItemId
        {
            // Limits for a package are looked up at package level, keyed by the package ID.
            get { return Id; }
        }
    }
}
