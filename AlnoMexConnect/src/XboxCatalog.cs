/*
 * Maps Microsoft product ids, written in decimal, to Xbox controller, receiver and update-mode
 * names, transports and kinds. It also marks which USB models FirmwareJob may query for firmware,
 * and resolves Windows device paths to catalog entries.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

internal static class XboxCatalog
{
    internal sealed class Entry
    {
        /// <summary>
        /// 1118 is 0x045E, the same vendor id that FromPath's pattern requires.
        /// </summary>
        public int vendorId { get { return 1118; } }
        public int productId { get; set; }
        public string name { get; set; }
        public string transport { get; set; }
        public string kind { get; set; }
    }

    // Identificadores comunes de controladores Xbox.
    private static readonly Dictionary<int, Entry> Devices =
        new Dictionary<int, Entry> {
        {514,new Entry{productId=514,name="Xbox original Duke",transport="USB",kind="controller"}},
        {645,new Entry{productId=645,name="Xbox original Controller S",transport="USB",kind="controller"}},
        {647,new Entry{productId=647,name="Xbox original Controller S",transport="USB",kind="controller"}},
        {648,new Entry{productId=648,name="Xbox original Controller S",transport="USB",kind="controller"}},
        {649,new Entry{productId=649,name="Xbox original Controller S",transport="USB",kind="controller"}},
        {654,new Entry{productId=654,name="Xbox 360",transport="USB",kind="controller"}},
        {655,new Entry{productId=655,name="Xbox 360 / Play & Charge",transport="USB",kind="controller"}},
        {1817,new Entry{productId=1817,name="Xbox 360 Wireless Receiver",transport="Wireless adapter",kind="receiver"}},
        {657,new Entry{productId=657,name="Xbox 360 Wireless Receiver",transport="Wireless adapter",kind="receiver"}},
        {681,new Entry{productId=681,name="Xbox 360 Wireless Receiver",transport="Wireless adapter",kind="receiver"}},
        {721,new Entry{productId=721,name="Xbox One",transport="USB",kind="controller"}},
        {733,new Entry{productId=733,name="Xbox One",transport="USB",kind="controller"}},
        {739,new Entry{productId=739,name="Xbox Elite Series 1",transport="USB",kind="controller"}},
        {746,new Entry{productId=746,name="Xbox One S / One X (1708)",transport="USB",kind="controller"}},
        {736,new Entry{productId=736,name="Xbox One S / One X",transport="Bluetooth",kind="controller"}},
        {765,new Entry{productId=765,name="Xbox One S / One X",transport="Bluetooth",kind="controller"}},
        {2848,new Entry{productId=2848,name="Xbox One S / One X",transport="Bluetooth LE",kind="controller"}},
        {2816,new Entry{productId=2816,name="Xbox Elite Series 2",transport="USB",kind="controller"}},
        {2821,new Entry{productId=2821,name="Xbox Elite Series 2",transport="Bluetooth",kind="controller"}},
        {2850,new Entry{productId=2850,name="Xbox Elite Series 2",transport="Bluetooth LE",kind="controller"}},
        {2834,new Entry{productId=2834,name="Xbox Series X|S",transport="USB",kind="controller"}},
        {2835,new Entry{productId=2835,name="Xbox Series X|S",transport="Bluetooth LE",kind="controller"}},
        {2826,new Entry{productId=2826,name="Xbox Adaptive Controller",transport="USB",kind="controller"}},
        {2828,new Entry{productId=2828,name="Xbox Adaptive Controller",transport="Bluetooth",kind="controller"}},
        {2849,new Entry{productId=2849,name="Xbox Adaptive Controller",transport="Bluetooth LE",kind="controller"}},
        {742,new Entry{productId=742,name="Xbox Wireless Adapter",transport="Wireless adapter",kind="receiver"}},
        {766,new Entry{productId=766,name="Xbox Wireless Adapter",transport="Wireless adapter",kind="receiver"}},
        {722,new Entry{productId=722,name="Xbox One firmware update mode",transport="USB",kind="firmware"}}
    };

    /// <summary>
    /// Returns the shared Entry instance, or null for an unknown id. The setters are public, so a
    /// caller that changes the returned entry changes the catalog.
    /// </summary>
    internal static Entry Find(int pid)
    {
        Entry match;
        return Devices.TryGetValue(pid, out match) ? match : null;
    }

    internal static bool OneOrSeriesUsb(int pid)
    {
        // Matches the USB Xbox One entries 721, 733 and 746, and the USB Xbox Series X|S entry
        // 2834.
        return pid == 721 || pid == 733 || pid == 746 || pid == 2834;
    }

    internal static bool FirmwareQueryUsb(int pid)
    {
        // Adds the USB Elite Series 1, Elite Series 2 and Adaptive Controller ids to the set
        // above. Prepare takes its native inspect-and-update path only for ids in this set.
        return OneOrSeriesUsb(pid) || pid == 739 ||
            pid == 2816 || pid == 2826;
    }

    internal static Entry[] Entries()
    {
        // Each call builds a new array sorted by productId, but the array holds the same Entry
        // objects as the dictionary.
        List<Entry> list = new List<Entry>(Devices.Values);
        list.Sort(delegate(Entry a, Entry b) {
            return a.productId.CompareTo(b.productId); });
        return list.ToArray();
    }

    internal static Entry FromPath(string path)
    {
        // Case-insensitive, and the four hex digits must be followed by & or #. For example,
        // "USB\VID_045E&PID_02EA&..." gives 0x02EA = 746, "Xbox One S / One X (1708)". A null path
        // is matched as empty and returns null.
        Match parsed = Regex.Match(path ?? "", "vid_045e&pid_([0-9a-f]{4})(?=[&#])",
            RegexOptions.IgnoreCase);
        return parsed.Success
            ? Find(System.Convert.ToInt32(parsed.Groups[1].Value, 16))
            : null;
    }
}
