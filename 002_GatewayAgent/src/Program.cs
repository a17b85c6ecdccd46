/*
 * Starts the gateway as a Windows service, or as a console process when standard input is
 * available and the first argument is exactly "/console".
 */
using System;
using System.Security.Principal;
using System.IO;
using System.ServiceProcess;
using System.Timers;


namespace GatewayAgent
{
    static class Program
    {
        static void Main(string[] args)
        {
            // Check if in Console Mode
            if(Console.In != StreamReader.Null && args.Length > 0 && args[0] == "/console")
            {
                FXGateway myGateway = new FXGateway();
                myGateway.OnStartConsole(args);
                // Blocks until Enter or end of input, keeping the console run alive before
                // stopping.
                Console.ReadLine();
                myGateway.Stop();
            }
            else
            {
                // Run service
                ServiceBase.Run(new ServiceBase[] { new FXGateway() });
            }
        }
    }
}
