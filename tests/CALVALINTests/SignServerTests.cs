/*
 * Starts the real server loop on a background thread and talks to it over TCP, reading each reply
 * with the same SignServerRequestParser that reads requests. A single test walks through ping,
 * hashing of two inputs, signing with the certificate that StoreCertificate places in the user
 * store, and an unknown path. Dispose removes that certificate after the test.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using CALVALIN.Crypto.Classes;
using CALVALIN.SignServer;
using CALVALIN.SignServer.Http.Parsing;
using Xunit;

namespace CALVALIN.Tests
{
    public sealed class SignServerTests : IDisposable
    {
        private readonly StoreCertificate _store = new StoreCertificate();

        public void Dispose()
        {
            _store.Dispose();
        }

        /// <summary>
        /// Each call opens its own connection because the server closes after one reply.
        /// </summary>
        private static SignServerRequestParser Call(int port, string request, string body = "")
        {
            TcpClient client = null;
            // Attempts 0 through 49 are retried after 100 ms each, and the 51st failure
            // propagates, giving the server about five seconds to start listening.
            for (var tries = 0; client == null; tries++)
            {
                try
                {
                    client = new TcpClient("127.0.0.1", port);
                }
                catch (SocketException) when (tries < 50)
                {
                    Thread.Sleep(100);
                }
            }
            using (client)
            {
                var content = Encoding.UTF8.GetBytes(body);
                // Content-Length is always sent, even as 0 for GET, because the server refuses a
                // POST without it.
                var head = request + " HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: " + content.Length + "\r\n\r\n";
                client.GetStream().Write(Encoding.ASCII.GetBytes(head).Concat(content).ToArray());
                // The parser reads the whole reply before the using block disposes the client.
                return new SignServerRequestParser(client.GetStream());
            }
        }

        [Fact]
        public void ServerAnswersPingHashesSignaturesAndUnknownPaths()
        {
            // Binding port 0 lets the system choose a free port, which the listener releases at
            // once so Program.Main can bind it; IsBackground lets the test process exit although
            // Main never returns.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            new Thread(() => Program.Main(new[] { port.ToString() })) { IsBackground = true }.Start();
            var data = Encoding.UTF8.GetBytes("document");

            Assert.Equal(200, Call(port, "GET /").StatusCode);

            // The second item has empty Data, so the reply must hold the SHA-256 of zero bytes.
            var hashes = JsonSerializer.Deserialize<DataHash[]>(Call(port, "POST /getHash",
                "[{\"Data\":\"" + Convert.ToBase64String(data) + "\"},{\"Data\":\"\"}]").Data);
            Assert.Equal(new[] { SHA256.HashData(data), SHA256.HashData(new byte[0]) },
                hashes.Select(h => Convert.FromBase64String(h.Hash)));

            var signs = Call(port, "POST /getSigns", JsonSerializer.Serialize(new[]
            {
                new SignedDocument { Doc = Convert.ToBase64String(data), FindType = "FindByThumbprint", FindValue = _store.Signer.Thumbprint }
            }));
            // Verifying with the store signer's public key, SHA-256 and PKCS#1 v1.5 shows the
            // server returned a signature in the byte order .NET expects.
            var signature = JsonDocument.Parse(signs.Data).RootElement[0].GetProperty("Signature").GetString();
            Assert.True(_store.Signer.GetRSAPublicKey().VerifyData(data, Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            // An unknown path raises RequestUrlException in the parser, which Serve turns into
            // 404.
            Assert.Equal(404, Call(port, "POST /unknown").StatusCode);
        }
    }
}
