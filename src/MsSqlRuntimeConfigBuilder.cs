/*
 * Holds the SQL script an environment runs and converts it to and from XML through the nested
 * ConfigDTO. The constructor is internal, so other assemblies cannot create one directly;
 * MsSqlFactory returns instances, and MsSqlRuntime loads one from the template settings and reads
 * SqlScript when it runs.
 */
using CloudStairsFramework.Domain.Configuration;
using CloudStairsFramework.Domain.Data;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Data.SqlClient;

namespace MsSqlEnvironment
{
    public class MsSqlRuntimeConfigBuilder : IConfigurationBuilder
    {
        internal MsSqlRuntimeConfigBuilder()
        {
        }

        public string SqlScript { get; set; }        

        public void FromXml(string configurationXml)
        {
            // Blank or null input keeps the current SqlScript rather than letting the serializer
            // fail on empty text.
            if (string.IsNullOrWhiteSpace(configurationXml))
            {
                return;                
            }

            var serializer = new XmlSerializer(typeof(ConfigDTO));
            using (var stringReader = new StringReader(configurationXml))
            {
                var settingsDto = (ConfigDTO)serializer.Deserialize(stringReader);
                SqlScript = settingsDto.SqlScript;
            }


        }

        public string ToXml()
        {
            var settingsDto = new ConfigDTO()
            {
                SqlScript = SqlScript
            };

            var serializer = new XmlSerializer(typeof(ConfigDTO));
            var settings = new XmlWriterSettings();
            // Entitize keeps line breaks in a multi-line script intact as character references
            // when the XML is read back.
            settings.NewLineHandling = NewLineHandling.Entitize;
            using (var stringWriter = new StringWriter())
            using (var textWriter = XmlWriter.Create(stringWriter, settings))
            {
                serializer.Serialize(textWriter, settingsDto);
                return stringWriter.ToString();
            }
        }

        public class ConfigDTO
        {
            public string SqlScript { get; set; }
        }


    }
}
