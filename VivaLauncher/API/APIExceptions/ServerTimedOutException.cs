/*
 * Exception whose Message is the server error text given to the constructor, not the base default
 * message.
 */
using System;

namespace VivaLauncher.API.APIExceptions
{
    [Serializable]
    public class ServerTimedOutException :Exception
    {
        public string ServerError { get; set; }

        public ServerTimedOutException(string serverError)
        {
            ServerError = serverError;
        }

        public override string Message => ServerError;
    }

}
