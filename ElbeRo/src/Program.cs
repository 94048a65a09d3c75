/*
 * Starts the signer host, exits with code 1 if it fails to start, and otherwise stops it when
 * Enter is pressed.
 */
using System;
using ElbeRo.Services;

namespace ElbeRo
{
    public static class Program
    {
        public static int Main()
        {
            var signerService = new SignerService();
            if (!signerService.RunHost())
            {
                return 1;
            }

            Console.WriteLine("Press Enter to stop the signer.");
            Console.ReadLine();
            signerService.StopHost();
            return 0;
        }
    }
}
