/*
 * Gives fixed replies to a set of protocol and method pairs the game calls at startup, each a
 * success reply wrapping zero counts, empty strings and zero numbers; any other pair returns null.
 */
using System;
using cyvovel.Quazal;

namespace cyvovel.Services
{
    /// Answers startup queries of the game with empty or zeroed responses.
    public sealed class StartupService
    {
        public byte[] Handle(PrudpConnection connection, RmcRequest request)
        {
            byte[] result;
            if (request.Protocol == 51 && (request.Method == 1 || request.Method == 2))
                result = new QuazalWriter().U32(0).ToArray(); // result list with 0 entries
            else if (request.Protocol == LeaderboardService.Protocol && request.Method >= 1 && request.Method <= 10)
                result = new QuazalWriter().U32(0).ToArray();
            else if (request.Protocol == 45 && request.Method == 1)
                result = new QuazalWriter().U32(0).String("").String("").String("").String("").String("")
                            .U32(0).U32(0).U32(0).U32(0).U32(0).ToArray();
            else if (request.Protocol == 107 && request.Method == 1)
                result = new QuazalWriter().U32(0).U32(0).U32(0).U32(0).U8(0).U32(0).U32(0).U32(0).U32(0).ToArray();
            else if (request.Protocol == 112 && request.Method == 1)
                result = new QuazalWriter().U32(0).ToArray();
            else if ((request.Protocol == 35 || request.Protocol == 49 || request.Protocol == 111) && request.Method == 1)
                result = new QuazalWriter().U32(0).ToArray();
            else if (request.Protocol == 102 && request.Method == 3)
                result = new QuazalWriter().U32(0).ToArray();
            else return null;
            // The reply echoes the request's protocol, call id and method, so it answers the
            // pending call.
            return Rmc.Success(request.Protocol, request.CallId, request.Method, result);
        }
    }
}
