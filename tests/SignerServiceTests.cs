/*
 * Runs SignerService, KeyContainer and the hosted sign endpoint against real containers under the
 * CSP_CONTAINERS directory. There, with-cert holds a certificate and PIN 1234, and no-cert has no
 * certificate. Every test starts and ends without settings.xml, so defaults apply unless a test
 * writes its own configuration.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Serialization;
using ElbeRo.Common.Configuration;
using ElbeRo.Common.Exceptions;
using ElbeRo.Cryptography;
using ElbeRo.Cryptography.NativeApi;
using ElbeRo.Services;
using ElbeRo.Shellma;
using Xunit;

// The tests share settings.xml, the working directory and the signer's static host.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElbeRo.Tests
{
    public class SignerServiceTests : IDisposable
    {
        private static readonly string SettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.xml");
        /// <summary>
        /// Loaded once from the certificate file of with-cert and used to verify signatures made
        /// with that container's exchange key.
        /// </summary>
        private static readonly RSA PublicKey = new X509Certificate2(
            Path.Combine(Environment.GetEnvironmentVariable("CSP_CONTAINERS"), "with-cert", "cert.der")).GetRSAPublicKey();
        private readonly SignerService service = new SignerService();

        /// <summary>
        /// Deletes any settings.xml left over from an earlier run before the test starts.
        /// </summary>
        public SignerServiceTests() => Dispose();

        public void Dispose() => File.Delete(SettingsPath);

        private static void WriteSettings(SignerConfiguration configuration)
        {
            using (var stream = File.Create(SettingsPath))
                new XmlSerializer(typeof(SignerConfiguration)).Serialize(stream, configuration);
        }

        [Fact]
        public void GetHostDomainReadsSettingsOrDefaults()
        {
            Assert.Equal("signer.example:5030", service.GetHostDomain());
            WriteSettings(new SignerConfiguration { DomainName = "sign.test", TcpPort = "6123" });
            Assert.Equal("sign.test:6123", service.GetHostDomain());
        }

        [Fact]
        public void ListsContainersAndDescribesTheirCertificates()
        {
            // Sorted so that the check does not depend on the order in which the provider
            // enumerates containers.
            Assert.Equal(new[] { "no-cert", "with-cert" }, service.GetContainers().OrderBy(name => name));
            Assert.Matches(@"^CN=Test Signer, CN=Test Signer \(.*2036\)$", service.ChangeCertificate("with-cert"));
            Assert.Equal("Сертификат не найден", service.ChangeCertificate("no-cert"));
            Assert.Throws<LogicException>(() => service.ChangeCertificate("unknown"));
        }

        [Fact]
        public void HashesAndSignsWithTheContainerKey()
        {
            var value = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("first second"));
            using (var container = new KeyContainer("with-cert", "1234"))
            using (var hash = container.CreateHash())
            using (var other = container.CreateHash())
            {
                // Feeding the text in two pieces must give the same digest as hashing the whole
                // text.
                hash.AddData(Encoding.UTF8.GetBytes("first "), 0);
                hash.AddData(Encoding.UTF8.GetBytes("second"), 0);
                Assert.Equal(value, hash.GetValue());

                // Setting the value directly lets the second hash sign a digest without hashing
                // any data.
                other.SetHashParameter(HashParameters.HP_HASHVAL, value, 0);
                Assert.True(PublicKey.VerifyHash(value, other.SignHash(KeyNumber.Exchange, 0), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }

        [Fact]
        public void HostSignsPostedDataWithCorsUntilStopped()
        {
            // Binding to port 0 obtains a free port, which is released again so that the host can
            // take it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            var address = "http://localhost:" + port + "/sign";
            // Mono's WCF fails a POST that has no Content-Type; WebClient drops it after each request.
            var client = new WebClient { Headers = { ["Content-Type"] = "text/plain" } };
            WriteSettings(new SignerConfiguration { TcpPort = port, ContainerName = "with-cert", ContainerPassword = "1234" });
            Assert.True(service.RunHost());

            // The JSON reply is a quoted string that may escape slashes, so the quotes are trimmed
            // and \/ is restored before decoding.
            var signature = Convert.FromBase64String(client.UploadString(address, "text").Trim('"').Replace("\\/", "/"));
            Assert.Equal("*", client.ResponseHeaders["Access-Control-Allow-Origin"]);
            Assert.True(PublicKey.VerifyData(Encoding.UTF8.GetBytes("text"), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            // Only the static password changes; the next request opens the container with it,
            // fails, and must still return a 500 that carries the CORS header.
            ServiceProvider.ContainerPassword = "wrong";
            client.Headers["Content-Type"] = "text/plain";
            var fault = (HttpWebResponse) Assert.Throws<WebException>(() => client.UploadString(address, "text")).Response;
            Assert.Equal(HttpStatusCode.InternalServerError, fault.StatusCode);
            Assert.Equal("*", fault.Headers["Access-Control-Allow-Origin"]);

            service.StopHost();
            // Once the host is stopped nothing answers, so the failure has no HTTP response at
            // all.
            Assert.Null(Assert.Throws<WebException>(() => client.UploadString(address, "text")).Response);
        }
    }
}
