using System;
using System.Collections.Generic;
using ADODB;

namespace Helm3
{
    /// <summary>
    /// Mailbox Redirect Address
    /// </summary>
    public class CMRA
    {
        /// <summary>
        /// Gets MRA ID.
        /// </summary>
        public Int32 Id
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets ID of the domain owning this MRA.
        /// </summary>
        public Int32 DomainId
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets user name part of the MRA address.
        /// </summary>
        public String UserName
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets MRA redirect address (URL).
        /// </summary>
        public String ForwardsTo
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets MRA catch all state.
        /// </summary>
        public Boolean CatchAll { get; private set; }

        /// <summary>
        /// Searches for all Mailbox redirect addresses assigned to the specified domain.
        /// </summary>
        /// <param name="domainId">Domain ID.</param>
        public static IList<CMRA> SearchByDomain(Int32 domainId)
        {
            // Only the domain filter is set; the MRA ID, user name and package arguments are left
            // open.
            return DoSearch(Utils.InvalidId, domainId, Utils.NullString, Utils.InvalidId);
        }


        private static IList<CMRA> DoSearch(Int32 mraId, Int32 domainId, String mraUserName, Int32 packageId)
        {
            // The argument order must match SearchMRAEx: MRA ID, domain ID, user name, package ID.
            Object[] args = new Object[] { mraId, domainId, mraUserName, packageId };
            return Utils.LoadObjects<CMRA>("HELM.CMRA", "SearchMRAEx", args,
                delegate(Recordset rs) {
                    // All columns are required to be non-null, including ForwardsTo, which holds
                    // the redirect target.
                    return new CMRA {
                        Id = (Int32)Utils.GetNonNullRsField(rs, "MRAId"),
                        DomainId = (Int32)Utils.GetNonNullRsField(rs, "DomainId"),
                        UserName = (String)Utils.GetNonNullRsField(rs, "MRAUserName"),
                        ForwardsTo = (String)Utils.GetNonNullRsField(rs, "ForwardsTo"),
                        CatchAll = (Boolean)Utils.GetNonNullRsField(rs, "CatchAll")
                    };
                }
            );
        }
    }
}
