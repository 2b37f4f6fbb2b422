/*
 * Holds the state for one package being migrated under a client. The reseller and admin contexts
 * are reached through the client context. The IP address and main domain name are set by callers
 * afterwards.
 */
using Helm3;
using psadumpschema;
using ForeignMigratorCore;
using HelmMigrator.Helm3Dumpers;

namespace HelmMigrator
{
	internal class SubscriptionContext: Context
	{
		public SubscriptionContext(
			ClientContext clientContext,
			CPackage package
		)
			: base(clientContext, package.FriendlyName)
		{
			ClientContext = clientContext;
			HelmPackage = package;
		}

		public AdminContext AdminContext {
			get {
				return ResellerContext.AdminContext;
			}
		}

		public ResellerContext ResellerContext {
			get {
				return ClientContext.ResellerContext;
			}
		}

		public ClientContext ClientContext { get; private set; }
		public CPackage HelmPackage { get; private set; }

		public Ip IpAddress { get; set; }

		public string MainDomainName { get; set; }

		/// <summary>
		/// An exact, case-sensitive string comparison, so it is false until MainDomainName has been
		/// set.
		/// </summary>
		public bool IsMainDomain(CDomain domain) {
			return (domain.Name == MainDomainName);
		}
	}
}
