// Stand-in for WMI (System.Management), which Mono does not implement. It lists the plugged USB
// devices from a text file, one device a line (for example USB\VID_D44F&PID_0803\5&1A2B): the file
// named by the environment variable USB_DEVICES, else usb-devices.txt beside the program.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        /// <summary>
        /// The query is ignored in this stub, unlike System.Management, which runs it against WMI:
        /// every Get gives the same device lines, whatever the query asks for.
        /// </summary>
        public ManagementObjectSearcher(string queryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            var path = Environment.GetEnvironmentVariable("USB_DEVICES");
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "usb-devices.txt");
            }
            var list = new List<ManagementObject>();
            if (File.Exists(path))
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Trim().Length > 0)
                        {
                            list.Add(new ManagementObject(line.Trim()));
                        }
                    }
                }
            }
            return new ManagementObjectCollection(list);
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> mItems;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            mItems = items;
        }

        public IEnumerator GetEnumerator() => mItems.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly string mDeviceId;

        internal ManagementObject(string deviceId)
        {
            mDeviceId = deviceId;
        }

        public override string ToString() => mDeviceId;
    }
}
