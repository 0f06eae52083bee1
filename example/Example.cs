/*
 * Command-line driver that builds an OAuthenticator for a server URL and client id, optionally
 * routes it through a proxy, and seeds it with a refresh token from the arguments. It then asks
 * for a refresh and prints the outcome, and on success prints the new refresh token and the user,
 * id and expiry read from the access token.
 */
using System;
using OAuth;

namespace Example
{
    public static class Program
    {
        // Example.exe SERVER CLIENT_ID [REFRESH_TOKEN] [PROXY]
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example.exe SERVER CLIENT_ID [REFRESH_TOKEN] [PROXY]");
                // Exit code 2 marks bad usage, kept apart from 1, which means the refresh failed.
                return 2;
            }
            var authenticator = new OAuthenticator(args[0], args[1]);
            if (args.Length > 3)
            {
                authenticator.SetProxy(args[3]);
            }
            // With no third argument the refresh token starts empty, and the access token always
            // starts empty.
            authenticator.SetTokens(args.Length > 2 ? args[2] : "", "");

            // The first argument is what the log reports as loginIfNeeded; with true the tests see
            // the sign-in dialog open.
            var refreshed = authenticator.RefreshTokens(true, 0, 600, 800, out var canceled);
            Console.WriteLine($"refreshed: {refreshed}, canceled: {canceled}");
            if (refreshed)
            {
                authenticator.GetTokens(out var refreshToken, out var accessToken);
                var token = Token.FromString(accessToken);
                Console.WriteLine($"refresh token: {refreshToken}");
                Console.WriteLine($"user: {token.GetUser()}, user id: {token.GetUserId()}");
                Console.WriteLine($"expires: {token.GetExpirationTime():u}, expired: {token.IsExpired()}");
            }
            return refreshed ? 0 : 1;
        }
    }
}
