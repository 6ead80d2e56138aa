/*
 * Carries an error message and an optional exception to Error subscribers.
 */
using System;

namespace Wellano.Network.Models.Network
{
    public class NetworkError
    {
        public string Message { get; set; }
        public Exception Exception { get; set; }
    }
}
