using System;
using System.Collections.Generic;
using ADODB;

namespace Helm3
{
    /// <summary>
    /// Definition of a limit property, like "number of MS-SQL databases allowed".
    /// </summary>
    internal class CLimitProperty
    {
        /// <summary>
        /// Gets limit property ID.
        /// </summary>
        public Int32 Id
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets property name.
        /// </summary>
        public String Name
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets property name of an add-on, which introduced this property.
        /// </summary>
        public String AddOnName
        {
            get;
            private set;
        }

        /// <summary>
        /// Indicates whether this limit is Boolean.
        /// </summary>
        public bool IsBoolean
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets limit property's default value.
        /// </summary>
        public Int32 DefaultValue
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets service type that should provide this limit information.
        /// </summary>
        public ServiceType ServiceType
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets interface ID (as present in the Interfaces table) - can be NULL beyond defaults.
        /// </summary>
        public String InterfaceId
        {
            get;
            private set;
        }

        /// <summary>
        /// Searches for "hosting limit per call" data sets in the Helm database.
        /// </summary>
        public static IList<CLimitProperty> Search()
        {
            // Utils.InvalidId is passed as the limit property ID, so the search returns every
            // limit property rather than one.
            return DoSearch(Utils.InvalidId);
        }

        /// <summary>
        /// Retrieves data from the Helm database for "hosting limit per call" having the specified ID.
        /// </summary>
        public static CLimitProperty Get(Int32 id)
        {
            // Throws, with the first message when no row matches and the second when more than one
            // matches, so callers never get null.
            return Utils.SingleElement(DoSearch(id), String.Format("Limit property #{0} doesn't exist.", id), String.Format("Limit property #{0} is not unique.", id));
        }

        /// <param name="id">InvalidId for all data, an ID for a single set.</param>
        private static IList<CLimitProperty> DoSearch(Int32 id)
        {
            // Only one argument is passed to SearchLimitPropertyEx, and it is the property ID.
            Object[] args = new Object[] { id };
            return Utils.LoadObjects<CLimitProperty>("HELM.CLimit", "SearchLimitPropertyEx", args,
                delegate(Recordset rs) {
                    // LimitPropertyName and InterfaceId are read with GetRsField and may be null;
                    // the other columns go through GetNonNullRsField.
                    return new CLimitProperty {
                        Id = (Int32)Utils.GetNonNullRsField(rs, "LimitPropertyId"),
                        Name = (String)Utils.GetRsField(rs, "LimitPropertyName"),
                        DefaultValue = (Int32)Utils.GetNonNullRsField(rs, "LimitPropertyDefault"),
                        AddOnName = (String)Utils.GetNonNullRsField(rs, "AddOnName"),
                        IsBoolean = ConvertValueType((String)Utils.GetNonNullRsField(rs, "LimitValueType")),
                        ServiceType = (ServiceType)Utils.GetNonNullRsField(rs, "ServiceTypeId"),
                        InterfaceId = (String)Utils.GetRsField(rs, "InterfaceId")
                    };
                });
        }

        /// <summary>
        /// Maps the textual LimitValueType column to IsBoolean; any value other than "BOOL" in any
        /// letter case counts as numeric.
        /// </summary>
        private static bool ConvertValueType(String valueType)
        {
            // ToUpper uses the current culture; a null valueType would throw here, but the caller
            // reads it with GetNonNullRsField.
            return valueType.ToUpper() == "BOOL";
        }
    }
}
