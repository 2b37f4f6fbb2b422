/*
 * Holds the state for dumping one client: it is built from a reseller context and a Helm user,
 * reaches the admin context through the reseller, and stores the dumped Client.
 */
using Helm3;

namespace HelmMigrator.Helm3Dumpers
{
	internal class ClientContext : Context
	{
		public ClientContext(ResellerContext resellerContext, CUser client) :
			base(resellerContext, client.AccountName)
		{
			ResellerContext = resellerContext;
			HelmUser = client;
		}

		public AdminContext AdminContext
		{
			get { return ResellerContext.AdminContext; }
		}

		public ResellerContext ResellerContext { get; private set; }

		public CUser HelmUser { get; private set; }

		public psadumpschema.Client Client { get; set; }
	}
}
