using API;
using API.Helpers;
using Extender;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace API.Tests
{
    /// <summary>
    /// The back end in-process on a settings folder of its own, with the extender stand-in (when extenders are given)
    /// on this machine's loopback; the client carries the admin's bearer token.
    /// </summary>
    public class Backend : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps folders apart; Dispose deletes this folder with its
        /// contents.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "kvm-tests-" + Guid.NewGuid());
        /// <summary>
        /// The stub locks this writer while writing to it, and LockedStringWriter takes the same
        /// lock in ToString, so tests can read the log while the stub writes.
        /// </summary>
        public readonly StringWriter StubLog = new LockedStringWriter();

        public Backend(string settingsJson, params string[] extenders)
        {
            // The settings file and the stub must exist before Start, so the back end reads the
            // settings and finds a listening stub when it starts.
            Directory.CreateDirectory(Folder);
            if (settingsJson != null)
            {
                File.WriteAllText(Path.Combine(Folder, "settings.json"), settingsJson);
            }
            // Without extenders Stub stays null, and Device then throws.
            if (extenders.Length > 0)
            {
                Stub = new ExtenderStub(extenders.Select(DeviceState.Parse), StubLog);
            }
            Start();
        }

        public WebApplicationFactory<Program> Factory { get; private set; }
        public HttpClient Client { get; private set; }
        public ExtenderStub Stub { get; }

        public void Start()
        {
            // Restart reuses the same Folder, so whatever the previous back end wrote there is
            // read by the new one.
            Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder.UseSetting("SettingsFolder", Folder));
            Client = Factory.CreateClient();
            // Token reads the secret from Factory.Services, so it can only run after the factory
            // is built.
            Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token(1, "UniversalAdmin"));
            foreach (var id in Stub?.Devices.Keys ?? Enumerable.Empty<ulong>())
            {
                // Each id must appear quoted in getIpForExtenders, with a separate ten-second
                // limit per id.
                WaitFor(() => Get("Extenders/getIpForExtenders").Body.Contains($"\"{id}\""));
            }
        }

        public void Restart()
        {
            Factory.Dispose();
            Start();
        }

        /// <summary>A bearer token as UserService.generateJwtToken writes one.</summary>
        public string Token(long userId, string role)
        {
            // Signing with the back end's configured Secret, as ASCII bytes under HMAC-SHA256,
            // gives a token the back end accepts for an hour.
            var secret = Factory.Services.GetRequiredService<IOptions<AppSettings>>().Value.Secret;
            var handler = new JwtSecurityTokenHandler();
            var token = handler.CreateToken(new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, userId.ToString()), new Claim(ClaimTypes.Role, role) }),
                Expires = DateTime.UtcNow.AddHours(1),
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.ASCII.GetBytes(secret)), SecurityAlgorithms.HmacSha256Signature)
            });
            return handler.WriteToken(token);
        }

        public (HttpStatusCode Status, string Body) Send(HttpMethod method, string url, object body = null)
        {
            var request = new HttpRequestMessage(method, url);
            // HttpContent, such as a Form, is sent as it is, a string as JSON text unchanged, and
            // any other object serialized with the property names it declares.
            if (body is HttpContent content)
            {
                request.Content = content;
            }
            else if (body != null)
            {
                request.Content = new StringContent(body as string ?? JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            }
            // The status is not checked, so error codes come back to the test for assertions.
            var response = Client.SendAsync(request).Result;
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        public (HttpStatusCode Status, string Body) Get(string url) => Send(HttpMethod.Get, url);

        public (HttpStatusCode Status, string Body) Post(string url, object body = null) => Send(HttpMethod.Post, url, body);

        public (HttpStatusCode Status, string Body) Delete(string url, object body = null) => Send(HttpMethod.Delete, url, body);

        public static JsonElement Json(string body) => JsonDocument.Parse(body).RootElement;

        /// <summary>A multipart form with one file in the field "files" (none when content is null).</summary>
        public static MultipartFormDataContent Form(string fileName, byte[] content)
        {
            // The empty "unused" field leaves the form with one part even when no file is added.
            var form = new MultipartFormDataContent { { new StringContent(""), "unused" } };
            if (content != null)
            {
                form.Add(new ByteArrayContent(content), "files", fileName);
            }
            return form;
        }

        /// <summary>
        /// The live state object of the stub is returned, so reads see changes the stub makes
        /// later; an unknown id throws KeyNotFoundException.
        /// </summary>
        public DeviceState Device(ulong id) => Stub.Devices[id];

        /// <summary>Runs the requests with the bearer token of that user, then goes back to the admin's.</summary>
        public T As<T>(long userId, string role, Func<T> requests)
        {
            Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token(userId, role));
            try
            {
                return requests();
            }
            finally
            {
                // The finally restores the admin's token even when the requests throw.
                Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token(1, "UniversalAdmin"));
            }
        }

        /// <summary>A websocket client of /ws that has read the id message.</summary>
        public WebSocket ConnectWebSocket(out string idMessage)
        {
            var socket = Factory.Server.CreateWebSocketClient().ConnectAsync(new Uri(Factory.Server.BaseAddress, "ws"), CancellationToken.None).Result;
            // The first message after connecting is taken as the id message.
            idMessage = Receive(socket);
            return socket;
        }

        public WebSocket ConnectWebSocket() => ConnectWebSocket(out _);

        /// <summary>The next message of that event, passing over the others.</summary>
        public static string Receive(WebSocket socket, string eventName)
        {
            string message;
            do
            {
                message = Receive(socket);
            }
            while (!message.Contains($"\"Event\":\"{eventName}\""));
            return message;
        }

        public static string Receive(WebSocket socket)
        {
            var buffer = new byte[8192];
            // One read takes at most 8192 bytes, and a message longer than that comes back only in
            // part. The read is cancelled after ten seconds, which makes Result throw.
            var result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), new CancellationTokenSource(10000).Token).Result;
            return Encoding.ASCII.GetString(buffer, 0, result.Count);
        }

        /// <summary>
        /// The stand-in writes its log under a lock on it: the log is read under the same lock.
        /// </summary>
        private class LockedStringWriter : StringWriter
        {
            public override string ToString()
            {
                lock (this)
                {
                    return base.ToString();
                }
            }
        }

        public static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            // The condition is checked before the deadline, so one that already holds returns at
            // once; otherwise it is polled every 50 ms and the test fails with "timed out".
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // The back end goes first, then the stub's socket, whose disposal ends its receive
            // loop, and last the folder.
            Factory.Dispose();
            Stub?.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
