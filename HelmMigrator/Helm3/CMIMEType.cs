/*
 * Loads the MIME type mappings of one domain from the Helm database: SearchByDomain calls the
 * HELM.CMIMEType COM search and maps each recordset row to an object whose properties are set only
 * here.
 */
using System;
using System.Collections.Generic;
using ADODB;

namespace Helm3
{
    public class CMIMEType
    {
        /// <summary>
        /// Gets MIME type ID.
        /// </summary>
        public Int32 Id
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets MIME type domain ID.
        /// </summary>
        public Int32 DomainId 
        { 
            get; 
            private set; 
        }

        /// <summary>
        /// Gets MIME type extension.
        /// </summary>
        public String Extension 
        { 
            get; 
            private set; 
        }

        /// <summary>
        /// Content type mapped to Extension; every row must carry it.
        /// </summary>
        public String ContentType 
        { 
            get; 
            private set; 
        }

        public DateTime? LastModified 
        { 
            get; 
            private set;
        }

        /// <summary>
        /// Searches for MIME types of a specified domain.
        /// </summary>
        public static IList<CMIMEType> SearchByDomain(Int32 domainId)
        {
            // As in the other searches here, Utils.InvalidId in the first slot leaves that filter
            // unset, so only the domain ID narrows the result.
            Object[] args = new Object[] { Utils.InvalidId, domainId };
            return Utils.LoadObjects<CMIMEType>("HELM.CMIMEType", "SearchEx", args,
                delegate(Recordset rs) {
                    return new CMIMEType {
                        Id = (Int32)Utils.GetNonNullRsField(rs, "MIMETypeId"),
                        DomainId = (Int32)Utils.GetNonNullRsField(rs, "DomainId"),
                        Extension = (String)Utils.GetNonNullRsField(rs, "Extention"),
                        ContentType = (String)Utils.GetNonNullRsField(rs, "ContentType"),
                        LastModified = (DateTime?)Utils.GetRsField(rs, "LastModified")
                    };
                });
        }
    }
}
