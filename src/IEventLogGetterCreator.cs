namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Creates the getter that one collection reads its events through.
    /// </summary>
    internal interface IEventLogGetterCreator
    {
        EventLogGetter Create();
    }
}
