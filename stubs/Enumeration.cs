// Stand-in for Windows.Devices.Enumeration: lists, watches and checks access to the stand-in
// receivers of StandInDevice that are plugged in. Written from what WinUsbRC calls.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Stubs;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        internal DeviceInformation(string id)
        {
            Id = id;
        }

        public string Id { get; }

        /// <summary>
        /// Lists the devices plugged in now; every stand-in device is a serial one, so any
        /// selector matches them all.
        /// </summary>
        public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter)
        {
            IReadOnlyList<DeviceInformation> found = StandInDevice.Plugged().Select(d => new DeviceInformation(d.Id)).ToList();
            return Task.FromResult(found);
        }

        public static DeviceWatcher CreateWatcher(string aqsFilter)
        {
            return new DeviceWatcher();
        }
    }

    public sealed class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public sealed class DeviceWatcher
    {
        private static readonly List<DeviceWatcher> started = new List<DeviceWatcher>();

        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;

        public void Start()
        {
            lock (started)
            {
                started.Add(this);
            }
        }

        public void Stop()
        {
            lock (started)
            {
                started.Remove(this);
            }
        }

        // Tells every started watcher that the device with this Id is gone.
        internal static void OnRemoved(string id)
        {
            DeviceWatcher[] watchers;
            lock (started)
            {
                watchers = started.ToArray();
            }
            foreach (DeviceWatcher watcher in watchers)
            {
                watcher.Removed?.Invoke(watcher, new DeviceInformationUpdate(id));
            }
        }
    }

    public enum DeviceAccessStatus
    {
        Unspecified,
        Allowed,
        DeniedByUser,
        DeniedBySystem,
    }

    public sealed class DeviceAccessInformation
    {
        private DeviceAccessInformation(DeviceAccessStatus status)
        {
            CurrentStatus = status;
        }

        public DeviceAccessStatus CurrentStatus { get; }

        /// <summary>
        /// A plugged device is allowed; of one that is not, nothing is known.
        /// </summary>
        public static DeviceAccessInformation CreateFromId(string deviceId)
        {
            return new DeviceAccessInformation(StandInDevice.Find(deviceId) != null ? DeviceAccessStatus.Allowed : DeviceAccessStatus.Unspecified);
        }
    }
}
