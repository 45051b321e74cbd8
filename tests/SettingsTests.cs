/*
 * Checks what the factory hands out and that each settings builder keeps its values through a
 * ToXml and FromXml round trip. This is how the platform stores settings and hands them back.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using CloudStairsFramework.Domain.DocumentDeployment.Table;
using Xunit;

namespace MsSqlEnvironment.Tests
{
    /// <summary>
    /// The factory and the settings builders it hands out, as the platform uses them.
    /// </summary>
    public class SettingsTests
    {
        private readonly MsSqlFactory _factory = new MsSqlFactory();

        [Fact]
        public void FactoryHandsOutRuntimeAndBuilders()
        {
            Assert.IsType<MsSqlRuntime>(_factory.Runtime());
            Assert.IsType<MsSqlRuntimeConfigBuilder>(_factory.RuntimeConfigBuilder());
            Assert.IsType<MsSqlOnPremisesConfigBuilder>(_factory.OnPremisesConfigBuilder());
            // The factory offers exactly one deployment item builder, and it is named
            // TemporaryTable. RunTests and the example program use that name as the key in
            // deploymentConfigs.
            Assert.Equal("TemporaryTable", Assert.Single(_factory.DocumentDeploymentItemConfigBuilders()).Name);
        }

        [Fact]
        public void TemplateSettingsKeepMultiLineScript()
        {
            var builder = (MsSqlRuntimeConfigBuilder)_factory.RuntimeConfigBuilder();
            // The script mixes \r\n with a lone \n, and the equality check requires the round trip
            // to keep both line endings exactly.
            builder.SqlScript = "SELECT 1\r\nFROM #People\nWHERE 1 = 1";
            var copy = (MsSqlRuntimeConfigBuilder)_factory.RuntimeConfigBuilder();
            copy.FromXml(builder.ToXml());
            Assert.Equal(builder.SqlScript, copy.SqlScript);

            // Whitespace-only XML must leave the script that was loaded before unchanged.
            copy.FromXml("  ");
            Assert.Equal(builder.SqlScript, copy.SqlScript);
        }

        [Fact]
        public void OnPremisesSettingsKeepConnectionString()
        {
            var builder = new MsSqlOnPremisesConfigBuilder("Data Source=127.0.0.1,1433;Initial Catalog=Sales;User ID=u;Password=p");
            var xml = builder.ToXml();
            // The same XML rebuilds the connection string when the flag is true and must throw
            // ArgumentException when it is false.
            Assert.Equal(builder.ConnectionString, new MsSqlOnPremisesConfigBuilder(xml, true).ConnectionString);
            Assert.Throws<ArgumentException>(() => new MsSqlOnPremisesConfigBuilder(xml, false));

            // Two ConnectionString elements are given, one nested. The builder must take the first
            // one in document order, so DataSource is "first".
            builder.LoadSettings(XDocument.Parse("<Root><A><ConnectionString>Data Source=first</ConnectionString></A><ConnectionString>Data Source=second</ConnectionString></Root>"));
            Assert.Equal("first", builder.ConnectionStringBuilder.DataSource);
        }

        [Fact]
        public void TemporaryTableSettingsComeBackFromXml()
        {
            var item = new TableDeploymentItemConfigBuilder { TableName = "People", ExtraData = "Name nvarchar(50), Age int", RowXPath = "/People/Person" };
            item.ColumnXPaths.AddRange(new[] { "@name", "Age" });
            var builder = _factory.DocumentDeploymentItemConfigBuilders().Single();
            // The item goes through the factory's builder and then into a plain
            // TableDeploymentItemConfigBuilder. So XML written by one must be readable by the
            // other, with all four fields and the column order kept.
            builder.FromXml(item.ToXml());

            var copy = new TableDeploymentItemConfigBuilder();
            copy.FromXml(builder.ToXml());
            Assert.Equal(item.TableName, copy.TableName);
            Assert.Equal(item.ExtraData, copy.ExtraData);
            Assert.Equal(item.RowXPath, copy.RowXPath);
            Assert.Equal(item.ColumnXPaths, copy.ColumnXPaths);
        }
    }
}
