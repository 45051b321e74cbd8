/*
 * Runs a configured SQL script against SQL Server after loading the input document into temporary
 * tables. SetSettings must be called before Run, because Run reads both the script settings and
 * the connection settings it stores. Run opens one connection, optionally switches its database,
 * deploys each requested item on that connection and then executes the script on it, so the script
 * can read temporary tables created in the same session. The script's result sets come back as one
 * XML string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using CloudStairsFramework.Domain.Configuration;
using CloudStairsFramework.Domain.Environments;
using System.Xml.Serialization;
using CloudStairsFramework.Domain.DocumentDeployment;
using CloudStairsFramework.Domain.DocumentDeployment.Table;
using MsSqlEnvironment.Deployments;

namespace MsSqlEnvironment
{
    public class MsSqlRuntime : IEnvironmentRuntime
    {
        private  MsSqlOnPremisesConfigBuilder _settings;
        private MsSqlRuntimeConfigBuilder _templateSettings;
        /// <summary>
        /// Maps a factory for an item's named config builder to a factory that binds that config
        /// and a connection into an item runtime; the key is invoked to read its Name when a
        /// deployment type is matched.
        /// </summary>
        private readonly Dictionary<Func<INamedConfigurationBuilder>, Func<INamedConfigurationBuilder, SqlConnection, TempTableItemRuntime>> _deploymentItemHandlers = new Dictionary<Func<INamedConfigurationBuilder>, Func<INamedConfigurationBuilder, SqlConnection, TempTableItemRuntime>>();

        public MsSqlRuntime()
        {
            // The cast holds because the config passed in is always created by this same entry's
            // key factory.
            _deploymentItemHandlers.Add(() => new TempTableItemConfigBuilder(),
                                        (itemConfig, sqlConn) => new TempTableItemRuntime((TempTableItemConfigBuilder)itemConfig, new TempTableItemDeployer(sqlConn)));
        }

        public void SetSettings(string templateSettings, string onPremisesSettings)
        {
            _templateSettings = new MsSqlRuntimeConfigBuilder();
            _templateSettings.FromXml(templateSettings);
            // Passing true selects the XML constructor; blank on-premises XML leaves a default
            // connection string builder.
            _settings = new MsSqlOnPremisesConfigBuilder(onPremisesSettings, true);
        }

        public string Run(string inputDocument,
            IDictionary<string, IEnumerable<string>> deploymentConfigs = null,
            IDictionary<string, object> inputVariables = null,
            IDictionary<string, object> inputInitVariables = null)
        {
            var conString = _settings.ConnectionString;
            // A Database init variable overrides the initial catalog: Database = Sales keeps
            // server and credentials from the stored string but connects to Sales.
            if (inputInitVariables != null && inputInitVariables.ContainsKey("Database"))
            {
                var sqlConStrBld = new SqlConnectionStringBuilder(conString);
                sqlConStrBld.InitialCatalog = inputInitVariables["Database"].ToString();
                conString = sqlConStrBld.ToString();
            }                

            using (var sqlConn = new SqlConnection(conString))
            {
                sqlConn.Open();
                // Deployment must come before the script and use the same sqlConn, because #
                // tables disappear when the session that created them ends.
                DeployInputDocument(inputDocument, deploymentConfigs, sqlConn);
                // Returning inside the using block still disposes the connection, which drops the
                // temporary tables once the result is read.
                return RunScript(_templateSettings.SqlScript, inputVariables, sqlConn);                
            }
        }

        private static string RunScript(string script, IDictionary<string, object> inputVariables, SqlConnection connection)
        {
            System.Diagnostics.Trace.TraceInformation("Run script started: {0}", script);
            using (var sqlCommand = connection.CreateCommand())
            using (var sqlDataAdapter = new SqlDataAdapter())
            {
                if (inputVariables != null)
                {
                    foreach (var variable in inputVariables)
                    {
                        // Each key becomes a SQL parameter name as given, so keys must match the
                        // names the script refers to.
                        sqlCommand.Parameters.AddWithValue(variable.Key, variable.Value);
                    }
                }
                sqlCommand.CommandText = script;
                sqlDataAdapter.SelectCommand = sqlCommand;
                var sqlDataSet = new DataSet("Results");
                // Fill adds one table per result set the script returns; GetXml renders them
                // inside a Results root element.
                sqlDataAdapter.Fill(sqlDataSet);
                return sqlDataSet.GetXml();
            }
        }

        private void DeployInputDocument(string inputDocument, IDictionary<string, IEnumerable<string>> deploymentConfigs, SqlConnection connection)
        {
            if (deploymentConfigs != null)
            {
                foreach (var deployment in deploymentConfigs)
                {
                    // Invokes each key factory to compare its Name with the requested type; with
                    // no match, FirstOrDefault yields a default pair whose Key is null.
                    var deploymentConfig = _deploymentItemHandlers.Where(dih => dih.Key().Name == deployment.Key).FirstOrDefault();
                    if (deploymentConfig.Key == null)
                        throw new ApplicationException(string.Format("Unsupported deployment type: {0}", deployment.Key));

                    foreach (var itemConfigXml in deployment.Value)
                    {
                        // A fresh config per XML entry, so settings from one item never carry over
                        // to the next.
                        var itemConfig = deploymentConfig.Key();
                        itemConfig.FromXml(itemConfigXml);

                        var itemRuntime = deploymentConfig.Value(itemConfig, connection);

                        itemRuntime.Deploy(inputDocument);
                    }
                }
            }
        }

    }
}
