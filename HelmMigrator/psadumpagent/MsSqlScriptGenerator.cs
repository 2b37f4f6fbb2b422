/*
 * Writes a T-SQL script of the connection's current database into a file, using SMO.
 * GenerateDatabaseScript writes a comment header, then appends the database script, then drop
 * statements, then creation statements with data, all in big-endian UTF-16. Tables, views,
 * routines and types are scripted with dependency ordering. Users, schemas, roles and full-text
 * objects are scripted in a fixed order that is reversed for drops. System and encrypted objects
 * are left out, and encrypted ones are reported as errors to the site context's report. Dispose
 * disconnects the SMO connection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Helm = Helm3;
using Microsoft.SqlServer.Management.Common;

namespace psadumpagent {
    sealed class MsSqlScriptGenerator : MsSqlScriptEngine, IDisposable {

        /// <summary>
        /// The SMO ServerConnection wraps the same SqlConnection, and that connection's Database
        /// property decides which database gets scripted.
        /// </summary>
        public MsSqlScriptGenerator(Microsoft.Data.SqlClient.SqlConnection con, HelmMigrator.Helm3Dumpers.SiteContext context) {
            m_context = context;
            m_connection = con;
            m_smoConnection = new ServerConnection(con);
        }

        /// <summary>
        /// Selects the order in which users, schemas, roles and full-text objects are listed: drops
        /// use the reverse of creation order.
        /// </summary>
        private enum ScriptOperation : byte {
            Drops,
            Creation,
        }

        public void GenerateDatabaseScript(string dumpFilename) {
            Server server = new Server(m_smoConnection);
            // Opening with append set to false creates or truncates the file. All later SMO output
            // uses AppendToFile, so it lands after this header. The encoding matches
            // scriptingOptions.Encoding, so the file uses a single encoding throughout.
            using (StreamWriter writer = new StreamWriter(dumpFilename, false, Encoding.BigEndianUnicode)) {
                appendBackupHeader(writer, server);
            }

            Database database = server.Databases[m_connection.Database];

            ScriptingOptions scriptingOptions = new ScriptingOptions();
            scriptingOptions.ContinueScriptingOnError = true;
            scriptingOptions.FileName = dumpFilename;
            scriptingOptions.AppendToFile = true;
            scriptingOptions.ToFileOnly = true;
            scriptingOptions.Encoding = Encoding.BigEndianUnicode;
            scriptingOptions.ScriptSchema = true;
            scriptingOptions.IncludeDatabaseContext = true;
            scriptingOptions.SchemaQualify = true;
            scriptingOptions.SchemaQualifyForeignKeysReferences = true;

            // Scripts the database object itself first, into the same file, before any drops or
            // contained objects.
            database.Script(scriptingOptions);

            Scripter scripter = new Scripter(server);
            // The Scripter's errors are rethrown, so a failure during the drop or creation passes
            // ends generation with that exception.
            scripter.ScriptingError += delegate (object sender, ScriptingErrorEventArgs e) { throw e.InnerException; };
            // don't script foreign objects
            scripter.FilterCallbackFunction = delegate (Urn urn) { return !urn.Value.StartsWith(database.Urn.Value, StringComparison.OrdinalIgnoreCase); };

            List<SqlSmoObject> objectsWithDependenciesSupport = getObjectsWithDependenciesSupport(server, database);

            // Drops come before creation so the script removes existing objects before re-creating
            // them. Each pass builds its own list because the two orders differ.
            scriptDrops(getObjectsWithoutDependenciesSupport(server, database, ScriptOperation.Drops), objectsWithDependenciesSupport, scriptingOptions, scripter);
            scriptObjectsCreation(getObjectsWithoutDependenciesSupport(server, database, ScriptOperation.Creation), objectsWithDependenciesSupport, scriptingOptions, scripter);
        }

        /// <summary>
        /// Each pass starts from a fresh copy of the base options so settings from one pass never
        /// leak into the next. Users, schemas, roles and full-text objects are created first, with
        /// role memberships, so the permissions scripted in the second pass can refer to them. The
        /// second pass adds constraints, indexes, triggers, permissions and table data.
        /// </summary>
        private static void scriptObjectsCreation(List<SqlSmoObject> objectsWithoutDependenciesSupport, List<SqlSmoObject> objectsWithDependenciesSupport, ScriptingOptions scriptingOptions, Scripter scripter) {
            scripter.Options = new ScriptingOptions(scriptingOptions);
            scripter.Options.IncludeDatabaseRoleMemberships = true;
            scripter.EnumScript(objectsWithoutDependenciesSupport.ToArray());

            scripter.Options = new ScriptingOptions(scriptingOptions);
            scripter.Options.DriAll = true;
            // DriWithNoCheck scripts constraints WITH NOCHECK, so the rows inserted by ScriptData
            // are not validated when the constraints are added.
            scripter.Options.DriWithNoCheck = true;
            scripter.Options.Indexes = true;
            scripter.Options.ClusteredIndexes = true;
            scripter.Options.XmlIndexes = true;
            scripter.Options.Triggers = true;
            scripter.Options.Statistics = true;
            scripter.Options.ExtendedProperties = true;
            scripter.Options.Permissions = true;
            scripter.Options.FullTextCatalogs = true;
            scripter.Options.FullTextIndexes = true;
            scripter.Options.FullTextStopLists = true;
            // WithDependencies lets SMO order the objects so that referenced objects are scripted
            // before the ones that use them.
            scripter.Options.WithDependencies = true;
            scripter.Options.ScriptData = true;
            scripter.Options.OptimizerData = true;
            scripter.Options.SchemaQualify = true;
            scripter.Options.EnforceScriptingOptions = true;
            
            scripter.EnumScript(objectsWithDependenciesSupport.ToArray());
        }

        /// <summary>
        /// Dependent objects are dropped first, with DRI so foreign keys go too. Users, roles,
        /// schemas and full-text objects are dropped after them. IncludeIfNotExists makes every
        /// drop conditional on the object existing.
        /// </summary>
        private static void scriptDrops(List<SqlSmoObject> objectsWithoutDependenciesSupport, List<SqlSmoObject> objectsWithDependenciesSupport, ScriptingOptions scriptingOptions, Scripter scripter) {
            scripter.Options = new ScriptingOptions(scriptingOptions);
            scripter.Options.IncludeIfNotExists = true;
            scripter.Options.ScriptDrops = true;
            scripter.Options.DriAll = true;
            scripter.Options.WithDependencies = true;

            scripter.EnumScript(objectsWithDependenciesSupport.ToArray());

            // Only these two options are reset, so ScriptDrops and IncludeIfNotExists stay on for
            // the second drop pass.
            scripter.Options.DriAll = false;
            scripter.Options.WithDependencies = false;
            scripter.EnumScript(objectsWithoutDependenciesSupport.ToArray());
        }

        /// <summary>
        /// Returns nothing when full-text search is not installed. Stoplists exist only from SQL
        /// Server 2008, which is VersionMajor 10. If enumeration throws, a warning is reported and
        /// any catalogs already collected are still returned.
        /// </summary>
        private List<SqlSmoObject> getFullTextObjects(Server server, Database database) {
            List<SqlSmoObject> addedObjects = new List<SqlSmoObject>();
            if (server.IsFullTextInstalled) {
                try {
                    addObjectsToScript(addedObjects, database.FullTextCatalogs);

                    if (server.VersionMajor > 9) {
                        addObjectsToScript(addedObjects, database.FullTextStopLists);
                    }
                }
                catch (Exception e) {
                    m_context.Report.AddIssue(new HelmMigrator.Compatibility.Issue(
                        "full-text-objects", HelmMigrator.Compatibility.IssueSeverity.Warning,
                        "Couldn't dump full-text objects.",
                        string.Format("Full-text objects from '{0}' database will not be migrated: {1}", m_connection.Database, e)
                    ));
                }
            }

            return addedObjects;
        }

        /// <summary>
        /// Fixed roles and public are removed because they exist in every database. Schemas are
        /// included only above version 8, that is from SQL Server 2005 on. Any other operation
        /// value yields an empty list.
        /// </summary>
        private List<SqlSmoObject> getObjectsWithoutDependenciesSupport(Server server, Database database, ScriptOperation operation) {
            List<SqlSmoObject> addedObjects = new List<SqlSmoObject>();
            List<DatabaseRole> roles = smoCollectionToList<DatabaseRole>(database.Roles);
            roles.RemoveAll((role) => role.IsFixedRole || role.Name == "public");

            switch (operation) {
                case ScriptOperation.Creation:
                    addObjectsToScript(addedObjects, database.Users);
                    if (server.VersionMajor > 8) {
                        addObjectsToScript(addedObjects, database.Schemas);
                    }
                    addObjectsToScript(addedObjects, roles);
                    addedObjects.AddRange(getFullTextObjects(server, database));
                    break;
                case ScriptOperation.Drops:
                    addedObjects.AddRange(getFullTextObjects(server, database));
                    addObjectsToScript(addedObjects, roles);
                    if (server.VersionMajor > 8) {
                        addObjectsToScript(addedObjects, database.Schemas);
                    }
                    addObjectsToScript(addedObjects, database.Users);
                    break;
                default:
                    break;
            }

            return addedObjects;
        }

        private List<SqlSmoObject> getObjectsWithDependenciesSupport(Server server, Database database) {
            List<SqlSmoObject> addedObjects = new List<SqlSmoObject>();
            addObjectsToScript(addedObjects, database.Tables);
            addObjectsToScript(addedObjects, database.Views);
            addObjectsToScript(addedObjects, database.StoredProcedures);
            addObjectsToScript(addedObjects, database.Defaults);
            addObjectsToScript(addedObjects, database.Rules);
            addObjectsToScript(addedObjects, database.UserDefinedFunctions);
            addObjectsToScript(addedObjects, database.UserDefinedDataTypes);
            // UserDefinedTypes, aggregates, database triggers and synonyms are gated to SQL Server
            // 2005 and later, and table types to 2008 and later.
            if (server.VersionMajor > 8) {
                addObjectsToScript(addedObjects, database.UserDefinedTypes);
                addObjectsToScript(addedObjects, database.UserDefinedAggregates);
                if (server.VersionMajor > 9) {
                    addObjectsToScript(addedObjects, database.UserDefinedTableTypes);
                }
                addObjectsToScript(addedObjects, database.Triggers);
                addObjectsToScript(addedObjects, database.Synonyms);
            }

            return addedObjects;
        }

        /// <summary>
        /// Looks up IsSystemObject and IsEncrypted once per call from the first item's type, and
        /// applies them to every item in the collection. An item is added only when all the
        /// properties found are false; a type with neither property lets every item through.
        /// </summary>
        private void addObjectsToScript(List<SqlSmoObject> addedObjects, System.Collections.ICollection objectsToAdd) {
            List<PropertyInfo> property_infos = null;
            foreach (SqlSmoObject objectToAdd in objectsToAdd) {

                // property_infos will be equal to null at least once
                if (property_infos == null) {
                    property_infos = new List<PropertyInfo>(3);
                    PropertyInfo property_info = objectToAdd.GetType().GetProperty("IsSystemObject", BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
                    if (property_info != null) {
                        property_infos.Add(property_info);
                    }

                    property_info = objectToAdd.GetType().GetProperty("IsEncrypted", BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
                    if (property_info != null) {
                        property_infos.Add(property_info);
                    }
                }
                bool excludedByNonEncryptedCheck = false;
                // IsSystemObject is listed first, so TrueForAll checks it first. A system object
                // sets excludedByNonEncryptedCheck and is skipped silently. A non-system encrypted
                // procedure gives false and then true, so it is excluded and reported.
                if (property_infos.TrueForAll(delegate(PropertyInfo pi) {
                    bool check = (bool)pi.GetValue(objectToAdd, null);
                    excludedByNonEncryptedCheck |= check && String.Compare(pi.Name, "IsEncrypted", true) != 0;
                    return !check;
                })) {
                    addedObjects.Add(objectToAdd);
                }
                else if (!excludedByNonEncryptedCheck) {
                    m_context.Report.AddIssue(new HelmMigrator.Compatibility.Issue(
                        "encrypted-database-entity", HelmMigrator.Compatibility.IssueSeverity.Error,
                        "Database entity is encrypted.",
                        string.Format("{0} '{1}' from '{2}' database will not be migrated.", objectToAdd.Urn.Type, objectToAdd is NamedSmoObject ? (objectToAdd as NamedSmoObject).Name : objectToAdd.Urn.Value, m_connection.Database)
                    ));
                }
            }
        }

        /// <summary>
        /// Each line starts with "--", so the header is a T-SQL comment block that does not affect
        /// script execution.
        /// </summary>
        private static void appendBackupHeader(StreamWriter writer, Server server) {
            writer.WriteLine("-------------------------------------------------------------------");
            writer.WriteLine(string.Format("--{0}", Legend));
            writer.WriteLine(string.Format("--{0} {1}", GeneratorInfo, EngineVersion));
            writer.WriteLine(string.Format("--{0} {1}", ServerInfo, server.Version.ToString()));            
            writer.WriteLine("-------------------------------------------------------------------");
            writer.WriteLine();
        }

        /// <summary>
        /// Throws InvalidCastException on the first element that is not a T, rather than skipping
        /// it.
        /// </summary>
        private static List<T> smoCollectionToList<T>(ICollection collection) where T : class {
            List<T> list = new List<T>(collection.Count);
            foreach (SqlSmoObject obj in collection) {
                if (obj is T) {
                    list.Add((obj as T));
                } else {
                    throw new InvalidCastException(string.Format("Unable to cast {0} to {1}", obj.GetType(), typeof(T)));
                }
            }

            return list;
        }

        /// <summary>
        /// The finalizer passes false, and that path does nothing, so the connection is
        /// disconnected only through an explicit Dispose.
        /// </summary>
        ~MsSqlScriptGenerator() {
            Dispose(false);
        }

        private void Dispose(bool disposing) {
            if (disposing) {
                if (m_smoConnection != null) {
                    m_smoConnection.Disconnect();
                }
            }
        }
        /// <summary>
        /// Disconnects the SMO ServerConnection that wraps the SqlConnection passed to the
        /// constructor.
        /// </summary>
        public void Dispose() {
            Dispose(true);
        }
        private Microsoft.Data.SqlClient.SqlConnection m_connection;
        private ServerConnection m_smoConnection;
        HelmMigrator.Helm3Dumpers.SiteContext m_context;
    }
}
