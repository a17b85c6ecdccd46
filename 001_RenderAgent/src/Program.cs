using System;
using System.IO;
using System.ServiceProcess;

namespace RenderAgent
{
    static class Program
    {
        static void Main(string[] args)
        {
            // Check if in Console Mode
            if (Console.In != StreamReader.Null && args.Length > 0 && args[0] == "/console")
            {
                RenderAgent agent = new RenderAgent();
                agent.OnStartConsole(args);
                // Blocks until Enter is pressed, then stops the agent.
                Console.ReadLine();
                agent.Stop();
            }
            else
            {
                // Run service
                ServiceBase.Run(new ServiceBase[] { new RenderAgent() });
            }
        }
    }
}
