using System;
using System.Collections.Generic;
using ADODB;

namespace Helm3
{
    public class CMailAlias
    {
        /// <summary>
        /// Gets Mail alias id.
        /// </summary>
        public Int32 Id
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets mail alias domain id.
        /// </summary>
        public Int32 DomainId
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets alias user name.
        /// </summary>
        public String UserName
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets alias forwardings.
        /// </summary>
        public String ForwardsTo
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets alias catch all state.
        /// </summary>
        public Boolean CatchAll
        {
            get;
            private set;
        }

        /// <summary>
        /// Search mail alias by domain.
        /// </summary>
        /// <param name="domainId">Mail alias domain ID.</param>
        public static IList<CMailAlias> SearchByDomain(Int32 domainId)
        {
            // Only the domain filter is set; InvalidId and NullString leave the alias ID, alias
            // name and package filters open.
            return DoSearch(Utils.InvalidId, domainId, Utils.NullString, Utils.InvalidId);
        }

        private static IList<CMailAlias> DoSearch(Int32 mailAliasId, Int32 domainId, String aliasName, Int32 packageId)
        {
            // The argument order must match SearchMailAliasEx: alias ID, domain ID, alias name,
            // package ID.
            Object[] args = new Object[] { mailAliasId, domainId, aliasName, packageId };
            return Utils.LoadObjects<CMailAlias>("HELM.CMailAlias", "SearchMailAliasEx", args,
                delegate(Recordset rs) {
                    // Every column here is read with GetNonNullRsField, so ForwardsTo is expected
                    // to be present for every alias row.
                    return new CMailAlias {
                        Id = (Int32)Utils.GetNonNullRsField(rs, "MailAliasId"),
                        DomainId = (Int32)Utils.GetNonNullRsField(rs, "DomainId"),
                        UserName = (String)Utils.GetNonNullRsField(rs, "AliasUserName"),
                        ForwardsTo = (String)Utils.GetNonNullRsField(rs, "ForwardsTo"),
                        CatchAll = (Boolean)Utils.GetNonNullRsField(rs, "CatchAll")
                    };
                }
            );
        }
    }
}
