/*
 * Holds an access token and its optional UTC expiry time. Both are set only through the
 * constructor and read-only afterwards.
 */
using System;

namespace IrisUserAgent.Entities
{
    internal class AuthorizationState
    {
        public AuthorizationState(string accessToken, DateTime? accessTokenExpirationUtc)
        {
            AccessToken = accessToken;
            AccessTokenExpirationUtc = accessTokenExpirationUtc;
        }

        public string AccessToken { get; private set; }

        public DateTime? AccessTokenExpirationUtc { get; private set; }
    }
}
