/*
 * Holds the signer's settings: the CSP provider name, key container name, password and directory,
 * plus the address, port and public domain of the HTTP endpoint; only the endpoint and domain
 * fields start with non-empty defaults.
 */
using ElbeRo.Shellma;

namespace ElbeRo.Common.Configuration
{
	public class SignerConfiguration
	{
        public string CspProviderName { get; set; } = string.Empty;
        public string ContainerName {get; set; } = string.Empty;
        public string ContainerPassword {get; set; } = string.Empty;
        /// <summary>
        /// Kept as a string because SignerService splices it directly into the listening URL and
        /// into the domain:port text.
        /// </summary>
        public string TcpPort { get; set; } = "5030";
        public string DomainName { get; set; } = "signer.example";
        public string IpAddress { get; set; } = "localhost";

        public string ContainerDirectory { get; set; } = string.Empty;
    }
}
