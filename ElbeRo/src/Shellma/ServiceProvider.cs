/*
 * Exposes a POST sign endpoint that reads the whole request body and hashes it with the configured
 * container. It returns the exchange-key signature as a Base64 JSON string.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Web;
using ElbeRo.Cryptography;

namespace ElbeRo.Shellma
{
    /// <summary>
    /// Signs the request body with the configured container.
    /// </summary>
    [ServiceContract]
    public class ServiceProvider
    {
        /// <summary>
        /// These are static, and the container is reopened on every request, so a change takes
        /// effect on the next call.
        /// </summary>
        public static string ContainerName { get; set; }
        public static string ContainerPassword { get; set; }

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "sign", ResponseFormat = WebMessageFormat.Json)]
        public string Sign(Stream data)
        {
            var body = new MemoryStream();
            data.CopyTo(body);

            using (var container = new KeyContainer(ContainerName, ContainerPassword))
            using (var hash = container.CreateHash())
            {
                hash.AddData(body.ToArray(), 0);
                return Convert.ToBase64String(hash.SignHash(KeyNumber.Exchange, 0));
            }
        }
    }
}
