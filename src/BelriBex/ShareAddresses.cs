using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BelriBex;

/// <summary>Адреса, по которым компьютер организатора слушает порт веб-приложения.</summary>
internal static class ShareAddresses
{
    /// <summary>
    /// Empty when no active adapter has an IPv4 address.
    /// </summary>
    public static IReadOnlyList<string> Urls(int port, string tournamentId) =>
        Hosts().Select(host => $"http://{host}:{port}/t/{tournamentId}").ToList();

    private static IEnumerable<string> Hosts()
    {
        var list = new List<IPAddress>();
        foreach (var card in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (card.OperationalStatus != OperationalStatus.Up)
                continue;
            var type = card.NetworkInterfaceType;
            if (type == NetworkInterfaceType.Loopback || type == NetworkInterfaceType.Tunnel)
                continue;
            // Only IPv4 is kept, so the host needs no brackets in the URL.
            foreach (var info in card.GetIPProperties().UnicastAddresses)
                if (info.Address.AddressFamily == AddressFamily.InterNetwork
                    && !IPAddress.IsLoopback(info.Address))
                    list.Add(info.Address);
        }
        return list.Select(address => address.ToString())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(Rank).ThenBy(address => address, StringComparer.Ordinal);
    }

    /// <summary>Точка доступа и локальная сеть выше домашних и рабочих.</summary>
    private static int Rank(string address)
    {
        // Must stay before the broader 192.168. check, which would also match these addresses and
        // rank them 1.
        if (address.StartsWith("192.168.137.", StringComparison.Ordinal)) return 0;
        if (address.StartsWith("192.168.", StringComparison.Ordinal)) return 1;
        if (address.StartsWith("10.", StringComparison.Ordinal)) return 2;
        if (address.StartsWith("172.", StringComparison.Ordinal)) return 3;
        return 4;
    }
}
