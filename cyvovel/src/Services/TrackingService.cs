/*
 * Acknowledges telemetry calls by logging the method name and the first string found in the
 * parameters, then replying with an empty success payload; Configure is answered with a count of
 * zero.
 */
using cyvovel.Quazal;
using System.Collections.Generic;

namespace cyvovel.Services
{
    /// Telemetry protocol: posted data is logged but not kept;
    /// Configure (4) is answered with an empty list.
    public sealed class TrackingService
    {
        public const int Protocol = 36;
        public byte[] Handle(PrudpConnection connection, RmcRequest request)
        {
            switch (request.Method)
            {
                case 1: case 2: case 3: case 5: // Start/Restart/Post/UpdateCustomMetrics
                    // FindStrings scans the raw parameters, so no method-specific layout is
                    // parsed, and only the first match appears in the log.
                    List<string> findings = Rmc.FindStrings(request.Parameters);
                    Log.Info(connection + ": telemetry " + Rmc.MethodName(Protocol, request.Method)
                        + (findings.Count > 0 ? " \"" + findings[0] + "\"" : "") + " (not kept)");
                    return Rmc.Success(Protocol, request.CallId, request.Method, new byte[0]);
                case 4: // Configure -> empty module list
                    Log.Info(connection + ": telemetry configuration: none");
                    return Rmc.Success(Protocol, request.CallId, request.Method, new QuazalWriter().U32(0).ToArray());
                // Other methods return null instead of a reply.
                default: return null;
            }
        }
    }
}
