using System;
using System.Collections.Generic;
using ADODB;

namespace Helm3
{
    public class CODBCDSN
    {
        /// <summary>
        /// Gets ODBC DSN ID.
        /// </summary>
        public Int32 Id
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets domain ID.
        /// </summary>
        public Int32 DomainId 
        { 
            get;
            private set;
        }
        /// <summary>
        /// Gets DSN type (System or User).
        /// </summary>
        public ODBCDSNType Type
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets DSN name.
        /// </summary>
        public String Name 
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the database ID the DSN is for.
        /// </summary>
        public Int32 DBId 
        { 
            get;
            private set;
        }

        /// <summary>
        /// Gets the location of DSN file if the DSN type was File type.
        /// </summary>
        public String FileLocation 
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
        /// Searches for all ODBC DSNs for the specified domain.
        /// </summary>
        public static IList<CODBCDSN> SearchByDomain(Int32 domainId)
        {
            // Six positional arguments for SearchEx; only the second, the domain ID, filters, and
            // the rest are InvalidId or NullString.
            Object[] args = new Object[] { Utils.InvalidId, domainId, Utils.InvalidId, Utils.NullString, Utils.InvalidId, Utils.NullString };
            return Utils.LoadObjects<CODBCDSN>("HELM.CODBCDSN", "SearchEx", args,
                delegate(Recordset rs) {
                    // FileLocation is read as non-null even for non-file DSN types, so the column
                    // must hold a value on every row.
                    return new CODBCDSN {
                        Id = (Int32)Utils.GetNonNullRsField(rs, "ODBCDSNId"),
                        DomainId = (Int32)Utils.GetNonNullRsField(rs, "DomainId"),
                        Type = (ODBCDSNType)Utils.GetNonNullRsField(rs, "DSNType"),
                        Name = (String)Utils.GetNonNullRsField(rs, "DSNName"),
                        DBId = (Int32)Utils.GetNonNullRsField(rs, "DBId"),
                        FileLocation = (String)Utils.GetNonNullRsField(rs, "FileLocation"),
                        LastModified = (DateTime?)Utils.GetRsField(rs, "LastModified"),
                    };
                });
        }
    }
}
