/*
 * Runs one temporary-table deployment for an input document: it combines the item's configuration
 * with the XML document to produce table data, then hands that data to the deployer, which writes
 * it over the deployer's connection.
 */
using CloudStairsFramework.Domain.DocumentDeployment;
using CloudStairsFramework.Domain.DocumentDeployment.Table;

namespace MsSqlEnvironment.Deployments
{
    class TempTableItemRuntime
    {
        private readonly TempTableItemConfigBuilder _tableItemConfig;
        private readonly TempTableItemDeployer _deployer;
        
        internal TempTableItemRuntime(TempTableItemConfigBuilder tableItemConfig, TempTableItemDeployer deployer)
        {
            _tableItemConfig = tableItemConfig;
            _deployer = deployer;
        }

        public void Deploy(string xmlDocumentAsString)
        {
            var tableDeploymentItemData = new TableDeploymentItemBuilder(_tableItemConfig.ToConfigBuilder()).ToDeploymentItemData(xmlDocumentAsString);
            _deployer.Deploy(tableDeploymentItemData);
        }
    }
}
