using System.Collections.Concurrent;
using System.Diagnostics;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Plugins.SystemNotification;
using Torritix.TechHub.Plugins.SystemNotification.Events;
using Torritix.TechHub.Sdk.ClientCoreExtensions;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.TechHub.Plugins;

/// <summary>
/// EventLogCollector plugin's implementation, collecting OS Uptime Information.
/// Read more at docs/DesignDocument/Plugins/EventLogCollector.md#OS-Uptime-Info-Data.
/// </summary>
public partial class EventLogCollector
{
    /// <summary>
    /// Called after in OnStart during plugin startup.
    /// </summary>
    private void OnStartOfEventLogSuspendResume()
    {
        InitializeSuspendResume();
        // Both tasks are started without awaiting; they handle their own errors and stop through
        // _cancellation.
        UpdateProcessCreationAuditStateAsync();
        PeriodicRetrievingTriggerAsync();
        _retrieveThread = new Thread(RetrieveOsUptimeInfoInBackground)
        {
            IsBackground = true,
            Name = "OsUpTimePollingThread",
        };

        _retrieveThread.Start();
    }

    /// <summary>
    /// Called after in OnStop during plugin shutdown.
    /// </summary>
    private void OnStopOfEventLogSuspendResume()
    {
        using (DebugEx.TraceEntryAndExit())
        {
            // Cancel first, then Set, so the thread wakes, sees the cancellation and exits;
            // otherwise Join would block forever on WaitOne.
            _cancellation.Cancel();
            _signal.Set();
            _retrieveThread.Join();

            try
            {
                _powerModeEventListener?.Dispose();
            }
            catch (Exception ex)
            {
                _log.Error("failed to unsubscribe power mode change event").Debug(ex);
            }

            try
            {
                _suspendResumeEventListener?.Dispose();
            }
            catch (Exception ex)
            {
                _log.Error("failed to unsubscribe suspend resume event").Debug(ex);
            }
        }
    }

    /// <summary>
    /// <see cref="SuspendResumeNotificationEvent"/> handler invoked when the OS is suspending and resuming after system wake UP.
    /// </summary>
    /// <param name="e">The event</param>
    private void OnSuspendResumeNotification(SuspendResumeNotificationEvent e)
    {
        // Only an automatic resume triggers a collection; suspend and other notification types are
        // ignored.
        if (e.Type == SuspendResumeNotificationEvent.SuspendResumeType.PBT_APMRESUMEAUTOMATIC)
        {
            _signal.Set();
        }
    }

    /// <summary>
    /// <see cref="PowerModeChangedEvent"/> handler invoked when the power mode (such as AC, Battery, etc) is changed.
    /// </summary>
    /// <param name="e">The event</param>
    private void OnPowerModeChanged(PowerModeChangedEvent e)
    {
        if (e.Mode == PowerModeChangedEvent.PowerMode.PBT_APMRESUMEAUTOMATIC)
        {
            _signal.Set();
        }
    }

    /// <summary>
    /// Get <see cref="ISystemNotificationSupport" /> and <see cref="IEventListener"/> instances, subscribe power and suspend or resume events policy.
    /// </summary>
    private void InitializeSuspendResume()
    {
        using (DebugEx.TraceEntryAndExit())
        {
            try
            {
                _sns = _agent.PluginManager.FindPlugin<ISystemNotificationSupport>();
                if (_sns == null)
                {
                    throw new PluginNotReadyException("plugin of ISystemNotificationSupport is not found");
                }
                _powerModeEventListener = _sns.GetEventListener<PowerModeChangedEvent>(OnPowerModeChanged);
                _powerModeEventListener.RunAsync();
                _suspendResumeEventListener = _sns.GetEventListener<SuspendResumeNotificationEvent>(OnSuspendResumeNotification);
                // Resume notifications arrive after a 20-second delay.
                _suspendResumeEventListener.SetDelayInterval(TimeSpan.FromSeconds(20));
                _suspendResumeEventListener.RunAsync();
            }
            catch (Exception ex)
            {
                _log.Error("failed to subscribe the power mode change event").Debug(ex);
            }
        }
    }

    /// <summary>
    /// Collect OS Uptime information, it can be invoked in polling thread or suspend
    /// resume event or power mode changed handler.
    /// </summary>
    /// <param name="itemId">The id used when collecting data.</param>
    /// <param name="cancellationToken">The cancellation token stopping the work if needed.</param>
    /// <returns>A list of OS Uptime (which is never more than one).</returns>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when a non existing itemId is requested.</exception>
    [CollectionMethod]
    private List<CollectionDatatypeItem<OperatingSystemUptimeInfo>> CollectOsUptimeInfo(ItemId itemId, CancellationToken cancellationToken)
    {
        // All-items and the single default id are accepted; any other specific id throws.
        if (itemId.IsSpecific && itemId != _defaultOSUptimeItemId)
        {
            throw new ArgumentOutOfRangeException($"the item '{itemId}' does not exist");
        }

        lock (_queuedCollectionData)
        {
            var result = new List<CollectionDatatypeItem<OperatingSystemUptimeInfo>>();

            // the collected event data can be queued when the audit policy of 'Process Creation' is disabled.
            // throws an exception for retrieving new event data if the audit policy of 'Process Creation' is disabled.
            if (!_queuedCollectionData.Any())
            {
                if (_isProcessCreationEnabled == false)
                {
                    throw new DtpException("audit policy of 'Process Creation' is disabled");
                }
                return new List<CollectionDatatypeItem<OperatingSystemUptimeInfo>>();
            }

            // All queued batches are drained into one result, so each collected batch is handed
            // out only once.
            while (_queuedCollectionData.Any())
            {
                var item = _queuedCollectionData.Dequeue();
                result.AddRange(item);
            }

            return result;
        }
    }

    /// <summary>
    /// This method runs in the polling thread and collect OS uptime data after the polling thread
    /// is woken up by calling _signal.Set().
    /// </summary>
    private void RetrieveOsUptimeInfoInBackground()
    {
        OSUptimeInfoHandler handler = new OSUptimeInfoHandler(_log, _dateTimePersistentStore, _signal, _cancellation.Token);
        var cancelToken = _cancellation.Token;

        while (!cancelToken.IsCancellationRequested)
        {
            // The AutoResetEvent collapses several Set calls made while a collection is running
            // into a single extra run.
            _signal.WaitOne();

            if (cancelToken.IsCancellationRequested)
            {
                // The thread is being stopped by host, do out.
                return;
            }

            UpdateCollectionProcessStartTime();
            handler._collectedFromTime = GetLastCollectingTimeByEvent(nameof(OperatingSystemUptimeInfo));

            try
            {
                var collectResult = CollectDataHelper<OperatingSystemUptimeInfo, OSUptimeInfoHandler>(handler, _defaultOSUptimeItemId, cancelToken);
                // The watermark advances, to this run's start, only after a collection succeeds. An
                // exception is logged and leaves it unchanged, so the next signal retries the same window.
                SetLastCollectingTimeByEvent(nameof(OperatingSystemUptimeInfo), CollectionProcessStartTime);

                _retrievingInterval = _phaseTwoRetrievingInterval;

                lock (_queuedCollectionData)
                {
                    _queuedCollectionData.Enqueue(collectResult);
                }

                // Listeners are notified after enqueuing, so a pull triggered by the notification
                // finds the data.
                OnDatatypeValueChanged(new DatatypeValueChangedArg(CollectionProcessStartTime, _suspendResumeDatatypeId, _defaultOSUptimeItemId));
            }
            catch (Exception ex)
            {
                _log.Error("failed to collect OS uptime data").Debug(ex);
            }
        }
    }

    private const int PBT_APMRESUMEAUTOMATIC = 18;
    private const int PBT_APMSUSPEND = 4;

    ISystemNotificationSupport _sns;

    private IEventListener _powerModeEventListener;
    private IEventListener _suspendResumeEventListener;
    private Thread _retrieveThread;

    private TimeSpan _retrievingInterval = _phaseOneRetrievingInterval;
    private readonly AutoResetEvent _signal = new AutoResetEvent(false);
    private DateTime _collectionProcessStartUtcTime;
    private bool? _isProcessCreationEnabled = null;
    private readonly Queue<List<CollectionDatatypeItem<OperatingSystemUptimeInfo>>> _queuedCollectionData = new Queue<List<CollectionDatatypeItem<OperatingSystemUptimeInfo>>>();
    private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
    private readonly ItemId _defaultOSUptimeItemId = new("OperatingSystemUptimeInfo_0");
    private readonly DatatypeId _suspendResumeDatatypeId = ((DatatypeMetadata<CollectionDatatypeMetadata>)new OperatingSystemUptimeInfo().Metadata).DatatypeId;
}
