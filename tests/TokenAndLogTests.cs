/*
 * Tests that Token reads the user, user id and a UTC expiry from JWTs made by
 * SignInServer.AccessToken, and that a failing refresh sends OAuthenticator's messages to a
 * caller-supplied ILog or, by default, to Trace with the level and calling method.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using OAuth;
using SignIn;
using Xunit;

namespace Tests
{
    public class TokenAndLogTests
    {
        /// <summary>
        /// Each message is stored with its level word in front, so the asserts can match on a
        /// prefix.
        /// </summary>
        private class ListLog : ILog
        {
            public readonly List<string> Messages = new List<string>();
            public void Info(string message) => Messages.Add($"Info {message}");
            public void Warn(string message) => Messages.Add($"Warn {message}");
            public void Error(string message) => Messages.Add($"Error {message}");
        }

        [Fact]
        public void TokenGivesUserUserIdAndExpiry()
        {
            // The time has whole seconds because JWT exp holds seconds, so an exact round trip,
            // including Kind, can hold.
            var expires = new DateTime(2040, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            var token = Token.FromString(SignInServer.AccessToken("alice", "1001", expires));
            Assert.Equal("alice", token.GetUser());
            Assert.Equal("1001", token.GetUserId());
            Assert.Equal(expires, token.GetExpirationTime());
            Assert.Equal(DateTimeKind.Utc, token.GetExpirationTime().Kind);
            Assert.False(token.IsExpired());

            Assert.True(Token.FromString(SignInServer.AccessToken("alice", "1001", DateTime.UtcNow.AddMinutes(-1))).IsExpired());

            // A JWT without the two claims must give empty strings, not null.
            var bare = Token.FromString(new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(expires: expires)));
            Assert.Equal("", bare.GetUser());
            Assert.Equal("", bare.GetUserId());
        }

        [Fact]
        public void CallersLogGetsTheMessages()
        {
            var log = new ListLog();
            // The silent server makes the refresh fail, which yields both an Info and an Error
            // line.
            new OAuthenticator(StandIn.UnansweringServer(), "desktop", log).RefreshTokens(false, 0, 0, 0, out _);
            Assert.Contains(log.Messages, m => m.StartsWith("Info RefreshTokens(): loginIfNeeded=False"));
            Assert.Contains(log.Messages, m => m.StartsWith("Error RefreshTokens(): Exception occured"));
        }

        [Fact]
        public void DefaultLogTracesLevelAndCallingMethod()
        {
            var writer = new StringWriter();
            var listener = new TextWriterTraceListener(writer);
            // Trace listeners are process-wide, so the finally removes this one even if the call
            // throws.
            Trace.Listeners.Add(listener);
            try
            {
                new OAuthenticator(StandIn.UnansweringServer(), "desktop").RefreshTokens(false, 0, 0, 0, out _);
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            // The expected format is level, then Type.Method of the logging method, then the
            // message, so Log's frame walk must land on RefreshTokens.
            Assert.Contains("Info: OAuthenticator.RefreshTokens: RefreshTokens(): loginIfNeeded=False", writer.ToString());
            Assert.Contains("Error: OAuthenticator.RefreshTokens: RefreshTokens(): Exception occured", writer.ToString());
        }
    }
}
