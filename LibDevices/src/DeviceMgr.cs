/*
 * Keeps one process-wide table of chip descriptions keyed by DeviceID, loaded once when the static
 * field initializes. Each .json file in a chips folder is deserialized into a Device, and files
 * that fail to parse are skipped.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace LibDevices {
    public class DeviceMgr {
        static readonly DeviceMgr mgr = new DeviceMgr();

        private Dictionary<uint, Device> devices = new();

        public static DeviceMgr Instance()
        {
            return mgr;
        }

        private DeviceMgr() {
            LoadDevices();
        }

        private void LoadDevices() {
            // This path is relative to the working directory, so which folder is read depends on
            // where the process was started.
            var progPath = System.IO.Directory.GetCurrentDirectory();
            var path = progPath + "/chips";
            if (!System.IO.Directory.Exists(path)) {
                System.IO.Directory.CreateDirectory(path);
            }
            // Only top-level files are listed, and the extension check below is case-sensitive, so
            // .JSON files are ignored.
            var files = System.IO.Directory.GetFiles(path);
            foreach(var file in files) {
                var fi = new System.IO.FileInfo(file);
                if (fi.Extension == ".json") {
                    var device = LoadDeviceInfo(file);
                    if (device != null) {
                        // Of two files describing the same chip, the one read last is kept.
                        devices[device.DeviceID] = device;
                    }
                }
            }
        }

        private Device? LoadDeviceInfo(String fileName) {
            // Read errors fall outside the try, so they escape the static initializer wrapped in a
            // TypeInitializationException.
            var data = System.IO.File.ReadAllText(fileName);
            // A file holding the JSON literal null, or malformed JSON, yields null here and is
            // skipped.
            try {
                var device = JsonSerializer.Deserialize<Device>(data);
                return device;
            }
            catch (JsonException) {
                return null;
            }
        }
    }
}
