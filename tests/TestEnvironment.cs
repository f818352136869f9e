using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The linked files carry WPF usings they do not use; these empty declarations meet them.
namespace System.Windows { }
namespace System.Windows.Controls { }
namespace System.Windows.Documents { }
namespace Wpf.Ui.Controls { }

namespace KavachPro.Tests
{
    /// <summary>
    /// Points the program's config, data and temp folders at a temporary folder before any test
    /// runs, and links the quarantine and database folders beside the test binaries to it.
    /// </summary>
    internal static class TestEnvironment
    {
        public static string Root { get; private set; } = "";
        public static string ConfigDir => Path.Combine(Root, "config", "Kavach_Antivirus");
        public static string QuarantineDir => Path.Combine(Root, "quarantine");
        public static string DatabaseDir => Path.Combine(Root, "database");

        [ModuleInitializer]
        internal static void Initialize()
        {
            Root = Path.Combine(Path.GetTempPath(), "kavach-tests-" + Guid.NewGuid().ToString("N"));
            foreach (var dir in new[] { "config", "data", "tmp", "quarantine", "database" })
            {
                Directory.CreateDirectory(Path.Combine(Root, dir));
            }
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(Root, "tmp"));
            // Outbound HTTPS goes to a closed port on this machine, so no test reaches a real host.
            Environment.SetEnvironmentVariable("HTTPS_PROXY", "http://127.0.0.1:9");
            Environment.SetEnvironmentVariable("NO_PROXY", null);
            Environment.SetEnvironmentVariable("no_proxy", null);
            Link("quarantine");
            Link("database");
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, recursive: true);
        }

        private static void Link(string name)
        {
            string link = Path.Combine(AppContext.BaseDirectory, name);
            if (new FileInfo(link).LinkTarget != null) File.Delete(link);
            Directory.CreateSymbolicLink(link, Path.Combine(Root, name));
        }

        /// <summary>A new empty folder under the temporary root.</summary>
        public static string NewFolder()
        {
            string dir = Path.Combine(Root, "tmp", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
