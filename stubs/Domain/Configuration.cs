// Stand-in for the platform's domain library: the configuration builder interfaces.
namespace CloudStairsFramework.Domain.Configuration
{
    /// <summary>
    /// Settings that are stored by the platform as XML.
    /// </summary>
    public interface IConfigurationBuilder
    {
        void FromXml(string configurationXml);

        string ToXml();
    }

    /// <summary>
    /// A configuration builder that the platform lists and selects by its Name.
    /// </summary>
    public interface INamedConfigurationBuilder : IConfigurationBuilder
    {
        string Name { get; }

        string Description { get; }
    }
}
