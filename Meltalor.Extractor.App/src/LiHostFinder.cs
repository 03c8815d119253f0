/*
 * Base class for discovering peer hosts that advertise a service whose name starts with a fixed
 * prefix. The first call to search starts the subclass's discovery and a shared one-shot 10-second
 * timer whose expiry calls stop; each call returns the hosts seen in the last 15 seconds.
 * Subclasses report found services through addHost, which strips the prefix, keeps one entry per
 * IP address and timestamps it. The host list and the started flag are guarded by one lock, and
 * init must supply the device name and port before serviceName and servicePort are meaningful.
 */
using System.Timers;

namespace Meltalor.Extractor.App;

public abstract class LiHostFinder : IDisposable
{
    public const string serviceType = "_www._tcp.";
    private const string _serviceNamePrefix = "meltalor - ";

    private string _deviceName;
    private const int discoveryTimeout = 10;
    private bool _is_started;


    protected abstract void start();
    protected abstract void stop();
    public abstract bool is_discoverable { get; set; }
    public abstract void Dispose();

    /// <summary>
    /// The name this device advertises, e.g. a device name of X gives "meltalor - X".
    /// </summary>
    public string serviceName => _serviceNamePrefix + _deviceName;
    public int servicePort { get; private set; }

    public static bool matchServiceName(string serviceName)
    {
        // IndexOf returning 0 means the name begins with the prefix; a null or empty name is
        // rejected first so IndexOf is never called on null.
        return !string.IsNullOrEmpty(serviceName) && serviceName.IndexOf(_serviceNamePrefix) == 0;
    }

    private class LiHostInfoTime
    {
        public LiHostInfo hostInfo;
        public DateTime dateTime = DateTime.Now;
    }

    private readonly List<LiHostInfoTime> _hosts = new();
    private readonly object objectLock = new();
    /// <summary>
    /// Static, so every instance shares one timer and each constructor subscribes its own handler
    /// to it; 10 * 1000.0 gives 10000 ms.
    /// </summary>
    private static System.Timers.Timer discoveryTimer = new(discoveryTimeout * 1000.0);

    public LiHostFinder()
    {
        discoveryTimer.Elapsed += timer_Elapsed;
        // AutoReset false makes the timer fire once per Start, so discovery runs for a single
        // 10-second window per start.
        discoveryTimer.AutoReset = false;
        discoveryTimer.Enabled = false;
    }

    internal void init(string deviceName, int servicePort)
    {
        this._deviceName = deviceName;
        this.servicePort = servicePort;
    }

    private void timer_Elapsed(object sender, ElapsedEventArgs e)
    {
        lock (objectLock)
        {
            // Stops discovery only if it was started; the check and stop run under the same lock
            // that search uses to start it.
            if (is_started) stop();
        }
    }

    private void removeOldHosts()
    {
        lock (objectLock)
        {
            _hosts.RemoveAll((x) =>
            {
                // 10 * 1.5 = 15 seconds, so a host survives one and a half discovery windows after
                // it was last reported.
                return (DateTime.Now - x.dateTime).TotalSeconds > discoveryTimeout * 1.5;
            });
        }
    }

    internal LiHostInfo[] search()
    {
        lock (objectLock)
        {
            // Discovery and the timer are started only on the first call while not started; later
            // calls just read the current list.
            if (!is_started)
            {
                is_started = true;
                start();
                discoveryTimer.Start();
            }

            removeOldHosts();
            return _hosts.Select(x => x.hostInfo).ToArray();
        }
    }

    protected bool is_started
    {
        // The lock is re-entrant, so search and timer_Elapsed can read this while already holding
        // objectLock.
        get { lock (objectLock) return _is_started; }
        set { lock (objectLock) _is_started = value; }
    }

    protected void addHost(LiHostInfo hostInfo)
    {
        // Any host whose name lacks the prefix throws, so the Substring below always has at least
        // the prefix length to cut.
        if (!matchServiceName(hostInfo.name))
            throw new Exception("the name of the host does not match to the rule!");

        // Works on a shallow copy so the caller's object keeps its full name.
        hostInfo = (LiHostInfo)hostInfo.Clone();
        hostInfo.name = hostInfo.name.Substring(_serviceNamePrefix.Length);

        lock (objectLock)
        {
            // Any earlier entry with the same IP is dropped, so a repeated report replaces the
            // host and refreshes its timestamp.
            _hosts.RemoveAll(x => x.hostInfo.ip == hostInfo.ip);
            _hosts.Add(new LiHostInfoTime { hostInfo = hostInfo });
            removeOldHosts();
        }
    }
}
