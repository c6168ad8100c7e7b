using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Web.Script.Serialization;

static class Firmware
{
    /// <summary>
    /// Returns the firmware only when exactly one supported pad announced itself within 1.2 s and
    /// its product id matches pid; any exception, other count or mismatch gives null.
    /// </summary>
    internal static string Read(int pid)
    {
        try
        {
            using (var observer = new SeriesNative())
            {
                observer.Start();
                Thread.Sleep(1200);
                var serializer = new JavaScriptSerializer();
                // The round trip through the serializer turns anonymous objects into dictionaries
                // that can be read by key.
                var state = serializer.Deserialize<Dictionary<string, object>>(serializer.Serialize(observer.State()));
                var controllers = state["controllers"] as IList;
                if (controllers == null || controllers.Count != 1) return null;
                var device = controllers[0] as Dictionary<string, object>;
                if (device == null || System.Convert.ToInt32(device["vendorId"]) != 0x045e || System.Convert.ToInt32(device["productId"]) != pid) return null;
                var firmware = System.Convert.ToString(device["firmware"]);
                // A version of all zeros counts as unknown.
                return firmware == "0.0.0.0" ? null : firmware;
            }
        }
        catch { return null; }
    }
}
