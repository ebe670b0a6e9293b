using System;

namespace LogHarvest.Setup
{
    /// <summary>The shared framework that LogHarvest.exe needs, as Runtime.FromPayload reads it.</summary>
    class RuntimeRequirement
    {
        public string Framework { get; set; }
        public Version Version { get; set; }
        public int Major => Version.Major;
        public string DisplayName => ".NET Desktop Runtime " + Major;

        /// <summary>Microsoft's permanent link to the latest x64 installer of this major version. LOGHARVEST_RUNTIME_DOWNLOAD
        /// replaces the part before "/{Major}.0/", for example with a test server on 127.0.0.1.</summary>
        public string DownloadUrl => string.Format("{0}/{1}.0/windowsdesktop-runtime-win-x64.exe",
            Environment.GetEnvironmentVariable("LOGHARVEST_RUNTIME_DOWNLOAD") ?? "https://aka.ms/dotnet", Major);

        public string ManualUrl => string.Format("https://dotnet.microsoft.com/download/dotnet/{0}.0", Major);
    }
}
