/*
 * Models the per-domain data gathered from Helm for migration. SiteContext ties a CDomain to its
 * SubscriptionContext and reaches the admin, reseller and client contexts through that
 * subscription. ForwardHosting and PhysicalHosting are two SiteHosting variants: the first carries
 * a URL, the second a root, content, subdomains, scripting, MIME types, SSL and protected
 * directories. SiteDump collects one site's databases, FTP users, hosting, mail, DNS, aliases and
 * DSNs, and can also be built from just an id and a name.
 */
using System.Collections.Generic;
using psadumpschema;
using Helm3;

namespace HelmMigrator.Helm3Dumpers
{
    class SiteContext : Context
    {
        /// <summary>
        /// The domain name is passed to the base Context, so a null domain throws here.
        /// </summary>
        public SiteContext(SubscriptionContext subscriptionContext, CDomain domain)
            : base(subscriptionContext, domain.Name)
        {
            // The admin, reseller and client properties below read through this reference on each
            // access, so they follow whatever that subscription context holds.
            this.SubscriptionContext = subscriptionContext;
            this.HelmDomain = domain;
        }

        public AdminContext AdminContext
        {
            get { return this.SubscriptionContext.AdminContext; }
        }

        public ResellerContext ResellerContext
        {
            get { return this.SubscriptionContext.ResellerContext; }
        }

        public ClientContext ClientContext
        {
            get { return this.SubscriptionContext.ClientContext; }
        }

        public SubscriptionContext SubscriptionContext { get; private set; }

        public CDomain HelmDomain { get; private set; }
    }

    class ForwardHosting : SiteHosting
    {
        public string Url
        {
            get;
            set;
        }
    }

    class PhysicalHosting : SiteHosting
    {
        public string Root
        {
            get;
            set;
        }

        public List<Cid> Content
        {
            get;
            set;
        }

        public Subdomain[] Subdomains
        {
            get;
            set;
        }

        public Scripting Scripting
        {
            get;
            set;
        }

        public List<MimeType> MimeTypes
        {
            get;
            set;
        }

        public bool IsSslEnabled
        {
            get;
            set;
        }

        public PDir[] ProtectedDirs
        {
            get;
            set;
        }
    }

    class SiteDump
    {
        /// <summary>
        /// A null domain throws on domain.Name, so IsFake is false for every dump built here.
        /// </summary>
        public SiteDump(CDomain domain)
        {
            this.HelmDomain = domain;
            this.DomainName = domain.Name;
            this.DomainId = domain.Id;
        }

        /// <summary>
        /// Creates a site known only by id and name, with no Helm domain object behind it.
        /// </summary>
        public SiteDump(long domainId, string domainName)
        {
            this.HelmDomain = null;
            this.DomainName = domainName;
            this.DomainId = domainId;
        }

        public bool IsFake 
        { 
            get { return this.HelmDomain == null; }
        }

        public CDomain HelmDomain { get; private set; }

        public long DomainId { get; private set; }

        public string DomainName { get; private set; }

        /// <summary>
        /// Neither constructor sets this or the properties below, so they stay null until a caller
        /// assigns them.
        /// </summary>
        public List<Database> Databases
        {
            get;
            set;
        }

        public List<FtpUser> FtpUsers
        {
            get;
            set;
        }

        /// <summary>
        /// May hold a ForwardHosting or a PhysicalHosting instance.
        /// </summary>
        public SiteHosting Hosting
        {
            get;
            set;
        }

        public MailLists MailLists
        {
            get;
            set;
        }

        public Mailsystem MailSystem
        {
            get;
            set;
        }

        public DnsZone DnsZone
        {
            get;
            set;
        }

        public DomainAlias[] Aliases
        {
            get;
            set;
        }

        public List<OdbcDsn> OdbcDsns
        {
            get;
            set;
        }
    }
}
