// Stand-in for the platform's domain library: takes a table's rows out of the input document.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.XPath;

namespace CloudStairsFramework.Domain.DocumentDeployment.Table
{
    /// <summary>
    /// Evaluates a table item's XPaths against an XML document.
    /// </summary>
    public class TableDeploymentItemBuilder
    {
        private readonly TableDeploymentItemConfigBuilder _config;

        public TableDeploymentItemBuilder(TableDeploymentItemConfigBuilder config)
        {
            _config = config;
        }

        /// <summary>
        /// One row for each node that RowXPath selects, in document order. Each column XPath is
        /// evaluated against its row node, and a column that selects nothing is null.
        /// </summary>
        public TableDeploymentItemData ToDeploymentItemData(string xmlDocument)
        {
            var document = new XPathDocument(new StringReader(xmlDocument)).CreateNavigator();
            var rows = document.Select(_config.RowXPath).Cast<XPathNavigator>()
                               .Select(row => _config.ColumnXPaths.Select(column => row.SelectSingleNode(column)?.Value).ToList())
                               .ToList();
            return new TableDeploymentItemData
            {
                TableName = _config.TableName,
                TableSpec = _config.ExtraData,
                TableData = rows
            };
        }
    }

    /// <summary>
    /// The rows of one table, each a list of column values in the order of the column XPaths.
    /// </summary>
    public class TableDeploymentItemData
    {
        public string TableName { get; set; }

        public string TableSpec { get; set; }

        public IEnumerable<IEnumerable<string>> TableData { get; set; }
    }
}
