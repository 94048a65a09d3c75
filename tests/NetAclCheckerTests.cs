/*
 * Checks NetAclChecker against files in a fresh temporary working directory that each test gets,
 * starting with an empty hosts file.
 */
using System;
using System.IO;
using ElbeRo.Utils;
using Xunit;

namespace ElbeRo.Tests
{
    public class NetAclCheckerTests : IDisposable
    {
        /// <summary>
        /// The field initializer captures this before the constructor changes the working
        /// directory, so Dispose can restore it.
        /// </summary>
        private readonly string previousDirectory = Environment.CurrentDirectory;

        public NetAclCheckerTests()
        {
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            File.WriteAllText("hosts", string.Empty);
        }

        public void Dispose()
        {
            Directory.Delete(Environment.CurrentDirectory, true);
            Environment.CurrentDirectory = previousDirectory;
        }

        [Fact]
        public void ReservesTheAddressAndAddsTheDomainOnce()
        {
            NetAclChecker.AddAddress("http://+:5030/");
            NetAclChecker.AddAddressForUser("http://+:5030/", "DOMAIN", "user");
            NetAclChecker.AddAddress("http://+:5030/");

            // Each AddAddress call appends the same everyone entry to urlacl, while hosts gets the
            // domain line only once.
            var everyone = "url=http://+:5030/ sddl=D:(A;;GX;;;S-1-1-0)";
            Assert.Equal(new[] { everyone, @"url=http://+:5030/ user=DOMAIN\user", everyone }, File.ReadAllLines("urlacl"));
            Assert.Equal(new[] { "127.0.0.1 signer.example" }, File.ReadAllLines("hosts"));
        }
    }
}
