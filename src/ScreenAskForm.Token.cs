using System;

namespace Dravania {
    internal partial class ScreenAskForm {
        /// <summary>
        /// The signed-in account's token, or null. Signing in belongs to the Dravania service, so DRAVANIA_TOKEN
        /// stands in for that account's token; it is read at each ask.
        /// </summary>
        private static string BearerToken() { var t = Environment.GetEnvironmentVariable("DRAVANIA_TOKEN"); return string.IsNullOrWhiteSpace(t) ? null : t.Trim(); }
    }
}
