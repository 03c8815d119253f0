using Makaretu.Dns;
using System.Net;

namespace Meltalor.Extractor.App;

/// <summary>
/// A LiHostFinder over multicast DNS: advertises serviceName on servicePort while discoverable,
/// and hands each instance that a query finds to addHost.
/// </summary>
public class LiMdnsHostFinder : LiHostFinder
{
    private readonly object _lock = new();
    private MulticastService _mdns;
    private ServiceDiscovery _discovery;
    private ServiceProfile _profile;

    private static DomainName ServiceType => new(serviceType.TrimEnd('.'));

    private ServiceDiscovery Discovery
    {
        get
        {
            lock (_lock)
            {
                if (_discovery == null)
                {
                    _mdns = new MulticastService();
                    _discovery = new ServiceDiscovery(_mdns);
                    _discovery.ServiceInstanceDiscovered += OnServiceInstanceDiscovered;
                    _mdns.AnswerReceived += (sender, e) => AddHosts(e.Message);
                    _mdns.Start();
                }
                return _discovery;
            }
        }
    }

    public override bool is_discoverable
    {
        get => _profile != null;
        set
        {
            lock (_lock)
            {
                if (value == is_discoverable)
                    return;
                if (value)
                {
                    _profile = new ServiceProfile(serviceName, ServiceType, (ushort)servicePort);
                    Discovery.Advertise(_profile);
                    Discovery.Announce(_profile);
                }
                else
                {
                    _discovery.Unadvertise(_profile);
                    _profile = null;
                }
            }
        }
    }

    protected override void start()
    {
        Discovery.QueryServiceInstances(ServiceType);
    }

    protected override void stop()
    {
        is_started = false;
    }

    private void OnServiceInstanceDiscovered(object sender, ServiceInstanceDiscoveryEventArgs e)
    {
        if (!is_started || !matchServiceName(e.ServiceInstanceName.Labels[0]))
            return;
        if (!AddHosts(e.Message))
            _mdns.SendQuery(e.ServiceInstanceName, type: DnsType.SRV);
    }

    /// <summary>Adds the instances whose SRV record (and address) the message carries.</summary>
    private bool AddHosts(Message message)
    {
        if (!is_started)
            return false;
        var records = message.Answers.Concat(message.AdditionalRecords).ToArray();
        var found = false;
        foreach (var srv in records.OfType<SRVRecord>().Where(x => matchServiceName(x.Name.Labels[0])))
        {
            // a message lists a host's addresses in no fixed order: pick one the same way each time,
            // one that isn't loopback first, so that the host is listed once and reachable
            var address = records.OfType<ARecord>().Where(x => x.Name == srv.Target).Select(x => x.Address)
                .OrderBy(IPAddress.IsLoopback).ThenBy(x => x.ToString()).FirstOrDefault();
            if (address == null)
                continue;
            addHost(new LiHostInfo { name = srv.Name.Labels[0], ip = address.ToString(), port = srv.Port });
            found = true;
        }
        return found;
    }

    public override void Dispose()
    {
        lock (_lock)
        {
            if (_profile != null)
                _discovery.Unadvertise(_profile);
            _profile = null;
            _discovery?.Dispose();
            _mdns?.Stop();
        }
    }
}
