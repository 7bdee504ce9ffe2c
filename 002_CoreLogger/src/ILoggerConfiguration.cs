namespace Core.Logger
{
    /// <summary>
    /// Settings handed to a provider's Init; each provider's caller supplies its own.
    /// </summary>
    public interface ILoggerConfiguration
    {
    }
}
