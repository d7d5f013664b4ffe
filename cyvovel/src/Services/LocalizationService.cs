/*
 * Stores a locale string on the PrudpConnection object for protocol 0x27, so the value lasts only
 * as long as that connection. Any other method number returns null.
 */
using cyvovel.Quazal;

namespace cyvovel.Services
{
    // Call 1 returns the per-connection locale code, call 2 sets it.
    public sealed class LocalizationService
    {
        public const int Protocol = 0x27;

        public byte[] Handle(PrudpConnection connection, RmcRequest request)
        {
            switch (request.Method)
            {
                // An unset locale reads back as "en-US" but is not stored.
                case 1: return Rmc.Success(Protocol, request.CallId, request.Method,
                    new QuazalWriter().String(connection.LocaleCode ?? "en-US").ToArray());
                case 2:
                    // Whatever string the client sends is kept as is; any bytes after it are
                    // ignored, and the reply has an empty body.
                    connection.LocaleCode = new QuazalReader(request.Parameters).String();
                    Log.Info(connection + ": locale set to " + connection.LocaleCode);
                    return Rmc.Success(Protocol, request.CallId, request.Method, System.Array.Empty<byte>());
                default: return null;
            }
        }
    }
}
