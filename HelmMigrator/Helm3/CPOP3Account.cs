using System;
using System.Collections.Generic;
using ADODB;

namespace Helm3
{
    public class CPOP3Account
    {
        /// <summary>
        /// Gets POP3 account ID.
        /// </summary>
        public Int32 Id
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets POP3 account domain ID.
        /// </summary>
        public Int32 DomainId 
        { 
            get; 
            private set; 
        }

        /// <summary>
        /// Gets user name.
        /// </summary>
        public String UserName 
        { 
            get; 
            private set; 
        }

        /// <summary>
        /// Gets account password.
        /// </summary>
        public String Password 
        { 
            get; 
            private set; 
        }

        /// <summary>
        /// Gets account forwardings.
        /// </summary>
        public String ForwardsTo 
        { 
            get; 
            private set; 
        }

        /// <summary>
        /// Gets whether post-mortem message state is enabled.
        /// </summary>
        public Boolean VacationMsgEnabled 
        { 
            get; 
            private set; 
        }

        /// <summary>
        /// Gets post-mortem message (if vacation is enabled).
        /// </summary>
        public String VacationMsg 
        { 
            get; 
            private set; 
        }

        /// <summary>
        /// Gets catch all state.
        /// </summary>
        public Boolean CatchAll
        {
            get;
            private set;
        }

        /// <summary>
        /// Searches for POP3 accounts in the specified domains.
        /// </summary>
        /// <param name="domainId">Domain ID.</param>
        public static IList<CPOP3Account> SearchByDomain(Int32 domainId)
        {
            return DoSearch(Utils.InvalidId, domainId, Utils.NullString, Utils.InvalidId);
        }

        private static IList<CPOP3Account> DoSearch(Int32 pop3AccountId, Int32 domainId, String pop3UserName, Int32 packageId)
        {
            Object[] args = new Object[] { pop3AccountId, domainId, pop3UserName, packageId };
            return Utils.LoadObjects<CPOP3Account>("HELM.CPOP3Account", "SearchPOP3AccountEx", args,
                delegate(Recordset rs) {
                    return new CPOP3Account {
                        Id = (Int32)Utils.GetNonNullRsField(rs, "Pop3AccountId"),
                        DomainId = (Int32)Utils.GetNonNullRsField(rs, "DomainId"),
                        UserName = (String)Utils.GetNonNullRsField(rs, "POP3UserName"),
                        Password = Utils.DecryptPassword((String)Utils.GetRsField(rs, "POP3Password")),
                        ForwardsTo = (String)Utils.GetRsField(rs, "ForwardsTo"),
                        VacationMsgEnabled = (Boolean)Utils.GetNonNullRsField(rs, "VacationMsgEnabled"),
                        VacationMsg = (String)Utils.GetRsField(rs, "VacationMsg"),
                        CatchAll = (Boolean)Utils.GetNonNullRsField(rs, "CatchAll")
                    };
                }
            );
        }
    }
}
