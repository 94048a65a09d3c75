using System;
using System.IO;
using System.Xml.Serialization;
using ElbeRo.Common.Configuration;

namespace ElbeRo.Services
{
    /// <summary>
    /// Reads settings.xml from the program's folder; without the file the defaults apply.
    /// </summary>
    public class SettingService
    {
        public SignerConfiguration GetSignerConfigurations()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.xml");
            if (!File.Exists(path))
                return new SignerConfiguration();

            using (var stream = File.OpenRead(path))
                return (SignerConfiguration) new XmlSerializer(typeof(SignerConfiguration)).Deserialize(stream);
        }
    }
}
