// Stand-in for CoruscantLibrary, the maker's XENEON EDGE USB library, which can't be had; the display
// is not on this machine either. LcdDevice drives one simulated XENEON EDGE, shared by the process.
// The display is plugged in while XENEON_EDGE_STM holds its STM version; XENEON_EDGE_RTD holds its RTD
// flash version and XENEON_EDGE_SN its serial number: what it is flashed or written with is stored there.
// It answers in runtime mode (VID 6940, PID 7437) or in boot mode (PID 8191), one reply after another,
// each on a worker thread after a short delay.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CoruscantLibrary
{
    public enum DataType { Device, RemoveDevice, GetFSVersionAcked, GetDevInfoAcked, Progress, OpenBoadAcked }

    public class MsgInfo
    {
        public DataType Type { get; set; }
        public int Progress { get; set; }
    }

    public class VersionInfo
    {
        public string Version { get; set; }
    }

    public class LcdDevice
    {
        private const int Vid = 6940, RuntimePid = 7437, BootPid = 8191, ChunkSize = 64, Delay = 50;
        private static readonly List<LcdDevice> devices = new List<LcdDevice>();
        private static Task replies = Task.FromResult(0);
        private static bool inBoot;

        private readonly int vid, pid;
        private readonly Action<MsgInfo> callback;

        public LcdDevice(int vid, int pid, Action<MsgInfo> callback)
        {
            this.vid = vid;
            this.pid = pid;
            this.callback = callback;
            lock (devices)
            {
                devices.Add(this);
            }
            if (IsConnected)
            {
                Reply(() => Send(DataType.Device));
            }
        }

        public bool IsConnected => vid == Vid && pid == (inBoot ? BootPid : RuntimePid) && Stored("STM") != null;
        public VersionInfo Info { get; } = new VersionInfo();
        public string FlashVersion { get; private set; }
        public string SN { get; private set; }

        public void GetDeviceInfo() => Take(false, () => { Info.Version = Stored("STM"); Send(DataType.GetDevInfoAcked); });
        public void GetFlashVersion() => Take(false, () => { FlashVersion = Stored("RTD"); Send(DataType.GetFSVersionAcked); });
        public void ReadSN() => Take(false, () => SN = Stored("SN"));
        public void WriteSN(string sn) => Take(false, () => Store("SN", sn));
        public void OpenBoot() => Take(false, () => { Send(DataType.OpenBoadAcked); Restart(true); });
        public void BootUpgrade(StmBin stm) => Take(true, () => { Transfer(stm.Data); Store("STM", stm.Info.Version); Restart(false); });
        public void FlashUpgrade(RtdBin rtd) => Take(false, () => { Transfer(rtd.Data); Store("RTD", rtd.Info.Version); Restart(false); });

        private static string Stored(string name)
        {
            string value = Environment.GetEnvironmentVariable("XENEON_EDGE_" + name);
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private static void Store(string name, string value)
        {
            Environment.SetEnvironmentVariable("XENEON_EDGE_" + name, value);
        }

        // a call the device can't take in its present mode changes nothing and calls nothing back
        private void Take(bool boot, Action reply)
        {
            if (IsConnected && inBoot == boot)
            {
                Reply(reply);
            }
        }

        private static void Reply(Action reply)
        {
            lock (devices)
            {
                replies = replies.ContinueWith(_ => { Thread.Sleep(Delay); reply(); });
            }
        }

        private void Send(DataType type, int progress = 0)
        {
            callback(new MsgInfo { Type = type, Progress = progress });
        }

        private void Transfer(byte[] image)
        {
            for (int sent = 0; sent < image.Length;)
            {
                sent = Math.Min(sent + ChunkSize, image.Length);
                Thread.Sleep(Delay / 5);
                Send(DataType.Progress, sent * 100 / image.Length);
            }
        }

        // the device leaves the mode it is in and arrives in the one asked for
        private static void Restart(bool boot)
        {
            LcdDevice[] all;
            lock (devices)
            {
                all = devices.ToArray();
            }
            Notify(all, DataType.RemoveDevice);
            inBoot = boot;
            Notify(all, DataType.Device);
        }

        private static void Notify(LcdDevice[] all, DataType type)
        {
            foreach (LcdDevice device in all)
            {
                if (device.IsConnected)
                {
                    try
                    {
                        device.Send(type);
                    }
                    catch (InvalidOperationException)
                    {
                        // its window is gone
                    }
                }
            }
        }
    }
}
