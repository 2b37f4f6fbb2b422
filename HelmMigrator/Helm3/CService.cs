using System;
using System.Collections.Generic;
using ADODB;

namespace Helm3
{
    /// <summary>
    /// Describes a "service" - a minimal managed unit, e.g.:
    /// MSSQL SA account with pass "bla", port 1433, running on machine "aaa", and sits in the service set "bbb".
    /// </summary>
    internal class CService
    {
        /// <summary>
        /// Gets service ID.
        /// </summary>
        public Int32 Id
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets service name (?).
        /// </summary>
        public String Name
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets service type.
        /// </summary>
        public ServiceType Type
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets service type name.
        /// </summary>
        public String TypeName
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the Clsid of COM class implementing this service.
        /// </summary>
        public String InterfaceClsid
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets ID of the HW/SW (Interface) where this service is installed.
        /// </summary>
        public Interface Interface
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets full name of the hardware/software (Interface) where this service is installed...
        /// </summary>
        public String InterfaceName
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets service priority (?).
        /// </summary>
        public Int32 Priority
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets ID of the service set this service belongs to.
        /// </summary>
        public Int32 ServiceSetId
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets ID of the server this service is installed on.
        /// </summary>
        public Int32 ServerId
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets NetBios name of the server this service is installed on.
        /// </summary>
        public String ServerNetBiosName
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets IP Addres of the server this service is installed on.
        /// </summary>
        public String ServerIpAddress
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets maximum number of domains this service can manage.
        /// </summary>
        public Int32 MaxDomains
        {
            get;
            private set;
        }
        
        /// <summary>
        /// Gets Web root directory.
        /// </summary>
        public String RootWebDirectory
        {
            // Each property getter makes a COM call through SearchProperty on every access;
            // nothing is cached.
            get { return SearchProperty("RootWebDirectory", "C:\\Domains", false); }
        }

        /// <summary>
        /// Gets FTP root directory.
        /// </summary>
        public String RootFTPDirectory
        {
            get { return SearchProperty("RootFTPDirectory", "C:\\Domains", false); }
        }

        /// <summary>
        /// Gets user name for SQL database.
        /// </summary>
        public String DBUser
        {
            get { return SearchProperty("DBLogInUser", "sa", false); }
        }

        /// <summary>
        /// Gets user password for SQL database.
        /// </summary>
        public String DBPassword
        {
            // Only the password is requested with decrypt set to true; the stored value is assumed
            // to be encrypted.
            get { return SearchProperty("DBLogInPassword", "password", true); }
        }

        /// <summary>
        /// Gets IP address of the SQL database.
        /// </summary>
        public String DBServerIP
        {
            // An empty default is returned when no DBServerIP property exists.
            get { return SearchProperty("DBServerIP", "", false); }
        }

        /// <summary>
        /// Gets database port.
        /// </summary>
        public String DBServerPort
        {
            get { return SearchProperty("DBServerPort", "", false); }
        }

        /// <summary>
        /// Gets DNS refresh interval.
        /// </summary>
        public Int32 DNSRefreshInterval
        {
            // Int32.Parse throws if the stored property value is not an integer; 3600 is used only
            // when the property is absent.
            get { return Int32.Parse(SearchProperty("DNSRefreshInterval", "3600", false)); }
        }

        /// <summary>
        /// Gets DNS retry delay.
        /// </summary>
        public Int32 DNSRetryDelay
        {
            get { return Int32.Parse(SearchProperty("DNSRetryDelay", "900", false)); }
        }

        /// <summary>
        /// Gets DNS expire limit.
        /// </summary>
        public Int32 DNSExpireLimit
        {
            get { return Int32.Parse(SearchProperty("DNSExpireLimit", "604800", false)); }
        }

        /// <summary>
        /// Gets DNS minimum TTL.
        /// </summary>
        public Int32 DNSMinTTL
        {
            get { return Int32.Parse(SearchProperty("DNSMinTTL", "14400", false)); }
        }

        /// <summary>
        /// Gets DNS responsible party email.
        /// </summary>
        public String DNSResponsibleParty
        {
            // With a null default, the result is null when the property is missing.
            get { return SearchProperty("DNSResponsibleParty", null, false); }
        }

        /// <summary>
        /// Gets DNS name server records.
        /// </summary>
        public IList<String> DNSNameServerRecords
        {
            // Returns every value stored under this name, for example one entry per name server
            // record.
            get { return SearchProperties("DNSNameServerRecord"); }
        }

        /// <summary>
        /// Gets SSL domain name.
        /// </summary>
        public String SSLDomain
        {
            get { return SearchProperty("SSLDomain", null, false); }
        }

        /// <summary>
        /// Gets SSL folder name.
        /// </summary>
        public String SSLFolder
        {
            get { return SearchProperty("SSLFolder", "SSL", false); }
        }

        /// <summary>
        /// Gets web server IP address.
        /// </summary>
        public String WebServerIP
        {
            get { return SearchProperty("WebServerIP", null, false); }
        }

        public static CService SearchDomainService(Int32 domainId, ServiceType type)
        {
            return SearchDomainService<CService>(domainId, type);
        }

        /// <summary>
        /// Returns the first match or null when there is none; when several services match, only
        /// the first one is used.
        /// </summary>
        protected static T SearchDomainService<T>(Int32 domainId, ServiceType type) where T : CService, new()
        {
            IList<T> res = DoSearch<T>(Utils.InvalidId, Utils.InvalidId, domainId, (Int32)type);
            if (res.Count == 0) return null;
            return res[0];
        }

        /// <summary>
        /// Searches for services that are assigned to the specified domain.
        /// </summary>
        public static IList<CService> SearchByDomain(Int32 domainId)
        {
            return DoSearch(Utils.InvalidId, Utils.InvalidId, domainId, Utils.InvalidId);
        }

        public static IList<CService> SearchByDomain(Int32 domainId, ServiceType type)
        {
            return SearchByDomain<CService>(domainId, type);
        }

        protected static IList<T> SearchByDomain<T>(Int32 domainId, ServiceType type) where T : CService, new()
        {
            return DoSearch<T>(Utils.InvalidId, Utils.InvalidId, domainId, (Int32)type);
        }	        

        /// <summary>
        /// Searches for services that are installed on the specifed server.
        /// </summary>
        public static IList<CService> SearchByServer(Int32 serverId)
        {
            return DoSearch(Utils.InvalidId, serverId, Utils.InvalidId, Utils.InvalidId);
        }

        public static IList<CService> SearchByServer(Int32 serverId, ServiceType type)
        {
            return SearchByServer<CService>(serverId, type);
        }

        protected static IList<T> SearchByServer<T>(Int32 serverId, ServiceType type) where T : CService, new()
        {
            return DoSearch<T>(Utils.InvalidId, serverId, Utils.InvalidId, (Int32)type);
        }

        /// <summary>
        /// Searches for all services.
        /// </summary>
        public static IList<CService> Search()
        {
            return DoSearch(Utils.InvalidId, Utils.InvalidId, Utils.InvalidId, Utils.InvalidId);
        }


        /// <summary>
        /// Unlike SearchDomainService, this throws when no service matches or when more than one
        /// matches.
        /// </summary>
        public static CService GetByDomain(Int32 domainId, Int32 serviceSetId, ServiceType serviceTypeId)
        {
            // serviceTypeId is formatted through the enum's ToString, so the message shows its
            // name, e.g. "Mail for domain #5 (service set #2)".
            String info = String.Format("{0} for domain #{1} (service set #{2})", serviceTypeId, domainId, serviceSetId);
            return Utils.SingleElement(DoSearch(serviceSetId, Utils.InvalidId, domainId, (Int32)serviceTypeId),
                String.Format("Service {0} not found", info), String.Format("Multiple services {0} found", info));
        }

        /// <summary>
        /// Generic search procedure
        /// </summary>
        private static IList<CService> DoSearch(Int32 serviceSetId, Int32 serverId, Int32 domainId, Int32 typeId)
        {
            return DoSearch<CService>(serviceSetId, serverId, domainId, typeId);
        }

        /// <summary>
        /// The T constraint lets subclasses such as CMailService be built by the same loader.
        /// </summary>
        private static IList<T> DoSearch<T>(Int32 serviceSetId, Int32 serverId, Int32 domainId, Int32 typeId) where T : CService, new()
        {
            // Eight positional arguments for SearchEx; the slots that are used hold serviceSetId,
            // serverId, typeId and domainId, and the others stay InvalidId or NullString.
            Object[] args = new Object[] { Utils.InvalidId, serviceSetId, Utils.InvalidId, serverId, Utils.NullString, typeId, domainId, Utils.InvalidId };
            return Utils.LoadObjects<T>("HELM.CService", "SearchEx", args, ReadRow<T>);
        }

        /// <summary>
        /// Fields read with GetNonNullRsField must be present on every row; the name fields may be
        /// null.
        /// </summary>
        private static T ReadRow<T>(Recordset rs) where T : CService, new()
        {
            T ret = new T();
            ret.Id = (Int32)Utils.GetNonNullRsField(rs, "ServiceId");
            ret.Name = (String)Utils.GetRsField(rs, "ServiceName");
            ret.Type = (ServiceType)Utils.GetNonNullRsField(rs, "ServiceTypeId");
            ret.TypeName = (String)Utils.GetRsField(rs, "ServiceTypeName");
            ret.InterfaceClsid = (String)Utils.GetRsField(rs, "InterfaceCLSID");
            // InterfaceId is cast straight to the Interface enum, and CMailService uses that value
            // to pick its quota provider.
            ret.Interface = (Interface)Utils.GetNonNullRsField(rs, "InterfaceId");
            ret.InterfaceName = (String)Utils.GetRsField(rs, "InterfaceName");
			ret.Priority = (Int32)Utils.GetNonNullRsField(rs, "ServicePriority");
			ret.ServiceSetId = (Int32)Utils.GetNonNullRsField(rs, "ServiceSetId");
			ret.ServerId = (Int32)Utils.GetNonNullRsField(rs, "ServerId");
			ret.ServerNetBiosName = (String)Utils.GetRsField(rs, "ServerNetBiosName");
			ret.ServerIpAddress = (String)Utils.GetRsField(rs, "ServerIPAddress");
			ret.MaxDomains = (Int32)Utils.GetNonNullRsField(rs, "MaxDomains");

			return ret;
        }

        protected String SearchProperty(String propertyName, String defaultValue, Boolean decrypt)
        {
            // defaultValue is passed to SearchValueEx as the fallback value, and decrypt asks it
            // to decrypt the stored value.
            return (String)Utils.CallComObject("HELM.CServiceProperty", "SearchValueEx", 
                new Object[] { Id, propertyName, Utils.InvalidId, defaultValue, decrypt });
        }

        protected IList<String> SearchProperties(String propertyName)
        {
            // Utils.InvalidId in the third position leaves that filter open.
            Object[] args = new Object[] { Id, propertyName, Utils.InvalidId };
            return Utils.LoadObjects<String>("HELM.CServiceProperty", "SearchEx", args,
                delegate(Recordset rs) {
                    return (String)Utils.GetRsField(rs, "ServicePropertyValue");
                }
            );
        }
    }
}
