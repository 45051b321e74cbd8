/*
 * Supplies the SQL Server environment's parts to the framework: a new runtime, builders for the
 * script settings and the connection settings, and the item configuration builders offered for
 * document deployments.
 */
using System.Collections.Generic;
using CloudStairsFramework.Domain.Configuration;
using CloudStairsFramework.Domain.DocumentDeployment;
using CloudStairsFramework.Domain.Environments;
using MsSqlEnvironment.Deployments;

namespace MsSqlEnvironment
{
    public class MsSqlFactory : IEnvironmentFactory
    {
        public IEnvironmentRuntime Runtime()
        {
            return new MsSqlRuntime();
        }

        public IConfigurationBuilder RuntimeConfigBuilder()
        {
            return new MsSqlRuntimeConfigBuilder();
        }

        public IConfigurationBuilder OnPremisesConfigBuilder()
        {
            return new MsSqlOnPremisesConfigBuilder();
        }

        /// <summary>
        /// TempTableItemConfigBuilder is the one item type offered here, matching the single
        /// handler MsSqlRuntime registers.
        /// </summary>
        public IEnumerable<INamedConfigurationBuilder> DocumentDeploymentItemConfigBuilders()
        {
            return new List<INamedConfigurationBuilder>
                       {
                           new TempTableItemConfigBuilder()
                       };
        }

    }
}
