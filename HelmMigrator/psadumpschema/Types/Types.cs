/*
 * Wraps each value of the dump in a typed holder that yields exactly one text form. SimpleValue
 * gives every holder a Text, and ToString returns it, so a value prints the same wherever a string
 * is expected. SimpleValue<T> keeps the value and formats it with the invariant culture;
 * subclasses either keep that formatting or replace it for booleans, dates and IP kinds. The small
 * enums fix the words a field may take, and each *Entity class carries one such word, written as
 * the enum member's name. EmbeddedValue<T> and the plain classes hold structured values rather
 * than text.
 */
using System;
using System.Globalization;

namespace psadumpschema.Types
{
	/// <summary>
	/// A value the dump writes as text: an attribute, or the content of its element.
	/// </summary>
	public abstract class SimpleValue
	{
		/// <summary>
		/// Each subclass supplies the text form, and ToString below returns it, so concatenating or
		/// formatting a holder shows the same text the dump gets.
		/// </summary>
		public abstract string Text { get; }

		public override string ToString()
		{
			return Text;
		}
	}

	public class SimpleValue<T> : SimpleValue
	{
		/// <summary>
		/// Value's setter is private and only this constructor assigns it, so the held value cannot
		/// be replaced after construction.
		/// </summary>
		public SimpleValue(T v)
		{
			Value = v;
		}

		public T Value { get; private set; }

		public override string Text
		{
			// T is unconstrained, so the value is boxed and passed to Convert.ToString with the
			// invariant culture, which keeps the machine's locale out of the text. A CLong of -42
			// gives "-42", an enum gives its member name (CidType.mssql gives "mssql"), and a null
			// string gives an empty string.
			get { return Convert.ToString(Value, CultureInfo.InvariantCulture); }
		}
	}

	public class CBoolean : SimpleValue<bool>
	{
		public CBoolean(bool v) : base(v) { }
		/// <summary>
		/// Convert.ToString of a bool would give "True" or "False"; this override writes lower case
		/// instead.
		/// </summary>
		public override string Text { get { return Value ? "true" : "false"; } }
	}

	public class CDate : SimpleValue<DateTime>
	{
		public CDate(DateTime v) : base(v) { }
		/// <summary>
		/// Only the date part is written, as four-digit year, month and day with the invariant
		/// calendar whatever the thread culture; the time of day and DateTimeKind are dropped.
		/// </summary>
		public override string Text { get { return Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); } }
	}

	/// <summary>
	/// CLong keeps the inherited invariant formatting. CEmail, CIpAddress and PhpHandlerTypeEntity
	/// write their string exactly as given, and only their types tell the fields apart.
	/// </summary>
	public class CLong : SimpleValue<long> { public CLong(long v) : base(v) { } }
	public class CEmail : SimpleValue<string> { public CEmail(string v) : base(v) { } }
	public class CIpAddress : SimpleValue<string> { public CIpAddress(string v) : base(v) { } }
	public class PhpHandlerTypeEntity : SimpleValue<string> { public PhpHandlerTypeEntity(string v) : base(v) { } }

	/// <summary>
	/// An element that says something by being there.
	/// </summary>
	public class EmptyTypeEntity { }
	public class DumpObject { }

	/// <summary>
	/// Writes the members of its value inside the element that holds it.
	/// </summary>
	public class EmbeddedValue<T>
	{
		/// <summary>
		/// It does not derive from SimpleValue, so it has no Text. Its Value, like SimpleValue's,
		/// is assigned only here.
		/// </summary>
		public EmbeddedValue(T v)
		{
			Value = v;
		}

		public T Value { get; private set; }
	}

	public class Forwarding
	{
		public string url { get; set; }
	}

	public class IisApplicationPool
	{
		public CBoolean TurnedOn { get; set; }
		public IisAppPoolCpuUsageMonitoring CpuUsageMonitoring { get; set; }
	}

	public class IisAppPoolCpuUsageMonitoring
	{
		public CBoolean State { get; set; }
		/// <summary>
		/// State is a CBoolean and so is written as lower-case true or false, while Value is a
		/// plain int.
		/// </summary>
		public int Value { get; set; }
	}

	/// <summary>
	/// The enums from here on each list the words one field accepts. Written through their *Entity
	/// classes they come out as member names with case kept, so PermissionValue gives "False" and
	/// "True", and CidType mixes PlainCid with mysql.
	/// </summary>
	public enum CidType { PlainCid, ShareableCid, custom, dataContentVDir, mysql, mssql }
	public enum DatabaseType { mysql, mssql }
	public enum DisabledByName { SubscriptionSuspendedByAdmin }
	public enum DnsRecType { A, CNAME, MX, NS, TXT }
	public enum DnsZoneParamName { ttl, refresh, retry, expire, minimum }
	public enum DnsZoneParamUnit { sec }
	public enum DnsZoneSertialFormat { unixtimestamp }
	public enum DnsZoneType { master }
	public enum FtpUserPermission { read, write }
	/// <summary>
	/// IP_SHARED and IP_DEDICATED are other names of the same two kinds.
	/// </summary>
	public enum IpType { shared, exclusive, IP_SHARED = shared, IP_DEDICATED = exclusive }
	public enum LogrotationPeriodType { day }
	public enum OnOffStatusType { on }
	public enum OsDescription { WINNT }
	public enum PasswordType { PT_Plain }
	public enum PermissionValue { False, True }
	public enum SharedSslTargetType { NamedVirtualDirectory }
	public enum SubdomainHostingType { Standard }
	public enum TemplateType { domain }
	public enum WebstatValue { NotInstalled, awstats, Smart }

	/// <summary>
	/// Each entity class only fixes T; its text is the member name produced by
	/// SimpleValue&lt;T&gt;.Text.
	/// </summary>
	public class CidTypeEntity : SimpleValue<CidType> { public CidTypeEntity(CidType v) : base(v) { } }
	public class DatabaseTypeEntity : SimpleValue<DatabaseType> { public DatabaseTypeEntity(DatabaseType v) : base(v) { } }
	public class DisabledByNameEntity : SimpleValue<DisabledByName> { public DisabledByNameEntity(DisabledByName v) : base(v) { } }
	public class DnsRecTypeEntity : SimpleValue<DnsRecType> { public DnsRecTypeEntity(DnsRecType v) : base(v) { } }
	public class DnsZoneParamNameEntity : SimpleValue<DnsZoneParamName> { public DnsZoneParamNameEntity(DnsZoneParamName v) : base(v) { } }
	public class DnsZoneParamUnitEntity : SimpleValue<DnsZoneParamUnit> { public DnsZoneParamUnitEntity(DnsZoneParamUnit v) : base(v) { } }
	public class DnsZoneSertialFormatEntity : SimpleValue<DnsZoneSertialFormat> { public DnsZoneSertialFormatEntity(DnsZoneSertialFormat v) : base(v) { } }
	public class DnsZoneTypeEntity : SimpleValue<DnsZoneType> { public DnsZoneTypeEntity(DnsZoneType v) : base(v) { } }
	public class FtpUserPermissionEntity : SimpleValue<FtpUserPermission> { public FtpUserPermissionEntity(FtpUserPermission v) : base(v) { } }
	public class LogrotationPeriodTypeEntity : SimpleValue<LogrotationPeriodType> { public LogrotationPeriodTypeEntity(LogrotationPeriodType v) : base(v) { } }
	public class OnOffStatusTypeEntity : SimpleValue<OnOffStatusType> { public OnOffStatusTypeEntity(OnOffStatusType v) : base(v) { } }
	public class OsDescriptionEntity : SimpleValue<OsDescription> { public OsDescriptionEntity(OsDescription v) : base(v) { } }
	public class PasswordTypeEntity : SimpleValue<PasswordType> { public PasswordTypeEntity(PasswordType v) : base(v) { } }
	public class PermissionNameEntity : SimpleValue<PermissionName> { public PermissionNameEntity(PermissionName v) : base(v) { } }
	public class PermissionValueEntity : SimpleValue<PermissionValue> { public PermissionValueEntity(PermissionValue v) : base(v) { } }
	public class SharedSslTargetTypeEntity : SimpleValue<SharedSslTargetType> { public SharedSslTargetTypeEntity(SharedSslTargetType v) : base(v) { } }
	public class SubdomainHostingTypeEntity : SimpleValue<SubdomainHostingType> { public SubdomainHostingTypeEntity(SubdomainHostingType v) : base(v) { } }
	public class TemplateItemNameEntity : SimpleValue<TemplateItemName> { public TemplateItemNameEntity(TemplateItemName v) : base(v) { } }
	public class WebstatValueEntity : SimpleValue<WebstatValue> { public WebstatValueEntity(WebstatValue v) : base(v) { } }

	public class IpTypeEntity : SimpleValue<IpType>
	{
		public IpTypeEntity(IpType v) : base(v) { }
		/// <summary>
		/// Each IpType value has two member names, and an enum's ToString does not guarantee which
		/// alias it returns, so the text is chosen explicitly. shared and IP_SHARED both give
		/// "shared". Every other value, including exclusive, IP_DEDICATED or an undefined number
		/// such as (IpType)5, gives "exclusive".
		/// </summary>
		public override string Text { get { return Value == IpType.shared ? "shared" : "exclusive"; } }
	}
}
