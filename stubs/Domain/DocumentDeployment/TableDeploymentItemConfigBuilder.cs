// Stand-in for the platform's domain library: the settings of a table taken from the document.
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using CloudStairsFramework.Domain.Configuration;

namespace CloudStairsFramework.Domain.DocumentDeployment.Table
{
    /// <summary>
    /// A table taken from the input document: one row for each node that RowXPath selects, and one
    /// column for each of ColumnXPaths. ExtraData is left to the environment.
    /// </summary>
    public class TableDeploymentItemConfigBuilder : IConfigurationBuilder
    {
        public string TableName { get; set; }

        public string ExtraData { get; set; }

        public string RowXPath { get; set; }

        public List<string> ColumnXPaths { get; private set; } = new List<string>();

        /// <summary>
        /// Null or blank XML leaves the settings unchanged.
        /// </summary>
        public void FromXml(string configurationXml)
        {
            if (string.IsNullOrWhiteSpace(configurationXml))
            {
                return;
            }

            var serializer = new XmlSerializer(typeof(ConfigDTO));
            using (var stringReader = new StringReader(configurationXml))
            {
                var settingsDto = (ConfigDTO)serializer.Deserialize(stringReader);
                TableName = settingsDto.TableName;
                ExtraData = settingsDto.ExtraData;
                RowXPath = settingsDto.RowXPath;
                ColumnXPaths = settingsDto.ColumnXPaths;
            }
        }

        public string ToXml()
        {
            var settingsDto = new ConfigDTO()
            {
                TableName = TableName,
                ExtraData = ExtraData,
                RowXPath = RowXPath,
                ColumnXPaths = ColumnXPaths
            };

            var serializer = new XmlSerializer(typeof(ConfigDTO));
            using (var stringWriter = new StringWriter())
            {
                serializer.Serialize(stringWriter, settingsDto);
                return stringWriter.ToString();
            }
        }

        public class ConfigDTO
        {
            public string TableName { get; set; }

            public string ExtraData { get; set; }

            public string RowXPath { get; set; }

            public List<string> ColumnXPaths { get; set; } = new List<string>();
        }
    }
}
