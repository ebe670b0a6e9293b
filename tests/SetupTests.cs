/*
 * Exercises the setup end to end: reading the required desktop framework from a zipped
 * runtimeconfig, deciding from folders under dotnet/shared whether an install is needed, and
 * running Program.Main against a local HTTP listener. Each test instance gets a fresh temporary
 * working directory from the constructor, which Dispose restores and deletes. Setup sets two
 * environment variables, redirects Console.Out, serves a single request and returns Main's exit
 * code with everything it printed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace LogHarvest.Setup.Tests
{
    // One class, so the tests that change the working directory and ForceInstallForTesting never run in parallel.
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// Two frameworks are listed, and the test expects the WindowsDesktop entry (6.0.2) to be
        /// picked rather than the first one.
        /// </summary>
        const string Config = "{\"runtimeOptions\":{\"frameworks\":[{\"name\":\"Microsoft.NETCore.App\",\"version\":\"6.0.0\"},{\"name\":\"Microsoft.WindowsDesktop.App\",\"version\":\"6.0.2\"}]}}";
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/out"));
        /// <summary>
        /// The tests assert this file is absent after both success and failure, which checks that
        /// the setup deletes its download either way.
        /// </summary>
        static readonly string Download = Path.Combine(Path.GetTempPath(), "LogHarvestSetup", "windowsdesktop-runtime-6-win-x64.exe");
        /// <summary>
        /// Field initializers run before the constructor body, so oldDirectory holds the directory
        /// from before the constructor changes it.
        /// </summary>
        readonly string oldDirectory = Environment.CurrentDirectory, directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        // Under Mono on Linux "Program Files" is empty, so the runtime folder lies under the working directory.
        public SetupTests() => Environment.CurrentDirectory = Directory.CreateDirectory(directory).FullName;

        public void Dispose()
        {
            Environment.CurrentDirectory = oldDirectory;
            // The working directory is restored first, because Windows will not delete a directory
            // that is still the current one.
            Directory.Delete(directory, true);
        }

        static MemoryStream Payload(string name, string text)
        {
            var stream = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed, which writes
            // the zip's central directory. The inner writer closes first, so the entry is complete
            // before that.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
            // Rewinding makes FromPayload read the zip from its start.
            stream.Position = 0;
            return stream;
        }

        static RuntimeRequirement Requirement(string version) => new RuntimeRequirement { Framework = "Microsoft.WindowsDesktop.App", Version = new Version(version) };

        [Fact]
        public void FromPayloadReadsTheDesktopRuntime()
        {
            var req = Runtime.FromPayload(Payload("LogHarvest.runtimeconfig.json", Config));
            Assert.Equal("Microsoft.WindowsDesktop.App", req.Framework);
            Assert.Equal(new Version(6, 0, 2), req.Version);

            // Each of these returns null: the framework list under another key, the config inside
            // a subfolder, or only a non-desktop framework.
            Assert.Null(Runtime.FromPayload(Payload("LogHarvest.runtimeconfig.json", Config.Replace("\"frameworks\"", "\"includedFrameworks\""))));
            Assert.Null(Runtime.FromPayload(Payload("bin/LogHarvest.runtimeconfig.json", Config)));
            Assert.Null(Runtime.FromPayload(Payload("LogHarvest.runtimeconfig.json", Config.Replace("WindowsDesktop", "AspNetCore"))));
        }

        [Fact]
        public void NeedsInstallUnlessTheSameMajorVersionIsAsNewOrNewer()
        {
            string root = Path.Combine("dotnet", "shared", "Microsoft.WindowsDesktop.App");
            // 6.0.1 is older than 6.0.2, 7.0.0 has another major and 6.0.30-preview.1 is a
            // prerelease, so none of them satisfies 6.0.2.
            foreach (var version in new[] { "6.0.1", "7.0.0", "6.0.30-preview.1" }) Directory.CreateDirectory(Path.Combine(root, version));
            Assert.True(Runtime.NeedsInstall(Requirement("6.0.2")));
            // 6.0.25 has the same major and is at least 6.0.2, so no install is needed.
            Directory.CreateDirectory(Path.Combine(root, "6.0.25"));
            Assert.False(Runtime.NeedsInstall(Requirement("6.0.2")));
            try
            {
                Runtime.ForceInstallForTesting = true;
                Assert.True(Runtime.NeedsInstall(Requirement("6.0.2")));
                // Even with the flag forced, a null requirement means nothing to install.
                Assert.False(Runtime.NeedsInstall(null));
            }
            finally { Runtime.ForceInstallForTesting = false; }
        }

        /// <summary>Runs the setup's Main on a payload that needs 6.0.2, with the download served from 127.0.0.1.</summary>
        static async Task<(int Exit, string Output)> Setup(byte[] installer)
        {
            // Port 0 makes the OS pick a free port; the listener is stopped so HttpListener can
            // bind that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var server = new HttpListener();
            server.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            server.Start();
            _ = Task.Run(async () =>
            {
                var context = await server.GetContextAsync();
                // The path must match DownloadUrl for major 6; a null installer gives a 404 and so
                // takes the download-failure path.
                if (installer == null || context.Request.Url.AbsolutePath != "/6.0/windowsdesktop-runtime-win-x64.exe") context.Response.StatusCode = 404;
                else context.Response.OutputStream.Write(installer, 0, installer.Length);
                context.Response.Close();
            });
            Environment.SetEnvironmentVariable("LOGHARVEST_RUNTIME_DOWNLOAD", "http://127.0.0.1:" + port);
            Environment.SetEnvironmentVariable("LOGHARVEST_TRUST_ROOTS", Path.Combine(Stubs, "root.pem"));
            File.WriteAllBytes("payload.zip", Payload("LogHarvest.runtimeconfig.json", Config).ToArray());
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            // Main's output, including each progress line, lands in the StringWriter.
            try { return (await Program.Main(new[] { "payload.zip" }), output.ToString()); }
            finally
            {
                Console.SetOut(console);
                // Closing without waiting for a request, so a run that never downloads fails instead of hanging.
                server.Close();
            }
        }

        [Fact]
        public async Task InstallDownloadsVerifiesAndRunsTheInstaller()
        {
            var (exit, output) = await Setup(File.ReadAllBytes(Path.Combine(Stubs, "www/6.0/windowsdesktop-runtime-win-x64.exe")));
            Assert.True(exit == 0, output);
            Assert.Contains("100% .NET Desktop Runtime 6 installed.", output);
            // This relative path is checked under the per-test working directory.
            Assert.True(Directory.Exists("dotnet/shared/Microsoft.WindowsDesktop.App/6.0.36"));
            Assert.False(File.Exists(Download));
        }

        [Fact]
        public async Task InstallRefusesAnUnsignedOrMissingDownload()
        {
            // This file has no valid signature, so the setup must refuse to run it and must not
            // create the runtime folder.
            var (exit, output) = await Setup(File.ReadAllBytes(Path.Combine(Stubs, "installer.exe")));
            Assert.Equal(1, exit);
            Assert.Contains("The downloaded runtime installer has no valid digital signature. It was not run.", output);
            Assert.False(Directory.Exists("dotnet"));
            Assert.False(File.Exists(Download));

            (exit, output) = await Setup(null);
            Assert.Equal(1, exit);
            Assert.Contains("Could not download .NET Desktop Runtime 6", output);
            Assert.Contains("install it manually from https://dotnet.microsoft.com/download/dotnet/6.0", output);
        }
    }
}
