using Iot.Common.Services;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Management;
using System.Windows;
using Iot.Common.Models.Serial;
using Microsoft.Extensions.DependencyInjection;

namespace IotControlDradato2025.Services;

/// <summary>
/// Monitors attached and detached USB devices
/// </summary>
public class UsbMonitor : IDisposable
{
    private readonly ILogger                          log;
    private readonly IServiceProvider                 services;
    private readonly Models.IotControlSettings        settings;

    /// <summary>
    /// Creates the monitor and starts watching device changes
    /// </summary>
    /// <param name="services"></param>
    /// <param name="logger"></param>
    /// <param name="settings"></param>
    public UsbMonitor(IServiceProvider services, ILoggerProvider logger, Models.IotControlSettings settings)
    {
        log          = logger.CreateLogger("USBDetect");
        // Assigned before the watchers start, so an event arriving at once finds the settings.
        this.services = services;
        this.settings = settings;
        // The first list is read before the watchers start, so the first attach event has an old
        // list to compare against and can tell which ports are new.
        currentPorts = SerialPortScanner.ListSerialPorts();

        // Event type 2 is device arrival and 3 is device removal. Each gets its own watcher, so a
        // single Dispose has to stop both.
        var query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent  WHERE EventType = 2");
        watcherAttached = new ManagementEventWatcher(query);
        watcherAttached.EventArrived += DeviceInsertedEvent;
        watcherAttached.Start();

        query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent  WHERE EventType = 3");
        watcherDetached = new ManagementEventWatcher(query);
        watcherDetached.EventArrived += DeviceRemovedEvent;
        watcherDetached.Start();
    }

    /// <summary>
    /// Is active?
    /// </summary>
    public bool Active             => watcherAttached != null;

    /// <summary>
    /// are auto connect enabled
    /// </summary>
    private bool enabledAuto { get; set; } = true;

    /// <summary>
    /// On device list changed
    /// </summary>
    public event Action?                 DeviceListChanged;

    /// <summary>
    /// see <see cref="ManagementEventWatcher"/> 
    /// </summary>
    private ManagementEventWatcher? watcherAttached;

    /// <summary>
    /// see <see cref="ManagementEventWatcher"/> 
    /// </summary>
    private ManagementEventWatcher? watcherDetached;

    /// <summary>
    /// currently port list
    /// </summary>
    private List<SerialPortInfo>?    currentPorts;

    /// <summary>
    /// On list port, opend as list, the first time
    /// </summary>
    public List<SerialPortInfo>? Ports
    {
        get
        {
            // The getter only reloads when no list was ever loaded. Afterwards it returns a copy
            // taken under the lock, so callers can enumerate it while an event thread swaps the
            // list.
            if (currentPorts == null)
            {
                return ReloadPortList();
            }

            lock (listLock)
            {
                return currentPorts.ToList();
            }
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (watcherAttached != null)
        {
            watcherAttached.Stop();
            watcherAttached.Dispose();
            watcherAttached                       =  null;
        }

        if (watcherDetached != null)
        {
            watcherDetached.Stop();
            watcherDetached.Dispose();
            watcherDetached                       =  null;
        }
    }

    /// <summary>
    /// Read port from serial port collections
    /// </summary>
    /// <param name="execBeforeAssign"></param>
    /// <returns></returns>
    public List<SerialPortInfo>? ReloadPortList(Action<List<SerialPortInfo>?, List<SerialPortInfo>?>? execBeforeAssign=null)
    {
        // The scan runs outside the lock so a slow enumeration does not block readers of Ports.
        // Only the reference swap is guarded.
        var s = SerialPortScanner.ListSerialPorts();
        var o = currentPorts;
        
        lock (listLock)
        {
            currentPorts = s;
        }

        // The callback runs after the new list is assigned, despite its name. It receives the new
        // list first and the previous list second.
        execBeforeAssign?.Invoke(s,o);

        return s?.ToList();
    }

    /// <summary>
    /// Enable auto connect
    /// </summary>
    public bool EnabledAuto    
    {
        get => enabledAuto;
        set => enabledAuto = value;
    }

    /// <summary>
    /// On device inserted event
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void DeviceInsertedEvent(object? sender, EventArrivedEventArgs e)
    {
        var doFireEvent = false;

        // Inserted and removed events arrive on management threads. This lock serializes reload
        // and auto connect, so each delta is computed against the list left by the previous event.
        lock (listEventProcess)
        {

            if (ShouldHandleEvent())
            {
                ReloadPortList(AutoStartDevices);

                doFireEvent = true;
            }
        }

        // Listeners are raised outside the lock. A handler that reads Ports or blocks will not
        // hold up the next device event, and its exceptions are swallowed so they cannot break the
        // watcher thread.
        if (doFireEvent)
        {
            try
            {
                DeviceListChanged?.Invoke();
            }
            catch
            {
                // ignored
            }
        }
    }

    /// <summary>
    /// On device removed
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void DeviceRemovedEvent(object? sender, EventArrivedEventArgs e)
    {
        var doFireEvent = false;

        lock (listEventProcess)
        {
            if (ShouldHandleEvent())
            {
                ReloadPortList();

                doFireEvent = true;
            }
        }

        if (doFireEvent)
        {
            try
            {
                DeviceListChanged?.Invoke();
            }
            catch
            {
                // ignored
            }
        }
    }

    /// <summary>
    /// Auto connect newly attached devices after the port list was reloaded
    /// </summary>
    /// <param name="newList"></param>
    /// <param name="oldList"></param>
    private void AutoStartDevices(List<SerialPortInfo>? newList, List<SerialPortInfo>? oldList)
    {
        // Auto connect needs both lists. A null old list would make every port look new, so that
        // case is skipped.
        if (settings.SerialAutoConnect.Count == 0                   || 
            newList                          == null                || 
            oldList                          == null                || 
            newList.Count                    == 0                   || 
            !enabledAuto)
        {
            return;
        }

        // Read Delta
        var delta = newList
            .Where(r => oldList.All(s => s.Port != r.Port) && settings.SerialAutoConnect.Any(s => r.Title.Contains(s)))
            .ToList();

        if (delta is { Count: > 0 })
        {
            log.LogTrace("NEW Serial detected: {COUNT}", delta.Count);
            foreach (var item in delta)
            {
                // Invoke blocks this event thread until the dialog call returns on the UI thread,
                // while listEventProcess is still held.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var win = services.GetRequiredService<UiDialogs.DialogSerialConnect>();
                    win.Owner = services.GetRequiredService<MainWindow>();
                    win.AutoConnect(item);
                });
            }
        }
        else
        {
            log.LogTrace("New device attached, but not for auto connect");
        }
    }

    /// <summary>
    /// usb event process!
    /// </summary>
    private object listEventProcess = new object();

    /// <summary>
    /// Should the device event be handled
    /// </summary>
    /// <returns></returns>
    private bool ShouldHandleEvent()
    {
        return true;
    }

    /// <summary>
    /// Object lock
    /// </summary>
    private object listLock = new object();

    /// <summary>
    /// Last event execute
    /// </summary>
    private DateTime    timeEventCalled;

    /// <summary>
    /// Last event id
    /// </summary>
    private string?     last_event_id_remove;
}
