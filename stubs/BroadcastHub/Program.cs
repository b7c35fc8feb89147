/*
 * Stand-in for the hosted SignalR broadcasting service, which can't be had: a small ASP.NET Core
 * program that serves BroadcastHub at "/client" on 127.0.0.1 (default http://127.0.0.1:5099, or
 * --urls). When --AccessKey is given, it accepts only bearer tokens signed HS256 with that key;
 * otherwise it accepts any client.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;

namespace BroadcastHub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            {
                builder.WebHost.UseUrls("http://127.0.0.1:5099");
            }

            // The client gives up after 5 s without a message, and a frame is about 1 MB.
            builder.Services.AddSignalR(options =>
            {
                options.KeepAliveInterval = TimeSpan.FromSeconds(2);
                options.MaximumReceiveMessageSize = 4 * 1024 * 1024;
            });

            var app = builder.Build();
            var accessKey = app.Configuration["AccessKey"];
            app.Use(async (context, next) =>
            {
                if (!string.IsNullOrEmpty(accessKey) && !IsSignedWith(GetToken(context.Request), accessKey))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                await next();
            });
            app.MapHub<BroadcastHub>("/client");
            app.Run();
        }

        private static string GetToken(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? header.Substring(7)
                : request.Query["access_token"].ToString();
        }

        /// <summary>
        /// Checks the HS256 signature of a JWT "header.payload.signature" against the key.
        /// </summary>
        private static bool IsSignedWith(string token, string key)
        {
            var parts = token.Split('.');
            if (parts.Length != 3)
            {
                return false;
            }

            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                var expected = hmac.ComputeHash(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
                try
                {
                    return CryptographicOperations.FixedTimeEquals(expected, WebEncoders.Base64UrlDecode(parts[2]));
                }
                catch (FormatException)
                {
                    return false;
                }
            }
        }
    }
}
