/*
 * Adds a mailbox quota to the mail services that CService finds. MailboxQuotaInBytes asks a
 * per-interface provider, chosen lazily from a static table and cached per instance, which reads
 * the service property holding the maximum mailbox size and multiplies it into bytes. Interfaces
 * missing from the table, and entries without a property name, give -1.
 */
using System;
using System.Collections.Generic;

namespace Helm3
{
    /// <summary>
    /// Represents a Helm service that provides mail hosting capabilities.
    /// </summary>
    internal class CMailService : CService
    {
        /// <summary>
        /// Gets maximum allowed size of a user's mailbox. Size is in bytes. Zero means no limit.
        /// </summary>
        public Int64 MailboxQuotaInBytes { get { return Provider.GetMailboxQuota(this); } }

        /// <summary>
        /// Hides the base search so callers get a CMailService already filtered to
        /// ServiceType.Mail, or null when the domain has none.
        /// </summary>
        public new static CMailService SearchDomainService(Int32 domainId)
        {
            return CService.SearchDomainService<CMailService>(domainId, ServiceType.Mail);
        }

        public static IList<CMailService> SearchServerServices(Int32 serverId)
        {
            return SearchByServer<CMailService>(serverId, ServiceType.Mail);
        }

        private MailPropertiesProvider _provider;
        /// <summary>
        /// Each entry pairs a property name with its factor to bytes: a MailEnable value of 500 KB
        /// gives 500 × 1024 = 512000, and a SmarterMail2 value of 100 MB gives 104857600.
        /// </summary>
        private static readonly Dictionary<Interface, MailPropertiesProvider> PropertiesProviders = new Dictionary<Interface, MailPropertiesProvider>
        {
            { Interface.MailEnable, new MailPropertiesProvider("MaxMailboxSizeInKB", 1024) },
            { Interface.SmarterMail2, new MailPropertiesProvider("MaxMailboxSizeInMB", 1048576) },
            { Interface.MerakMail4, new MailPropertiesProvider(null, 0) },
            { Interface.IMail6, new MailPropertiesProvider("MaxMailboxSizeInMB", 1048576) },
            { Interface.hMailServer, new MailPropertiesProvider("MaxMailboxSizeInMB", 1048576) },
            { Interface.MDaemonMail, new MailPropertiesProvider("MaxMailboxSizeInMB", 1048576) }
        };
        private MailPropertiesProvider Provider 
        { 
            get 
            {
                // The lookup runs once per instance; the shared provider objects hold only their
                // name and factor, so every service with the same interface can reuse one.
                if (_provider == null) 
                {
                    if (PropertiesProviders.ContainsKey(Interface))
                    {
                        _provider = PropertiesProviders[Interface];
                    }
                    else
                    {
                        _provider = new MailPropertiesProvider(null, 0);
                    }
                }
                return _provider;
            }
        }

        private class MailPropertiesProvider
        {
            private String MaxMailboxSizePropertyName { get; set; }
            private Int64 MaxMailboxSizeMultiplier { get; set; }

            public MailPropertiesProvider(String maxMailboxSizePropertyName, Int64 maxMailboxSizeMultiplier)
            {
                MaxMailboxSizePropertyName = maxMailboxSizePropertyName;
                MaxMailboxSizeMultiplier = maxMailboxSizeMultiplier;
            }

            public Int64 GetMailboxQuota(CMailService mailService)
            {
                if (mailService != null && !String.IsNullOrEmpty(MaxMailboxSizePropertyName))
                {
                    String value = mailService.SearchProperty(MaxMailboxSizePropertyName, null, false);
                    UInt32 tempValue;
                    // UInt32 parsing rejects negative or non-numeric text, and the Int64 product
                    // cannot overflow, since even UInt32.MaxValue × 1048576 fits.
                    if (!String.IsNullOrEmpty(value) && UInt32.TryParse(value, out tempValue))
                    {
                        return MaxMailboxSizeMultiplier * tempValue;
                    }
                }
                return -1;
            }
        }
    }
}
