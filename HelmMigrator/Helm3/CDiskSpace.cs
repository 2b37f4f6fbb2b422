namespace Helm3
{
	/// <summary>
	/// Besides the static usage query, this class exposes read-only properties of a disk space log
	/// record. They have private setters and are never assigned in this class.
	/// </summary>
	public class CDiskSpace
	{
		/// <summary>
		/// Returns disk space usage of a domain.
		/// </summary>
		/// <param name="domainId">Domain ID</param>
		/// <param name="logType">
		/// Constant. Use values from description of the LogType property.
		/// </param>
		public static decimal SearchByDomain(int domainId, int logType)
		{
			// The array must hold exactly six arguments in the order the COM method takes them.
			// The fixed number and marker string fill the slots labelled LogType, the two dates
			// and ServiceId, and the caller's logType goes last.
			object[] arg = new object[6] {
											 domainId,
											 Utils.InvalidId, // LogType
											 Utils.NullString, // start date
											 Utils.NullString, // end date
											 Utils.InvalidId, // ServiceId
											 logType};
			// The COM result is cast straight to decimal, so a result of any other boxed type
			// throws InvalidCastException.
			return (decimal)Utils.CallComObject("HELM.CDiskSpace", "GetDiskspaceUsageEx", arg);
		}

		/// <summary>
		/// Name of the appropriate domain.
		/// </summary>
		public string DomainName {get; private set;}
		/// <summary>
		/// Id of the appropriate domain package.
		/// </summary>
		public string PackageId {get; private set;}
		/// <summary>
		/// Date of of log record. Format is "yyyy-mm-dd HH:MM:SS".
		/// </summary>
		public string LogDate {get; private set;}
		/// <summary>
		/// Usage in bytes.
		/// </summary>
		public decimal BytesUsage {get; private set;}
		/// <summary>
		/// 0 - Standard period calculation;
		/// 1 - Period permanent calculation (only one DOMAIN_SIZE log for each domain);
		/// 2 - DOMAIN_SIZE without Logs;
		/// 3 - EmailSize without Logs
		/// </summary>
		public string LogType{get; private set;}
		/// <summary>
		/// Only for multi-server. Service, executed where the request was originally generated
		/// </summary>
		public string ServiceID{get; private set;}
	}
}
