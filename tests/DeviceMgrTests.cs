using System.Reflection;
using LibDevices;
using Xunit;

namespace Tests;

public class DeviceMgrTests
{
    [Fact]
    public void ChipsFolderDescriptionsAreKeyedByDeviceId()
    {
        // The log takes the working folder it first sees; it keeps the test run's.
        RLog.Log.Instance();
        var old = Directory.GetCurrentDirectory();
        var dir = Path.Combine(Path.GetTempPath(), "tps32mx-chips-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "chips"));
        File.WriteAllText(Path.Combine(dir, "chips", "a.json"), "{\"DeviceID\": 1128}");
        File.WriteAllText(Path.Combine(dir, "chips", "b.json"), "{\"DeviceID\": 1040}");
        File.WriteAllText(Path.Combine(dir, "chips", "c.txt"), "{\"DeviceID\": 1}");
        // A second file of chip 1128 and a malformed one leave the others loaded.
        File.WriteAllText(Path.Combine(dir, "chips", "d.json"), "{\"DeviceID\": 1128}");
        File.WriteAllText(Path.Combine(dir, "chips", "e.json"), "{\"DeviceID\": ");
        DeviceMgr mgr;
        // DeviceMgr reads chips/ in the working folder of its first use, once per process.
        Directory.SetCurrentDirectory(dir);
        try
        {
            mgr = DeviceMgr.Instance();
        }
        finally
        {
            Directory.SetCurrentDirectory(old);
            Directory.Delete(dir, true);
        }
        var devices = (Dictionary<uint, Device>)typeof(DeviceMgr).GetField("devices", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(mgr)!;
        Assert.Equal(new uint[] { 1040, 1128 }, devices.Keys.OrderBy(k => k));
        Assert.Equal(1128u, devices[1128].DeviceID);
    }
}
