using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// Database and AppProfileManager hold static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CynoTo.Desktop.Tests
{
    /// <summary>
    /// Points LocalApplicationData, where Database and AppProfileManager keep their files, at a
    /// temporary folder of the tests' own before any of them is touched.
    /// </summary>
    internal static class TestData
    {
        [ModuleInitializer]
        internal static void UseTemporaryDataFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "cynoto-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            DataAccess.Database.CreateDatabaseSync();
        }
    }
}
