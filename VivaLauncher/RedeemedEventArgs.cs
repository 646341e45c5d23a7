/*
 * Carries the version returned for a redeemed code and the code text itself to OnCodeRedeemed
 * handlers; both are set once in the constructor.
 */
using System;
using VivaLauncher.API.Components;

namespace VivaLauncher
{
    public class RedeemedEventArgs : EventArgs
    {
        public APIVersion ApiVersion { get; private set; }
        public string Code { get; private set; }

        public RedeemedEventArgs(APIVersion version, string code)
        {
            ApiVersion = version;
            Code = code;
        }
    }


}
