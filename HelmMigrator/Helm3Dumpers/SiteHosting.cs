namespace HelmMigrator.Helm3Dumpers
{
    /// <summary>
    /// How a site is hosted: forwarding to a URL or physical hosting.
    /// </summary>
    abstract class SiteHosting
    {
    }
}
