// Stand-in for the single sign-on service, which is outside this project: the real one knows the
// credentials the user logged on to Windows with. This one hands over the credentials set in the
// environment (DAZZLE_SSO_USERNAME, DAZZLE_SSO_PASSWORD, DAZZLE_SSO_DOMAIN), or none when no user
// name is set.
using System;
using System.Net;

namespace Obrotro.SingleSignOn
{
    public static class SingleSignOnService
    {
        public static NetworkCredential LogonCredentials()
        {
            string user = Environment.GetEnvironmentVariable("DAZZLE_SSO_USERNAME");
            if (string.IsNullOrEmpty(user))
                return null;
            return new NetworkCredential(user, Environment.GetEnvironmentVariable("DAZZLE_SSO_PASSWORD") ?? "",
                Environment.GetEnvironmentVariable("DAZZLE_SSO_DOMAIN") ?? "");
        }
    }
}
