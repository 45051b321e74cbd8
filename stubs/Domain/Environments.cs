// Stand-in for the platform's domain library: the interfaces that an environment plug-in implements.
using System.Collections.Generic;
using CloudStairsFramework.Domain.Configuration;

namespace CloudStairsFramework.Domain.Environments
{
    /// <summary>
    /// The entry point that the platform loads: it hands out the runtime and the settings builders.
    /// </summary>
    public interface IEnvironmentFactory
    {
        IEnvironmentRuntime Runtime();

        IConfigurationBuilder RuntimeConfigBuilder();

        IConfigurationBuilder OnPremisesConfigBuilder();

        IEnumerable<INamedConfigurationBuilder> DocumentDeploymentItemConfigBuilders();
    }

    /// <summary>
    /// Runs one request: the input document, its deployment items by builder Name, and its variables.
    /// </summary>
    public interface IEnvironmentRuntime
    {
        void SetSettings(string templateSettings, string onPremisesSettings);

        string Run(string inputDocument,
            IDictionary<string, IEnumerable<string>> deploymentConfigs = null,
            IDictionary<string, object> inputVariables = null,
            IDictionary<string, object> inputInitVariables = null);
    }
}
