using System;

namespace Dravania {
    internal static class Config {
        /// <summary>Dravania's API v2 with its trailing slash; DRAVANIA_API2 points it elsewhere, such as a server on 127.0.0.1.</summary>
        public static string Api2 { get { return Environment.GetEnvironmentVariable("DRAVANIA_API2") ?? "https://dravania.example/api/v2/"; } }
    }
}
