using System;

namespace Helm3
{
	/// <summary>
	/// Package is a container of resources, while resource have type, given by ServiceType enumeration.
    /// Each package can specify enabled resources, by setting one or more enabled flags from the set of
    /// WebEnabled, FTPEnabled, MailEnabled, DNSEnabled, StatsEnabled, and DBEnabled.
    /// The resource can be set with CService::SearchByDomain method of each resource object (if the resource is enabled),
    /// so one has to know resource IDs (the set of resources assigned to the package).
	/// </summary>
	internal abstract class CPackageBase : ILimitGetter
	{
        /// <summary>
        /// Together with LimitItemId, this selects the row that CLimit.GetValue reads.
        /// </summary>
        protected abstract LimitLevel LimitLevel { get; }
        protected abstract Int32 LimitItemId { get; }

        /// <summary>
        /// Gets a value indicating whether this package can provide web space management or not.
        /// </summary>
        public Boolean WebEnabled { get; protected set; }

		/// <summary>
		/// Gets a value indicating whether this package can provide FTP service or not.
		/// </summary>
		public Boolean FTPEnabled { get; protected set; }

		/// <summary>
		/// Gets a value indicating whether this package can provide mail services or not.
		/// </summary>
		public Boolean MailEnabled { get; protected set; }

		/// <summary>
		/// Gets a value indicating whether this package can provide DNS services or not.
		/// </summary>
		public Boolean DNSEnabled { get; protected set; }

		/// <summary>
		/// Gets a value indicating whether this package can provide statistics services or not.
		/// </summary>
		public Boolean StatsEnabled { get; protected set; }
		
		/// <summary>
		/// Gets a value indicating whether this package can provide access to SQL databases or not.
		/// </summary>
		public Boolean DBEnabled { get; protected set; }

		/// <summary>
		/// Gets associated web service ID for this package. Zero id means that no
		/// web service is associated with this package (IsEnabled flag is then also set to false).
		/// </summary>
		public Int32 WebResourceId { get; protected set; }

		/// <summary>
		/// Gets associated FTP service ID for this package. Zero id means that no
		/// FTP service is associated with this package (IsEnabled flag is then also set to false).		
		/// </summary>
		public Int32 FTPResourceId { get; protected set; }

        /// <summary>
        /// Gets associated mail service ID for this package. Zero id means that no
        /// mail service is associated with this package (IsEnabled flag is then also set to false).		
        /// </summary>
        public Int32 MailResourceId { get; protected set; }

        /// <summary>
        /// Gets associated DNS service ID for this package. Zero id means that no
        /// DNS service is associated with this package (IsEnabled flag is then also set to false).		
        /// </summary>
        public Int32 DNSResourceId { get; protected set; }

        /// <summary>
        /// Gets associated statistics service ID for this package. Zero id means that no
        /// statistics service is associated with this package (IsEnabled flag is then also set to false).		
        /// </summary>
        public Int32 StatsResourceId { get; protected set; }

        /// <summary>
        /// Gets associated DB service ID for this package. Zero id means that no
        /// DB service is associated with this package (IsEnabled flag is then also set to false).		
        /// </summary>
        public Int32 DBResourceId { get; protected set; }

        /// <summary>
        /// ServiceType.None counts as always enabled, so limits that belong to no service are read
        /// without a flag check; unknown types count as disabled.
        /// </summary>
        public Boolean IsResourceEnabled(ServiceType type)
        {
            switch (type)
            {
                case ServiceType.None:
                    return true;
                case ServiceType.Dns:
                    return DNSEnabled;
                case ServiceType.Mail:
                    return MailEnabled;
                case ServiceType.Web:
                    return WebEnabled;
                case ServiceType.Ftp:
                    return FTPEnabled;
                case ServiceType.Statistics:
                    return StatsEnabled;
                case ServiceType.Database:
                    return DBEnabled;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns -1 for None or for unknown types, because they have no resource column.
        /// </summary>
        public Int32 GetResourceId(ServiceType type)
        {
            switch (type)
            {
                case ServiceType.Dns:
                    return DNSResourceId;
                case ServiceType.Mail:
                    return MailResourceId;
                case ServiceType.Web:
                    return WebResourceId;
                case ServiceType.Ftp:
                    return FTPResourceId;
                case ServiceType.Statistics:
                    return StatsResourceId;
                case ServiceType.Database:
                    return DBResourceId;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// A numeric limit reads as 0 when its service is disabled, without querying the stored
        /// value.
        /// </summary>
        public Int64 this[IntLimitName limit]
        {
            get
            {
                if (!IsResourceEnabled(limit.ServiceType))
                    return 0;
                return GetLimit(limit.HelmName);
            }
        }

        /// <summary>
        /// A boolean limit is true only when its service is enabled and the stored value is
        /// non-zero.
        /// </summary>
        public Boolean this[BoolLimitName limit]
        {
            get
            {
                return IsResourceEnabled(limit.ServiceType) && GetLimit(limit.HelmName) != 0;
            }
        }

        private Int64 GetLimit(String limitName)
        {
            return CLimit.GetValue(LimitLevel, LimitItemId, limitName);
        }
	}
}
