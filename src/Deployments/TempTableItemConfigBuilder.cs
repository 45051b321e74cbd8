/*
 * Wraps a table deployment configuration builder and offers it under the name TemporaryTable, so a
 * temporary-table item can be listed and configured alongside other named builders. XML loading
 * and saving, and each table property, pass straight through to the wrapped builder, so both views
 * hold the same state. TableSpec is kept in the wrapped builder's ExtraData.
 */
using System.Collections.Generic;
using CloudStairsFramework.Domain.Configuration;
using CloudStairsFramework.Domain.DocumentDeployment.Table;

namespace MsSqlEnvironment.Deployments
{
    class TempTableItemConfigBuilder : INamedConfigurationBuilder
    {
        public void FromXml(string configurationXml)
        {
            _tableDeplymentItemBuilder.FromXml(configurationXml);
        }

        public string ToXml()
        {
            return _tableDeplymentItemBuilder.ToXml();
        }

        /// <summary>
        /// Returns the wrapped instance itself, so the runtime builds deployment data from exactly
        /// what FromXml loaded into it.
        /// </summary>
        internal TableDeploymentItemConfigBuilder ToConfigBuilder()
        {
            return _tableDeplymentItemBuilder;
        }

        public string Name
        {
            get { return "TemporaryTable"; }
        }

        public string Description
        {
            get { return "Provides access to a document data as a temporary table"; }
        }


        private TableDeploymentItemConfigBuilder _tableDeplymentItemBuilder = new TableDeploymentItemConfigBuilder();

        public string TableName
        {
            get { return _tableDeplymentItemBuilder.TableName; }
            set { _tableDeplymentItemBuilder.TableName = value; }
        }

        public string TableSpec
        {
            get { return _tableDeplymentItemBuilder.ExtraData; }
            set { _tableDeplymentItemBuilder.ExtraData = value; }
        }

        public string RowXPath
        {
            get { return _tableDeplymentItemBuilder.RowXPath; }
            set { _tableDeplymentItemBuilder.RowXPath = value; }
        }

        /// <summary>
        /// Has no setter; callers change the column XPaths through the returned list.
        /// </summary>
        public List<string> ColumnXPaths
        {
            get { return _tableDeplymentItemBuilder.ColumnXPaths; }
        }
    }
}
