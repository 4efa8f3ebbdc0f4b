// Stand-in for CoruscantLibrary's DirectoryManager (see LcdDevice.cs).
using System;
using System.IO;

namespace CoruscantLibrary
{
    /// <summary>
    /// Only creates a CoruscantLibrary folder under local application data.
    /// </summary>
    public static class DirectoryManager
    {
        public static void Init()
        {
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CoruscantLibrary"));
        }
    }
}
