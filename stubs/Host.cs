// Stand-in for the host's side: the agent and its plug-in manager, the collector base class with the
// host's Collect call, and the system-notification plug-in that delivers power and resume notices.
using System.Reflection;
using System.Runtime.ExceptionServices;
using DCF.Common.Logging;
using DCF.Interfaces;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.TechHub.Common
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CollectionMethodAttribute : Attribute
    {
    }
}

namespace Torritix.TechHub.Common.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DtpPluginAttribute : Attribute
    {
        public DtpPluginAttribute(string id, string name, string description)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; }
        public string Version { get; set; }
    }
}

namespace Torritix.TechHub.Common.PluginInterfaces.Instrumentation
{
    public class DatatypeValueChangedArg(DateTime changedTime, DatatypeId datatypeId, ItemId itemId) : EventArgs
    {
        public DateTime ChangedTime { get; } = changedTime;
        public DatatypeId DatatypeId { get; } = datatypeId;
        public ItemId ItemId { get; } = itemId;
    }
}

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    public abstract class BaseCollectorPlugin(string logId)
    {
        protected readonly IDtpLog _log = new DtpLog(logId);

        public event EventHandler<DatatypeValueChangedArg> DatatypeValueChanged;

        public virtual void OnStart()
        {
        }

        public virtual void OnStop()
        {
        }

        protected void OnDatatypeValueChanged(DatatypeValueChangedArg arg) => DatatypeValueChanged?.Invoke(this, arg);

        /// <summary>
        /// The host's call: runs the [CollectionMethod] whose item type names the datatype, and
        /// rethrows what that method threw.
        /// </summary>
        public IEnumerable<CollectionDatatypeItem> Collect(DatatypeId datatypeId, ItemId itemId, CancellationToken cancellationToken)
        {
            foreach (var method in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var itemType = method.ReturnType.GetGenericArguments().FirstOrDefault()?.GetGenericArguments().FirstOrDefault();
                if (method.GetCustomAttribute<CollectionMethodAttribute>() == null || itemType == null ||
                    ((IMetadataProvider<ICollectionDatatypeMetadata>)Activator.CreateInstance(itemType)).Metadata.DatatypeId != datatypeId)
                {
                    continue;
                }

                try
                {
                    return (IEnumerable<CollectionDatatypeItem>)method.Invoke(this, [itemId, cancellationToken]);
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Throw(e.InnerException!);
                }
            }

            throw new DtpException($"no collection method for the datatype {datatypeId}");
        }
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    public interface IPluginManager
    {
        IEnumerable<object> Plugins { get; }
    }
}

namespace DCF.Interfaces
{
    public interface IAgent
    {
        IPluginManager PluginManager { get; }
    }
}

namespace DCF.Common
{
    /// <summary>The host's agent: its plug-in manager holds the plug-ins it was given.</summary>
    public class Agent(params object[] plugins) : IAgent, IPluginManager
    {
        public IPluginManager PluginManager => this;
        public IEnumerable<object> Plugins => plugins;
    }
}

namespace Torritix.TechHub.Sdk.ClientCoreExtensions
{
    public static class PluginManagerExtensions
    {
        public static T FindPlugin<T>(this IPluginManager pluginManager) where T : class => pluginManager.Plugins.OfType<T>().FirstOrDefault();
    }
}

namespace Torritix.TechHub.Plugins.SystemNotification.Events
{
    public class PowerModeChangedEvent
    {
        public enum PowerMode
        {
            PBT_APMSUSPEND = 4,
            PBT_APMRESUMEAUTOMATIC = 18,
        }

        public PowerMode Mode { get; init; }
    }

    public class SuspendResumeNotificationEvent
    {
        public enum SuspendResumeType
        {
            PBT_APMSUSPEND = 4,
            PBT_APMRESUMEAUTOMATIC = 18,
        }

        public SuspendResumeType Type { get; init; }
    }
}

namespace Torritix.TechHub.Plugins.SystemNotification
{
    public interface IEventListener : IDisposable
    {
        Task RunAsync();
        void SetDelayInterval(TimeSpan delay);
    }

    public interface ISystemNotificationSupport
    {
        IEventListener GetEventListener<TEvent>(Action<TEvent> handler);
    }

    /// <summary>Hands each delivered notice to the running listeners of its type, after their delay.</summary>
    public class SystemNotificationPlugin : ISystemNotificationSupport
    {
        private readonly List<object> _listeners = [];

        public IEventListener GetEventListener<TEvent>(Action<TEvent> handler)
        {
            var listener = new Listener<TEvent>(this, handler);
            lock (_listeners) _listeners.Add(listener);
            return listener;
        }

        public Task Deliver<TEvent>(TEvent notice)
        {
            lock (_listeners)
            {
                return Task.WhenAll(_listeners.OfType<Listener<TEvent>>().Where(l => l.Running).Select(l => l.DeliverAsync(notice)).ToList());
            }
        }

        private sealed class Listener<TEvent>(SystemNotificationPlugin owner, Action<TEvent> handler) : IEventListener
        {
            private TimeSpan _delay = TimeSpan.Zero;
            public bool Running { get; private set; }

            public Task RunAsync()
            {
                Running = true;
                return Task.CompletedTask;
            }

            public void SetDelayInterval(TimeSpan delay) => _delay = delay;

            public async Task DeliverAsync(TEvent notice)
            {
                await Task.Delay(_delay);
                if (Running) handler(notice);
            }

            public void Dispose()
            {
                Running = false;
                lock (owner._listeners) owner._listeners.Remove(this);
            }
        }
    }
}
