using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using ElbeRo.Common.Configuration;
using ElbeRo.Cryptography;
using ElbeRo.Shellma;
using ElbeRo.Shellma.Cors;
using ElbeRo.Utils;
using NLog;

namespace ElbeRo.Services
{
    public class SignerService
    {
        private static readonly Logger Logger = LogManager.GetLogger("logfile");
        private readonly SettingService _settingService = new SettingService();
        private static ServiceHost _host;

        /// <summary>
        /// Maps each provider name to a fixed integer; a new table is built on every call.
        /// </summary>
        public Hashtable GetCspProviders()
        {
            return new Hashtable
            {
                {"Infotecs Cryptographic Service Provider", 2},
                {"Infotecs GOST 2012/1024 Cryptographic Service Provider", 78},
                {"Infotecs GOST 2012/512 Cryptographic Service Provider", 77}
            };
        }

        /// <summary>
        /// reserve allows one retry after reserving the URL; the recursive call passes false, so a
        /// second access denial skips that filter, lands in the general handler and returns false.
        /// </summary>
        public bool RunHost(bool reserve = true)
        {
            var config = _settingService.GetSignerConfigurations();

            try
            {
                var address = $"http://{config.IpAddress}:{config.TcpPort}/";
                // Set before the host opens, so service instances created by the host see these
                // static values.
                ServiceProvider.ContainerName = config.ContainerName;
                ServiceProvider.ContainerPassword = config.ContainerPassword;
                Logger.Debug("Starting...");

                _host = new CorsEnabledServiceHost(typeof(ServiceProvider), new Uri(address));

                _host.Open();

                Logger.Info("Signer is running on: {0}.", address);

                return true;
            }
            catch (AddressAccessDeniedException e) when (reserve)
            {
                Logger.Error("Can't start host. AddressAccessDeniedException: " + e.Message);
                // Aborts the host that failed to open before a new one replaces it in the retry.
                _host.Abort();
                // Reserves the URL for this port on any host name and then retries once.
                NetAclChecker.AddAddress("http://+:" + config.TcpPort + "/");
                return RunHost(false);
            }
            catch (InvalidOperationException e)
            {
                Logger.Error("Can't start host. Error: " + e.Message);
                // StopHost's result is ignored; the method then falls through to return false.
                StopHost();
            }
            catch (Exception e)
            {
                Logger.Error("Can't start host. Error: " + e.Message);
                return false;
            }

            return false;
        }

        /// <summary>
        /// If RunHost never assigned _host, the resulting NullReferenceException is caught and
        /// false is returned.
        /// </summary>
        public bool StopHost()
        {

            try
            {
                _host.Close();

                Logger.Info("Signer is stopped");
            }
            catch (Exception e)
            {
                Logger.Error("Can't stop host. Error: " + e.Message);
                return false;
            }

            return true;
        }

        public string GetHostDomain()
        {
            var config = _settingService.GetSignerConfigurations();

            // With the defaults this gives "signer.example:5030".
            return config.DomainName + ":" + config.TcpPort;
        }

        /// <summary>
        /// Asks KeyContainer with flag 1 for the first name and flag 2 for each later one, stopping
        /// at the first null or blank result. Example: results "A", "B", "" give ["A", "B"]. A
        /// blank first result gives an empty list without any flag-2 call.
        /// </summary>
        public IEnumerable<string> GetContainers()
        {
            var containersList = new List<string>();
            var flags = 1;
            var containerName = KeyContainer.GetContainers(flags);

            if (!string.IsNullOrWhiteSpace(containerName))
            {
                containersList.Add(containerName);
            }

            flags = 2;
            while (!string.IsNullOrWhiteSpace(containerName) && containerName.Length > 0)
            {
                containerName = KeyContainer.GetContainers(flags);

                if (!string.IsNullOrWhiteSpace(containerName))
                {
                    containersList.Add(containerName);
                }
            }
       
            return containersList;
        }

        public string ChangeCertificate(string containerName)
        {
            var cert = KeyContainer.ExportCertificateData(containerName);
            // Exported data of at most one byte is treated as no certificate, and a fixed
            // not-found message is returned.
            if (cert.Length <= 1)
                return "Сертификат не найден";
            // X509Certificate2 throws CryptographicException if the bytes are not a readable
            // certificate.
            var certificate = new X509Certificate2(cert);
            // The expiry date uses the current culture's short date format.
            return certificate.Subject + ", " + certificate.Issuer + " (" + certificate.NotAfter.ToShortDateString() + ")";
        }
    }
}
