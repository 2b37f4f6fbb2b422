/*
 * Holds the tree that an agent fills and MigrationDumpSerializer writes: MigrationDump at the root
 * with server settings and the admin, then the admin's resellers and their clients, and under each
 * owner its domains with hosting, databases, mail and DNS. Identity members such as id, guid,
 * login and name have private setters filled by constructors; the rest are set afterwards, and a
 * member left null is left out of the XML. FileNameStructureCreator keys folders on these objects
 * by reference, so the instance registered there must be the one placed in the tree.
 */
using System.Collections.Generic;
using psadumpschema.Types;

namespace psadumpschema
{
	// The object model of the migration dump. MigrationDumpSerializer writes it as XML: members that
	// hold text become attributes (a member named Value the element's text), the others child elements.

	public class MigrationDump
	{
		/// <summary>
		/// Member names pass through XmlName, so these three become the attributes agent-name,
		/// dump-version and dump-format, written after the owner-guid, owner-type and profile-name
		/// attributes that Serialize puts on the migration-dump root first.
		/// </summary>
		public string AgentName { get; set; }
		public string DumpVersion { get; set; }
		public string DumpFormat { get; set; }
		public CBoolean contentIncluded { get; set; }
		/// <summary>
		/// The member has its type's name and gives the element dump-info, which holds
		/// os-description and host-description.
		/// </summary>
		public DumpInfo DumpInfo { get; set; }
		public Server server { get; set; }
		/// <summary>
		/// When set, Serialize first has the agent's dumpAdmin add to this object and then writes
		/// it; RegistryAdminObjectPath takes no owner, so the admin's folder sits under the root
		/// path.
		/// </summary>
		public Admin admin { get; set; }
	}

	public class DumpInfo
	{
		public OsDescription OsDescription { get; set; }
		public HostDescription HostDescription { get; set; }
	}

	public class OsDescription
	{
		public OsDescriptionEntity type { get; set; }
		public string version { get; set; }
	}

	public class HostDescription
	{
		/// <summary>
		/// Written as the attribute netbios-name, because XmlName puts a hyphen where a lower-case
		/// letter meets an upper-case one.
		/// </summary>
		public string NetbiosName { get; set; }
	}

	public class Server
	{
		public AccountTemplates accountTemplates { get; set; }
		public DnsSettings dnsSettings { get; set; }
	}

	public class AccountTemplates
	{
		/// <summary>
		/// Each template in the array becomes its own reseller-template element inside
		/// account-templates; null items are skipped.
		/// </summary>
		public Template[] resellerTemplate { get; set; }
	}

	/// <summary>
	/// Records every new zone starts with.
	/// </summary>
	public class DnsSettings
	{
		/// <summary>
		/// A List is enumerable, so each record becomes a dnsrec element, in list order.
		/// </summary>
		public List<DnsRec> dnsrec { get; set; }
	}

	/// <summary>
	/// An account that can own domains.
	/// </summary>
	public interface IDomainOwner { }

	/// <summary>
	/// Written as the admin element; id and guid have private setters but public getters, so they
	/// still appear as attributes.
	/// </summary>
	public class Admin : IDomainOwner
	{
		public Admin(string id, string guid)
		{
			this.id = id;
			this.guid = guid;
		}

		public string id { get; private set; }
		public string guid { get; private set; }
		public AdminPreferences preferences { get; set; }
		/// <summary>
		/// Domains and Resellers wrap arrays, giving domains/domain and resellers/reseller
		/// elements.
		/// </summary>
		public Domains domains { get; set; }
		public Resellers resellers { get; set; }
	}

	public class AdminPreferences
	{
		public string adminPassword { get; set; }
		public PInfo[] pinfo { get; set; }
		public SharedSslBase sharedSslBase { get; set; }
	}

	public class SharedSslBase
	{
		public string domain { get; set; }
		public OnOffStatusTypeEntity status { get; set; }
	}

	public class Resellers
	{
		public Reseller[] reseller { get; set; }
	}

	/// <summary>
	/// Its folder is resellers, the separator and the login, under the owner's registered folder;
	/// an owner not yet registered makes RegistryResellerObjectPath throw KeyNotFoundException.
	/// </summary>
	public class Reseller
	{
		public Reseller(string id, string login, string guid)
		{
			this.id = id;
			this.login = login;
			this.guid = guid;
		}

		public string id { get; private set; }
		public string login { get; private set; }
		public string guid { get; private set; }
		public string vendor_guid { get; set; }
		public CDate crDate { get; set; }
		public ResellerProperties properties { get; set; }
		public ResellerPreferences preferences { get; set; }
		public Clients clients { get; set; }
		/// <summary>
		/// Underscores turn into hyphens: ip_pool is written as ip-pool and vendor_guid as
		/// vendor-guid.
		/// </summary>
		public IpPool ip_pool { get; set; }
	}

	public class ResellerProperties
	{
		public Password password { get; set; }
		public Status status { get; set; }
	}

	public class ResellerPreferences
	{
		public PInfo[] pinfo { get; set; }
		public Subscription subscription { get; set; }
		public Template[] domainTemplate { get; set; }
	}

	public class Clients
	{
		public Client[] client { get; set; }
	}

	/// <summary>
	/// Its folder is clients, the separator and the login, below the folder registered for the
	/// owner that is passed in.
	/// </summary>
	public class Client : IDomainOwner
	{
		public Client(string id, string login, string guid)
		{
			this.id = id;
			this.login = login;
			this.guid = guid;
		}

		public string id { get; private set; }
		public string login { get; private set; }
		public string guid { get; private set; }
		public string ownerGuid { get; set; }
		public CDate crDate { get; set; }
		public ClientProperties properties { get; set; }
		public ClientPreferences preferences { get; set; }
		public Domains domains { get; set; }
		public IpPool ip_pool { get; set; }
	}

	public class ClientProperties
	{
		public Password password { get; set; }
		public Status status { get; set; }
	}

	public class ClientPreferences
	{
		public PInfo[] pinfo { get; set; }
	}

	/// <summary>
	/// name is written as an attribute, and Value, picked out by its name alone, as the element's
	/// text, giving a pinfo element with a name attribute and the value inside.
	/// </summary>
	public class PInfo
	{
		public PInfo(PInfoName name, string value)
		{
			this.name = name;
			Value = value;
		}

		public PInfoName name { get; private set; }
		public string Value { get; private set; }
	}

	/// <summary>
	/// type becomes an attribute and the password itself becomes the text of the password element.
	/// </summary>
	public class Password
	{
		public Password(string password)
		{
			Value = password;
		}

		public PasswordTypeEntity type { get; set; }
		public string Value { get; private set; }
	}

	public class Status
	{
		public DumpObject enabled { get; set; }
		public DisabledBy[] disabledBy { get; set; }
	}

	public class DisabledBy
	{
		public DisabledByNameEntity name { get; set; }
	}

	public class IpPool
	{
		public Ip[] ip { get; set; }
	}

	public class Ip
	{
		public IpTypeEntity ipType { get; set; }
		public CIpAddress ipAddress { get; set; }
	}

	/// <summary>
	/// The parameterless constructor leaves id and type null, so such a template is written without
	/// id and type attributes; a type that is set is boxed as its enum and written as text.
	/// </summary>
	public class Template
	{
		public Template() { }

		public Template(string id, TemplateType type)
		{
			this.id = id;
			this.type = type;
		}

		public string id { get; private set; }
		public TemplateType? type { get; private set; }
		public string name { get; set; }
		public string guid { get; set; }
		public string ownerGuid { get; set; }
		public CBoolean isAddon { get; set; }
		/// <summary>
		/// Each TemplateItem becomes a template-item element with a name attribute and its Value as
		/// text.
		/// </summary>
		public List<TemplateItem> templateItem { get; set; }
		public LogRotation logrotation { get; set; }
		public IpPool ip_pool { get; set; }
	}

	public class TemplateItem
	{
		public TemplateItem(string value)
		{
			Value = value;
		}

		public TemplateItemNameEntity name { get; set; }
		public string Value { get; private set; }
	}

	public class LogRotation
	{
		/// <summary>
		/// A plain string, written as the attribute max-number-of-logfiles.
		/// </summary>
		public string maxNumberOfLogfiles { get; set; }
		public CBoolean compress { get; set; }
		public CBoolean enabled { get; set; }
		public LogrotationPeriod logrotationPeriod { get; set; }
	}

	public class LogrotationPeriod
	{
		public LogrotationPeriodTypeEntity period { get; set; }
	}

	public class Subscription
	{
		public CBoolean locked { get; set; }
		public List<Plan> plan { get; set; }
	}

	public class Plan
	{
		public Plan(string id, string guid)
		{
			this.id = id;
			this.guid = guid;
		}

		public string id { get; private set; }
		public string guid { get; private set; }
		/// <summary>
		/// Written as is-addon, the same attribute name that Template.isAddon gives, since both the
		/// camel-case split and the underscore end up as a hyphen.
		/// </summary>
		public CBoolean is_addon { get; set; }
	}

	public class Domains
	{
		public Domain[] domain { get; set; }
	}

	/// <summary>
	/// RegistryDomainObjectPath registers it as domains plus name under its owner; its databases,
	/// subdomains and hosting register below it.
	/// </summary>
	public class Site
	{
		public Site(string id, string name, string asciiName, string guid)
		{
			this.id = id;
			this.name = name;
			this.asciiName = asciiName;
			this.guid = guid;
		}

		public string id { get; private set; }
		public string name { get; private set; }
		public string asciiName { get; private set; }
		public string guid { get; private set; }
		public string ownerGuid { get; set; }
		public CBoolean www { get; set; }
		public CDate crDate { get; set; }
		public DomainProperties properties { get; set; }
		public DomainPreferences preferences { get; set; }
		public Databases databases { get; set; }
		/// <summary>
		/// Domain redeclares this member, and the serializer keeps only this base declaration.
		/// Because the serializer walks the runtime type of the value, a DomainPhosting's sites and
		/// ftpusers are still written. The next member, shostingObject, is typed object, so its
		/// element is named after the value's class: a Forwarding value gives a forwarding element.
		/// </summary>
		public Phosting phosting { get; set; }
		/// <summary>
		/// Hosting other than physical, e.g. Types.Forwarding.
		/// </summary>
		public object shostingObject { get; set; }
		public MailLists maillists { get; set; }
		public Mailsystem mailsystem { get; set; }
		public OdbcDsn[] odbcDsn { get; set; }
	}

	/// <summary>
	/// A subscription's main domain: a site with the subscription's owner, limits and hosting.
	/// </summary>
	public class Domain : Site
	{
		/// <summary>
		/// A private field rather than a public property, so the owner is not written to the XML.
		/// </summary>
		private readonly IDomainOwner m_owner;

		public Domain(string id, string name, string asciiName, string guid, IDomainOwner owner)
			: base(id, name, asciiName, guid)
		{
			m_owner = owner;
		}

		public string vendor_guid { get; set; }
		public DomainLimitsAndPermissions limitsAndPermissions { get; set; }

		/// <summary>
		/// Only a DomainPhosting should be stored in a Domain. The getter casts the base member, so
		/// a plain Phosting set through a Site reference makes it throw InvalidCastException.
		/// </summary>
		public new DomainPhosting phosting
		{
			get { return (DomainPhosting)base.phosting; }
			set { base.phosting = value; }
		}
	}

	public class DomainProperties
	{
		/// <summary>
		/// One ip element per address, each with the ip-type and ip-address of its Ip.
		/// </summary>
		public List<Ip> ip { get; set; }
		public Status status { get; set; }
		public Status webspaceStatus { get; set; }
		public DnsZone dnsZone { get; set; }
	}

	public class DomainPreferences
	{
		public EmptyTypeEntity defaultDomain { get; set; }
		public Subscription subscription { get; set; }
		public DomainAlias[] domainAlias { get; set; }
	}

	public class DomainAlias
	{
		public string name { get; set; }
		public Status status { get; set; }
		public CBoolean web { get; set; }
		public CBoolean dns { get; set; }
		public CBoolean mail { get; set; }
	}

	public class DomainLimitsAndPermissions
	{
		public Limit[] limit { get; set; }
		public Permission[] permission { get; set; }
	}

	public class Limit
	{
		public Limit(LimitName name, string value)
		{
			this.name = name;
			Value = value;
		}

		public LimitName name { get; private set; }
		public string Value { get; private set; }
	}

	/// <summary>
	/// Lower-case value is not the Value member, so it is written as an attribute named value
	/// rather than as text; DnsZoneParam and MimeType work the same way.
	/// </summary>
	public class Permission
	{
		public PermissionNameEntity name { get; set; }
		public PermissionValueEntity value { get; set; }
	}

	public class DnsZone
	{
		public CEmail email { get; set; }
		public Status status { get; set; }
		public DnsZoneTypeEntity type { get; set; }
		/// <summary>
		/// Written as serial-format.
		/// </summary>
		public DnsZoneSertialFormatEntity serialFormat { get; set; }
		public List<DnsZoneParam> dnsZoneParam { get; set; }
		public List<DnsRec> dnsrec { get; set; }
	}

	public class DnsZoneParam
	{
		public DnsZoneParamNameEntity name { get; set; }
		public DnsZoneParamUnitEntity unit { get; set; }
		public string value { get; set; }
	}

	public class DnsRec
	{
		/// <summary>
		/// All members are text, so a record is an empty dnsrec element carrying type, src, dst and
		/// opt attributes.
		/// </summary>
		public DnsRecTypeEntity type { get; set; }
		public string src { get; set; }
		public string dst { get; set; }
		/// <summary>
		/// The preference of an MX record.
		/// </summary>
		public string opt { get; set; }
	}

	public class Databases
	{
		public Database[] database { get; set; }
	}

	/// <summary>
	/// RegistryDatabaseObjectPath registers it under its site; with empty name and folder
	/// arguments, the folder is databases plus this name.
	/// </summary>
	public class Database
	{
		public Database(string name)
		{
			this.name = name;
		}

		public string name { get; private set; }
		public DatabaseTypeEntity type { get; set; }
		public DbServer dbServer { get; set; }
		public List<DbUser> dbuser { get; set; }
		public Content content { get; set; }
	}

	public class DbServer
	{
		public DatabaseTypeEntity type { get; set; }
		public string host { get; set; }
		public string port { get; set; }
	}

	public class DbUser
	{
		public string name { get; set; }
		public Password password { get; set; }
	}

	/// <summary>
	/// The constructor starts with an empty cid list. The object itself is not null, so a Content
	/// with no archives is still written, as an empty content element.
	/// </summary>
	public class Content
	{
		public Content()
		{
			cid = new List<Cid>();
		}

		public List<Cid> cid { get; set; }
	}

	/// <summary>
	/// A content archive of the dump.
	/// </summary>
	public class Cid
	{
		public CidTypeEntity type { get; set; }
		/// <summary>
		/// The member name gives content-file elements, one per file, each with a size attribute
		/// and its Value as text.
		/// </summary>
		public List<ContentFile> ContentFile { get; set; }
	}

	public class ContentFile
	{
		public CLong size { get; set; }
		/// <summary>
		/// Path of the file, relative to the folder registered for the site.
		/// </summary>
		public string Value { get; set; }
	}

	/// <summary>
	/// RegistryPhostingObjectPath registers it at its site's folder, or at a sub-folder of it when
	/// one is given; an empty folder argument gives the site's own folder.
	/// </summary>
	public class Phosting
	{
		public string wwwRoot { get; set; }
		public CBoolean https { get; set; }
		public CBoolean errdocs { get; set; }
		public WebstatValueEntity webstat { get; set; }
		public PhostingPreferences preferences { get; set; }
		public PhostingLimitsAndPermissions limitsAndPermissions { get; set; }
		public MimeTypes mimetypes { get; set; }
		public Subdomains subdomains { get; set; }
		public Content content { get; set; }
	}

	public class DomainPhosting : Phosting
	{
		public Sites sites { get; set; }
		public FtpUsers ftpusers { get; set; }
	}

	public class PhostingPreferences
	{
		public SysUser sysuser { get; set; }
		/// <summary>
		/// Written as iis-app-pool. The element name comes from the member name, not the generic
		/// type, because the member is not typed object.
		/// </summary>
		public EmbeddedValue<IisApplicationPool> iisAppPool { get; set; }
		public SharedSsl[] sharedSsl { get; set; }
		public PDir[] pdir { get; set; }
	}

	public class PhostingLimitsAndPermissions
	{
		public Scripting scripting { get; set; }
	}

	public class Scripting
	{
		public CBoolean asp { get; set; }
		/// <summary>
		/// asp_dot_net and managed_runtime_version become asp-dot-net and managed-runtime-version.
		/// </summary>
		public CBoolean asp_dot_net { get; set; }
		public string managed_runtime_version { get; set; }
		public CBoolean php { get; set; }
		public PhpHandlerTypeEntity php_handler_type { get; set; }
		public string php_version { get; set; }
		public CBoolean cgi { get; set; }
		public CBoolean perl { get; set; }
		public CBoolean python { get; set; }
		public CBoolean coldfusion { get; set; }
		public CBoolean ssi_html { get; set; }
		public CBoolean miva { get; set; }
		public string write_modify { get; set; }
	}

	public class SysUser
	{
		public string name { get; set; }
		public Password password { get; set; }
		public string home { get; set; }
		/// <summary>
		/// The scheduled tasks, base64 of their XML.
		/// </summary>
		public string cron { get; set; }
	}

	public class SharedSsl
	{
		public CBoolean requireSsl { get; set; }
		public SharedSslTargetTypeEntity target { get; set; }
		public string virtualDirectoryName { get; set; }
	}

	public class PDir
	{
		public string name { get; set; }
		public PdUser[] pduser { get; set; }
	}

	public class PdUser
	{
		public string name { get; set; }
		public Password password { get; set; }
	}

	public class MimeTypes
	{
		public MimeType[] mimetype { get; set; }
	}

	public class MimeType
	{
		public string ext { get; set; }
		public string value { get; set; }
	}

	public class Subdomains
	{
		public Subdomain[] subdomain { get; set; }
	}

	/// <summary>
	/// RegistrySubdomainObjectPath registers it as subdomains plus name under its site; an empty
	/// name argument uses this name.
	/// </summary>
	public class Subdomain
	{
		public Subdomain(string name, string id)
		{
			this.name = name;
			this.id = id;
		}

		public string name { get; private set; }
		public string id { get; private set; }
		public SubdomainHostingTypeEntity hostingType { get; set; }
		public string wwwRoot { get; set; }
		public Scripting scripting { get; set; }
		public MimeTypes mimetypes { get; set; }
	}

	public class Sites
	{
		public Site[] site { get; set; }
	}

	public class FtpUsers
	{
		public FtpUser[] ftpuser { get; set; }
	}

	public class FtpUser
	{
		public string name { get; set; }
		public SysUser sysuser { get; set; }
		public FtpUserPermissionEntity[] permission { get; set; }
	}

	public class OdbcDsn
	{
		public string name { get; set; }
		public string driver { get; set; }
		public string connectionString { get; set; }
	}

	public class Mailsystem
	{
		public Status status { get; set; }
		/// <summary>
		/// The address that receives mail sent to names the domain does not have.
		/// </summary>
		public string catchAll { get; set; }
		public Mailname[] mailname { get; set; }
	}

	public class Mailname
	{
		public string name { get; set; }
		public Password password { get; set; }
		public Mailbox mailbox { get; set; }
		/// <summary>
		/// Each address is text, so it becomes a forwarding element holding the address; null
		/// entries are skipped.
		/// </summary>
		public string[] forwarding { get; set; }
		public Autoresponder autoresponder { get; set; }
	}

	public class Mailbox
	{
		public CBoolean enabled { get; set; }
		/// <summary>
		/// Bytes; -1 is no limit.
		/// </summary>
		public CLong quota { get; set; }
	}

	public class Autoresponder
	{
		/// <summary>
		/// Value is the only member, so the autoresponder element holds just this text.
		/// </summary>
		public string Value { get; set; }
	}

	public class MailLists
	{
		public Status status { get; set; }
		public MailList[] maillist { get; set; }
	}

	/// <summary>
	/// An address whose mail goes to every recipient.
	/// </summary>
	public class MailList
	{
		public string name { get; set; }
		/// <summary>
		/// One recipient element per address, in array order.
		/// </summary>
		public string[] recipient { get; set; }
	}
}
