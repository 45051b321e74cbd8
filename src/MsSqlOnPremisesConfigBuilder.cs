/*
 * Holds the SQL Server connection settings and converts them to and from XML. The connection
 * string lives in a SqlConnectionStringBuilder; ConnectionString reads it back as text and
 * replaces the builder when set. ToXml and FromXml go through the nested ConfigDTO, which carries
 * the string as a SensitiveString, while LoadSettings reads it from a ConnectionString element in
 * an XDocument instead.
 */
using CloudStairsFramework.Domain.Configuration;
using CloudStairsFramework.Domain.Data;
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Data.SqlClient;

namespace MsSqlEnvironment
{
    public class MsSqlOnPremisesConfigBuilder : IConfigurationBuilder
    {
        public SqlConnectionStringBuilder ConnectionStringBuilder { get; set; } = new SqlConnectionStringBuilder();

        public MsSqlOnPremisesConfigBuilder()
        {
        }

        public MsSqlOnPremisesConfigBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// The bool only selects this overload over the single-string one; passing false throws
        /// rather than treating the text as a connection string.
        /// </summary>
        public MsSqlOnPremisesConfigBuilder(string settingsXml, bool isXml)
        {
            if (!isXml)
            {
                throw new ArgumentException("isXml must be true, use a different constructor if you want to use a non-xml initialization data");
            }
            
            this.FromXml(settingsXml);
        }


        public string ConnectionString
        {
            get { return ConnectionStringBuilder.ToString(); }
            // Setting replaces the whole builder, so keys set earlier on the old builder are
            // dropped, and a malformed string throws here.
            set { ConnectionStringBuilder = new SqlConnectionStringBuilder(value); }
        }

        public string ToXml()
        {
            var settingsDto = new ConfigDTO() { ConnectionString = (SensitiveString)ConnectionString };

            var serializer = new XmlSerializer(typeof(ConfigDTO));
            var settings = new XmlWriterSettings();
            // Entitize writes line breaks as character references, so they survive a round trip
            // through the XML.
            settings.NewLineHandling = NewLineHandling.Entitize;
            using (var stringWriter = new StringWriter())
            using (var textWriter = XmlWriter.Create(stringWriter, settings))
            {
                serializer.Serialize(textWriter, settingsDto);
                return stringWriter.ToString();
            }
        }

        public void FromXml(string configurationXml)
        {
            // Blank or null input leaves the current connection string as it is instead of failing
            // in the serializer.
            if (string.IsNullOrWhiteSpace(configurationXml))
            {
                return;                
            }

            var serializer = new XmlSerializer(typeof(ConfigDTO));
            using (var stringReader = new StringReader(configurationXml))
            {
                var settingsDto = (ConfigDTO)serializer.Deserialize(stringReader);
                ConnectionString = (string)settingsDto.ConnectionString;
            }
        }

        public void LoadSettings(XDocument xconfiguration)
        {
            // Takes the first ConnectionString element at any depth; when none exists,
            // FirstOrDefault gives null and that null is passed to the setter.
            ConnectionString = xconfiguration.Descendants().Where(n => n.Name == "ConnectionString")
                                    .Select(n => n.Value).FirstOrDefault();
        }

        

        public class ConfigDTO
        {
            public SensitiveString ConnectionString { get; set; }
        }
    }
}
