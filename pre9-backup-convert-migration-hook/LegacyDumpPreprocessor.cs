using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using ForeignMigratorCore;

namespace pre9_backup_convert_migration_hook
{
    /// <summary>
    /// Fixes pre-9.0 XML backup, leaving out clients/domains that were not
    /// selected for migration by user.
    /// </summary>
    /// <remarks>
    /// Eg. if user has chosen to migrate only one domain out of three described
    /// in XML dump, only this chosen domain description is written to the result XML,
    /// and the other two are skipped.
    /// </remarks>
    internal sealed class LegacyDumpPreprocessor
    {
        private const string c_nameXmlAttributeName = "name";
        private const string c_displayNameXmlAttributeName = "displayName";
        private const string c_loginXmlAttributeName = "login";
        private const string c_clientsXmlElementName = "clients";
        private const string c_clientXmlElementName = "client";
        private const string c_domainsXmlElementName = "domains";
        private const string c_domainXmlElementName = "domain";
        private const string c_nameXmlElementName = "name";

        private DumpDescription m_dumpDesc;
        private string m_legacyXmlFilename;
        private string m_resultXmlFilename;

        private List<string> m_selectedClients = new List<string>();
        private List<string> m_selectedDomains = new List<string>();

        /// <summary>
        /// Loads description of selected objects from dump description,
        /// and memorizes filename of legacy XML dump.
        /// </summary>
        /// <param name="dumpDesc">
        /// Dump description with field filled in, that was specified for dump creation.
        /// </param>
        public LegacyDumpPreprocessor(DumpDescription dumpDesc, string legacyXmlFilename,
            string resultXmlFilename)
        {
            if (dumpDesc == null)
                throw new ArgumentNullException("dumpDesc");

            if (legacyXmlFilename == null)
                throw new ArgumentNullException("legacyXmlFilename");

            if (legacyXmlFilename == String.Empty)
                throw new ArgumentException("legacyXmlFilename is empty string");

            if (!File.Exists(legacyXmlFilename))
                throw new FileNotFoundException("XML file with original dump not found",
                                                legacyXmlFilename);

            if (resultXmlFilename == null)
                throw new ArgumentNullException("resultXmlFilename");

            if (resultXmlFilename == String.Empty)
                throw new ArgumentException("resultXmlFilename is empty string");

            string resultXmlDir = Path.GetDirectoryName(resultXmlFilename);
            if (!String.IsNullOrEmpty(resultXmlDir) && !Directory.Exists(resultXmlDir))
                throw new DirectoryNotFoundException(
                    String.Format("Unable to find parent directory {0} for result XML",
                                   resultXmlDir));

            m_dumpDesc = dumpDesc;
            m_legacyXmlFilename = legacyXmlFilename;
            readSelectedObjects();

            m_resultXmlFilename = resultXmlFilename;
            if (File.Exists(m_resultXmlFilename))
                File.Delete(m_resultXmlFilename);
        }

        /// <summary>
        /// Performs transformation of legacy dump file.
        /// </summary>
        public void Run( )
        {
            if (m_selectedClients.Count == 0 && m_selectedDomains.Count == 0)
            {
                File.Copy(m_legacyXmlFilename, m_resultXmlFilename);
                return;
            }

            XmlWriterSettings resultXmlSettings = new XmlWriterSettings();
            resultXmlSettings.Encoding = Encoding.UTF8;
            resultXmlSettings.Indent = false;

            XmlReaderSettings legacyXmlSettings = new XmlReaderSettings();
            legacyXmlSettings.IgnoreComments = true;
            legacyXmlSettings.IgnoreWhitespace = true;

            using (XmlWriter xmlWriter = XmlWriter.Create(m_resultXmlFilename,
                                                          resultXmlSettings))
            using (XmlReader xmlReader = XmlReader.Create(m_legacyXmlFilename,
                                                          legacyXmlSettings))
            {
                fixDumpAccordingToSelectedObjects(xmlReader, xmlWriter);
            }
        }

        /// <summary>
        /// Processes legacy XML dump.
        /// </summary>
        private void fixDumpAccordingToSelectedObjects(XmlReader xmlReader,
                                                       XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartDocument();

            // used store name of operating element and to
            // mark whether its start tag was written
            string opElementName = null; // null - not started yet or already closed
            bool? opElementIsSkipped = null;

            bool gotNextElement = false;
            while (gotNextElement || xmlReader.Read())
            {
                gotNextElement = false;

                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (xmlReader.Name)
                        {
                            // mandatory element that contains clients
                            case c_clientsXmlElementName:
                                break;

                            // a name element is kept or skipped as any other element,
                            // so that its end tag below closes it
                            case c_nameXmlElementName:
                                goto default;

                            case c_clientXmlElementName:
                                if (!m_selectedClients.Contains(
                                        xmlReader.GetAttribute(c_loginXmlAttributeName)))
                                {
                                    // this client is not selected, skip its description
                                    if (opElementName == c_clientsXmlElementName)
                                    {
                                        xmlWriter.WriteEndElement();
                                        opElementName = null;
                                    }
                                    opElementIsSkipped = true;
                                    break;
                                }
                                // else - the client is selected, keep it

                                // write the start of the container for all
                                // selected clients
                                if (opElementName != c_clientsXmlElementName)
                                {
                                    if (opElementName != null)
                                        xmlWriter.WriteEndElement();
                                    opElementName = c_clientsXmlElementName;
                                    xmlWriter.WriteStartElement(opElementName);
                                }

                                opElementIsSkipped = false;
                                xmlWriter.WriteStartElement(xmlReader.Name);
                                xmlWriter.WriteAttributes(xmlReader, false);

                                if (xmlReader.IsEmptyElement)
                                    xmlWriter.WriteEndElement();

                                break;

                            case c_domainXmlElementName:
                                if (m_selectedDomains.Contains(xmlReader.GetAttribute(c_displayNameXmlAttributeName)))
                                {
                                    // this domain is selected, so write the start
                                    // tag of selected domains container,
                                    // and copy the entire domain element at once
                                    if (opElementName == null)
                                    {
                                        opElementName = c_domainsXmlElementName;
                                        xmlWriter.WriteStartElement(opElementName);
                                    }
                                    xmlWriter.WriteRaw(xmlReader.ReadOuterXml());
                                    gotNextElement = true;
                                    break;
                                }

                                // this domain is not selected,
                                // so just skip the entire domain element at once
                                xmlReader.ReadOuterXml();
                                gotNextElement = true;

                                break;

                            default:
                                // if this element belongs to a skipped client,
                                // do not write it
                                if (opElementIsSkipped == true)
                                    break;

                                xmlWriter.WriteStartElement(xmlReader.Name);
                                xmlWriter.WriteAttributes(xmlReader, false);

                                if(xmlReader.IsEmptyElement)
                                    xmlWriter.WriteEndElement();

                                break;
                        }
                        break;

                    case XmlNodeType.EndElement:
                        switch (xmlReader.Name)
                        {
                            case c_clientsXmlElementName:
                                if (opElementName != null)
                                {
                                    xmlWriter.WriteEndElement();
                                    opElementName = null;
                                }
                                opElementIsSkipped = null;
                                break;

                            default:
                                // if this element belongs to a skipped client,
                                // do not write it
                                if (opElementIsSkipped == true)
                                    break;

                                xmlWriter.WriteEndElement();
                                break;
                        }
                        break;

                    case XmlNodeType.Text:
                        // the text of a skipped client is not written either
                        if (opElementIsSkipped == true)
                            break;

                        xmlWriter.WriteString(xmlReader.Value);
                        break;
                }
            }

            xmlWriter.WriteEndDocument();
        }

        /// <summary>
        /// Reads description of selected clients and domains from text description stored in
        /// dump description.
        /// </summary>
        private void readSelectedObjects()
        {
            XmlReaderSettings xmlSettings = new XmlReaderSettings();
            xmlSettings.IgnoreWhitespace = true;
            xmlSettings.IgnoreComments = true;

            // used to store last reading tag
            bool? readingClient = null;

            using (TextReader textReader = new StringReader(m_dumpDesc.m_AccountsInfo))
            using (XmlReader xmlReader = XmlReader.Create(textReader, xmlSettings))
            {
                while (xmlReader.Read())
                {
                    if (xmlReader.NodeType == XmlNodeType.Element)
                    {
                        string name;
                        switch (xmlReader.Name)
                        {
                            // reading name of client/domain
                            case c_nameXmlElementName:
                                name = xmlReader.ReadString();
                                if (readingClient == true)
                                    m_selectedClients.Add(name);
                                else if (readingClient == false)
                                    m_selectedDomains.Add(name);
                                break;

                            // start reading of client
                            case c_clientXmlElementName:
                                readingClient = true;
                                break;

                            // start reading of domain
                            case c_domainXmlElementName:
                                readingClient = false;
                                break;
                        }
                    }
                }
            }
        }
    }
}
