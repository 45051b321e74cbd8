using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CloudStairsFramework.Domain.DocumentDeployment.Table;
using SqlServer;
using Xunit;

namespace MsSqlEnvironment.Tests
{
    /// <summary>
    /// Requests run through MsSqlRuntime against the SQL Server stand-in, started on a free port.
    /// </summary>
    public class RunTests
    {
        /// <summary>
        /// There are four Person nodes, and Eve has no Age element, so her Age column comes through
        /// as null. For minAge 30 the rows kept are Dee (41) and Ann (34). Bob (19) is left out,
        /// and so is Eve, because null &gt; 30 is not true. ORDER BY Name then gives Ann before
        /// Dee.
        /// </summary>
        private const string People = "<People><Person name='Dee'><Age>41</Age></Person><Person name='Bob'><Age>19</Age></Person>"
                                    + "<Person name='Eve'/><Person name='Ann'><Age>34</Age></Person></People>";

        private readonly MsSqlFactory _factory = new MsSqlFactory();
        private readonly int _port = TdsServer.Start(0, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).Port;

        [Fact]
        public void RunLoadsDocumentAndReturnsMatchingRows()
        {
            var script = "SELECT Name, Age FROM #People\nWHERE Age > @minAge ORDER BY Name";
            var variables = new Dictionary<string, object> { { "minAge", 30 } };
            // The second run must return the same two rows, not four rows and not an error, so the
            // #People table from the first run must not carry over into it.
            for (var run = 0; run < 2; run++)
            {
                var rows = Results(Run(script, "/People/Person", variables));
                Assert.Equal(new[] { "Ann", "Dee" }, rows.Select(r => (string)r.Element("Name")));
                Assert.Equal(new[] { "34", "41" }, rows.Select(r => (string)r.Element("Age")));
            }
        }

        [Fact]
        public void RunErrorPaths()
        {
            var empty = Results(Run("SELECT COUNT(*) AS Count FROM #People", "/People/Nobody"));
            Assert.Equal("0", (string)Assert.Single(empty).Element("Count"));

            // Any item key other than the factory's builder Name makes Run throw before any SQL is
            // sent.
            var unknown = Assert.Throws<ApplicationException>(() => Run("SELECT 1", "/People/Person", key: "Nope"));
            Assert.Equal("Unsupported deployment type: Nope", unknown.Message);

            var error = Assert.Throws<SqlException>(() => Run("SELECT Name FROM Missing", "/People/Person"));
            Assert.Contains("no such table: Missing", error.Message);
        }

        [Fact]
        public void RunUsesDatabaseInitVariable()
        {
            // Marker is not a # table, so it stays in the database file after the run. Running
            // this script a second time in the same database would fail at CREATE TABLE.
            var script = "CREATE TABLE Marker (Value nvarchar(10)); INSERT INTO Marker VALUES (@value); SELECT Value FROM Marker";
            Run(script, "/People/Person", new Dictionary<string, object> { { "value", "catalog" } });
            // Only one row, "other", can come back if Database=Other sends the run to a separate
            // database from the Sales catalog that the first run used.
            var rows = Results(Run(script, "/People/Person", new Dictionary<string, object> { { "value", "other" } },
                                   new Dictionary<string, object> { { "Database", "Other" } }));
            Assert.Equal("other", (string)Assert.Single(rows).Element("Value"));
        }

        private string Run(string script, string rowXPath, IDictionary<string, object> variables = null,
                           IDictionary<string, object> initVariables = null, string key = "TemporaryTable")
        {
            var template = (MsSqlRuntimeConfigBuilder)_factory.RuntimeConfigBuilder();
            template.SqlScript = script;
            var onPremises = (MsSqlOnPremisesConfigBuilder)_factory.OnPremisesConfigBuilder();
            onPremises.ConnectionString = "Data Source=127.0.0.1," + _port + ";Initial Catalog=Sales;User ID=sa;Password=any";
            var item = new TableDeploymentItemConfigBuilder { TableName = "People", ExtraData = "Name nvarchar(50), Age int", RowXPath = rowXPath };
            item.ColumnXPaths.AddRange(new[] { "@name", "Age" });

            var runtime = _factory.Runtime();
            runtime.SetSettings(template.ToXml(), onPremises.ToXml());
            // The key selects the item builder by Name. The default, TemporaryTable, matches the
            // factory's only builder.
            var items = new Dictionary<string, IEnumerable<string>> { { key, new[] { item.ToXml() } } };
            return runtime.Run(People, items, variables, initVariables);
        }

        private static List<XElement> Results(string xml)
        {
            return XDocument.Parse(xml).Root.Elements("Table").ToList();
        }
    }
}
