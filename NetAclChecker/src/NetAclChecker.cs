/*
 * Registers an HTTP URL reservation through an elevated netsh call, then makes sure the hosts file
 * maps signer.example to 127.0.0.1. Both public methods quote their netsh arguments, start netsh
 * with the runas verb, wait for it to exit, and only then edit the hosts file. A failed hosts
 * update is shown to the user in a message box rather than thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

using System.Linq;

namespace ElbeRo.Utils
{
    public static class NetAclChecker
    {
        public static void AddAddress(string address)
        {
            // S-1-1-0 is the well-known Everyone SID, so any account may listen on this URL.
            var arguments = string.Format("http add urlacl url={0} sddl=D:(A;;GX;;;S-1-1-0)", Quote(address));
            var processInfo = new ProcessStartInfo("netsh", arguments);

            processInfo.Verb = "runas";
            processInfo.CreateNoWindow = true;
            processInfo.WindowStyle = ProcessWindowStyle.Normal;
            processInfo.UseShellExecute = true;

            var process = Process.Start(processInfo);
            // Start can return null under shell execute; the wait keeps the hosts edit after
            // netsh.
            process?.WaitForExit();

            AddDomainNameToHostFile();
        }

        public static void AddAddressForUser(string address, string domain, string user)
        {
            var arguments = string.Format("http add urlacl url={0} user={1}", Quote(address), Quote(string.Format("{0}\\{1}", domain, user)));
            var processInfo = new ProcessStartInfo("netsh", arguments);

            processInfo.Verb = "runas";
            processInfo.CreateNoWindow = true;
            processInfo.WindowStyle = ProcessWindowStyle.Normal;
            processInfo.UseShellExecute = true;

            var process = Process.Start(processInfo);
            process?.WaitForExit();

            AddDomainNameToHostFile();
        }

        private static string Quote(string value)
        {
            // Strips every double quote before wrapping, so a"b becomes "ab" and null becomes "".
            return "\"" + (value ?? string.Empty).Replace("\"", string.Empty) + "\"";
        }

        private static void AddDomainNameToHostFile()
        {
            try
            {
                var os = Environment.OSVersion;

                var hostFile = "hosts";
                if (os.Platform == PlatformID.Win32NT)
                {
                    hostFile = @"system32\drivers\etc\hosts";
                }

                var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), hostFile);

                var body = File.ReadAllLines(filePath);
                // Matches whole lines exactly, so a variant with other spacing is not found and
                // the line is appended again.
                var isContainsDomain = body.Contains("127.0.0.1 signer.example");

                if (!isContainsDomain)
                {
                    File.WriteAllLines(filePath, body.Concat(new[] { "127.0.0.1 signer.example" }));
                }
            }
            catch (Exception)
            {
                // Only netsh runs elevated, so a write refused here ends up in this message.
                MessageBox.Show("Не удалось добавить доменного имени в hosts file. Необходимо добавить вручную", string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Warning);              
            }            
        }
    }
}
