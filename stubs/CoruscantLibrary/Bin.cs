// Stand-in for CoruscantLibrary's firmware images (see LcdDevice.cs): an image starts with the version
// it carries, ended by a NUL byte, and the rest is what is sent to the device.
using System.Text;

namespace CoruscantLibrary
{
    public class Bin
    {
        protected Bin(byte[] data)
        {
            Data = data;
            Info.Version = Encoding.ASCII.GetString(data).Split('\0')[0];
        }

        public byte[] Data { get; }
        public VersionInfo Info { get; } = new VersionInfo();
    }

    public class StmBin : Bin
    {
        public StmBin(byte[] data) : base(data) { }
    }

    public class RtdBin : Bin
    {
        public RtdBin(byte[] data) : base(data) { }
    }
}
