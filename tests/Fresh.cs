using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ISAConfiguration.Tests
{
    /// <summary>
    /// Points Mono's registry at a temporary folder before the first registry access, and gives
    /// each test an empty settings key and its own store.
    /// </summary>
    internal static class Fresh
    {
        internal const string Key = @"Software\Renneno Secure\PINsafeISAFilter";

        static Fresh()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

        internal static void Registry()
        {
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(Key, false);
        }

        internal static string Store(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            Environment.SetEnvironmentVariable("FPC_STORE", path);
            return path;
        }
    }
}
