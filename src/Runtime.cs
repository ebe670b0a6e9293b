/*
 * Reads a runtime requirement from an installer zip payload and checks whether a matching shared
 * framework folder exists under Program Files. If it does not, it downloads the vendor's runtime
 * installer, checks its signature and runs it silently. FromPayload yields a RuntimeRequirement or
 * null, and NeedsInstall treats null as nothing to do. InstallAsync downloads to a fixed temp path
 * and must pass VerifyMicrosoftSignature (WinVerifyTrust through the nested WinTrust, then a
 * subject check) before the process starts. It then re-checks with IsInstalled. Progress runs from
 * 0 to 80 while downloading, then 82, 85 and 100. The static ForceInstallForTesting flag is read
 * only by NeedsInstall.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace LogHarvest.Setup
{
    /// <summary>Reads what LogHarvest.exe needs from an installer payload WITHOUT extracting it.</summary>
    static class Runtime
    {
        /// <summary>
        /// Only an entry whose full path is exactly the config name counts, since FullName includes
        /// folders. Null comes back for a missing entry, a self-contained build, or no desktop
        /// framework reference.
        /// </summary>
        public static RuntimeRequirement FromPayload(Stream payload)
        {
            // The archive is created without leaveOpen, so disposing it also closes the caller's
            // payload stream.
            using (var zip = new ZipArchive(payload, ZipArchiveMode.Read))
            {
                var entry = zip.Entries.FirstOrDefault(e => e.FullName.Equals("LogHarvest.runtimeconfig.json", StringComparison.OrdinalIgnoreCase));
                if (entry == null) return null;
                string text;
                using (var reader = new StreamReader(entry.Open())) text = reader.ReadToEnd();
                // A framework-dependent (non-self-contained) build references the shared framework by name. A
                // self-contained one declares "includedFrameworks" instead, so there is nothing for this installer to install.
                if (text.IndexOf("\"includedFrameworks\"", StringComparison.Ordinal) >= 0) return null;
                // The name must be followed directly by a comma and "version". For "name":
                // "Microsoft.WindowsDesktop.App", "version": "6.0.2", group 1 is the framework and
                // group 2 is "6.0.2". The version group takes only digits and dots.
                var match = Regex.Match(text, "\"name\"\\s*:\\s*\"(Microsoft\\.WindowsDesktop\\.App)\"\\s*,\\s*\"version\"\\s*:\\s*\"([0-9.]+)");
                if (!match.Success) return null;
                return new RuntimeRequirement { Framework = match.Groups[1].Value, Version = new Version(match.Groups[2].Value) };
            }
        }

        /// <summary>Test hook: behave as though the runtime is missing, so the install path can be exercised on a machine that has it.</summary>
        public static bool ForceInstallForTesting { get; set; }

        public static bool NeedsInstall(RuntimeRequirement req)
        {
            // A null requirement means the payload needs no shared framework, so the result is
            // false even when the test flag is set.
            return req != null && (ForceInstallForTesting || !IsInstalled(req));
        }

        /// <summary>Any installed Windows Desktop runtime with the required major version (a minor/patch roll-forward is allowed).</summary>
        public static bool IsInstalled(RuntimeRequirement req)
        {
            // Each subfolder of this framework folder is named after an installed version.
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "shared", req.Framework);
            if (!Directory.Exists(root)) return false;
            foreach (var dir in Directory.GetDirectories(root))
            {
                string name = Path.GetFileName(dir);
                if (name.IndexOf('-') >= 0) continue; // release candidates and previews do not count
                // For a requirement of 6.0.2 with Major 6, a folder named 6.0.5 matches. A folder
                // named 6.0.1 is too low, and 7.0.0 fails the major check.
                if (Version.TryParse(name, out Version v) && v.Major == req.Major && v >= req.Version) return true;
            }
            return false;
        }

        /// <summary>Downloads Microsoft's official installer, verifies it is Microsoft-signed, and runs it quietly.</summary>
        public static async Task InstallAsync(RuntimeRequirement req, IProgress<(int Percent, string Status)> progress, CancellationToken ct)
        {
            // Fixed folder and per-major file name, so an earlier download at the same path is
            // overwritten.
            string tempDir = Path.Combine(Path.GetTempPath(), "LogHarvestSetup");
            Directory.CreateDirectory(tempDir);
            string file = Path.Combine(tempDir, string.Format("windowsdesktop-runtime-{0}-win-x64.exe", req.Major));
            try
            {
                progress.Report((0, "Connecting to Microsoft to download " + req.DisplayName + "..."));
                // OR-ing adds TLS 1.2 process-wide without removing protocols already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // The cancellation registration calls CancelAsync, which surfaces as a
                // WebException with RequestCanceled status and is turned into
                // OperationCanceledException below.
                using (var wc = new WebClient())
                using (ct.Register(wc.CancelAsync))
                {
                    wc.Headers[HttpRequestHeader.UserAgent] = "LogHarvestSetup/" + Product.Version;
                    wc.DownloadProgressChanged += (_, e) =>
                    {
                        // An unknown content length yields no percentage, so nothing is reported.
                        if (e.TotalBytesToReceive <= 0) return;
                        // Download covers 0 to 80 percent. For example, 26214400 of 52428800 bytes
                        // gives 80 × 0.5 = 40 percent, shown as 25.0 of 50.0 MB.
                        progress.Report(((int)(80L * e.BytesReceived / e.TotalBytesToReceive),
                            string.Format("Downloading {0}... {1:N1} of {2:N1} MB",
                                req.DisplayName, e.BytesReceived / 1048576.0, e.TotalBytesToReceive / 1048576.0)));
                    };
                    // Any other web failure becomes an InvalidOperationException whose message
                    // carries the manual download URL.
                    try { await wc.DownloadFileTaskAsync(new Uri(req.DownloadUrl), file); }
                    catch (WebException ex) when (ex.Status == WebExceptionStatus.RequestCanceled) { throw new OperationCanceledException(ct); }
                    catch (WebException ex) { throw new InvalidOperationException("Could not download " + req.DisplayName + ": " + ex.Message + "\n\nCheck the internet connection, or install it manually from " + req.ManualUrl, ex); }
                }

                progress.Report((82, "Verifying the download..."));
                // This throws before the process is started, so a file failing either check is
                // never run; the finally block then deletes it.
                VerifyMicrosoftSignature(file);

                progress.Report((85, "Installing " + req.DisplayName + " (this can take a minute)..."));
                // Task.Run moves the blocking WaitForExit off the caller's thread.
                int exit = await Task.Run(() =>
                {
                    var psi = new ProcessStartInfo(file, "/install /quiet /norestart") { UseShellExecute = false, CreateNoWindow = true };
                    using (var proc = Process.Start(psi)) { proc.WaitForExit(); return proc.ExitCode; }
                });
                // 0 = success, 3010 = success but a restart is wanted, 1638/1641 = already installed / restarting anyway.
                if (exit != 0 && exit != 3010 && exit != 1641 && exit != 1638)
                    throw new InvalidOperationException(string.Format("The {0} installer failed (exit code {1}).", req.DisplayName, exit));
                // Exit codes alone are not trusted. The framework folder check must also pass, so
                // a success code without the folder still throws.
                if (!IsInstalled(req)) throw new InvalidOperationException(req.DisplayName + " did not install correctly.");
                progress.Report((100, req.DisplayName + " installed."));
            }
            finally
            {
                // Never leave an unverified installer lying around to be run again later.
                try { File.Delete(file); } catch { }
            }
        }

        /// <summary>
        /// Two checks in order: WinVerifyTrust must return 0, then the signer certificate subject
        /// must name the vendor. Either failure throws.
        /// </summary>
        static void VerifyMicrosoftSignature(string file)
        {
            // WinVerifyTrust first: a valid signature over an intact certificate chain to a trusted root.
            int trust = WinTrust.Verify(file);
            if (trust != 0)
                throw new InvalidOperationException("The downloaded runtime installer has no valid digital signature. It was not run.");
            string subject;
            // A file whose certificate cannot be read gets an empty subject, which then fails the
            // check below.
            try { subject = X509Certificate.CreateFromSignedFile(file).Subject; }
            catch { subject = ""; }
            if (subject.IndexOf("O=Microsoft Corporation", StringComparison.OrdinalIgnoreCase) < 0)
                throw new InvalidOperationException("The downloaded runtime installer is not signed by Microsoft. It was not run.");
        }

        /// <summary>
        /// Thin P/Invoke wrapper around WinVerifyTrust, using the generic verify action named by
        /// the Guid below.
        /// </summary>
        static class WinTrust
        {
            static readonly Guid ActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

            /// <summary>
            /// LPStruct marshals the Guid by reference, which is how the native function takes its
            /// action ID.
            /// </summary>
            [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
            static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WINTRUST_DATA data);

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            struct WINTRUST_FILE_INFO
            {
                public uint cbStruct;
                public string pcwszFilePath;
                public IntPtr hFile, pgKnownSubject;
            }

            // WINTRUST_DATA field order is fixed by the Win32 API; only cbStruct, dwUIChoice, fdwRevocationChecks, dwUnionChoice,
            // pFile and dwStateAction are set here, the rest must simply exist so the structure is the right size.
            [StructLayout(LayoutKind.Sequential)]
            struct WINTRUST_DATA
            {
                public uint cbStruct;
                public IntPtr pPolicyCallbackData, pSIPClientData;
                public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
                public IntPtr pFile;
                public uint dwStateAction;
                public IntPtr hWVTStateData, pwszURLReference;
                public uint dwProvFlags, dwUIContext;
                public IntPtr pSignatureSettings;
            }

            public static int Verify(string path)
            {
                // The file info lives in unmanaged memory because WINTRUST_DATA holds only a
                // pointer to it.
                var fi = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = path };
                IntPtr fiPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
                try
                {
                    // fDeleteOld is false because the buffer was just allocated and holds nothing
                    // to free.
                    Marshal.StructureToPtr(fi, fiPtr, false);
                    var data = new WINTRUST_DATA
                    {
                        cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                        dwUIChoice = 2,                 // WTD_UI_NONE
                        fdwRevocationChecks = 0,        // WTD_REVOKE_NONE
                        dwUnionChoice = 1,              // WTD_CHOICE_FILE
                        pFile = fiPtr,
                        dwStateAction = 1               // WTD_STATEACTION_VERIFY
                    };
                    // Zero means trusted, and the caller treats any other value as failure.
                    int result = WinVerifyTrust(IntPtr.Zero, ActionGenericVerifyV2, ref data);
                    // The close call releases the state that the verify call left in
                    // hWVTStateData; its return value is ignored.
                    data.dwStateAction = 2;             // WTD_STATEACTION_CLOSE
                    WinVerifyTrust(IntPtr.Zero, ActionGenericVerifyV2, ref data);
                    return result;
                }
                finally
                {
                    // DestroyStructure frees the marshalled path string inside the buffer before
                    // the buffer itself is freed.
                    Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fiPtr);
                    Marshal.FreeHGlobal(fiPtr);
                }
            }
        }
    }
}
