// Every test shares one storage folder of its own and runs one at a time: the libraries keep
// singletons and static state, as an app does.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class TestSetup
    {
        [ModuleInitializer]
        internal static void UseOwnStorageFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sap-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable(Stubs.StorageRoot.Variable, folder);
        }
    }
}
