// Stand-in for the fax server's web services, which are another program and can't be had here.
// It serves what GatewayAgent and RenderAgent call, on this machine, and does the work on a data
// folder: see Dispatcher.cs and Rendering.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Threading;

namespace WebServices
{
    /// <summary>
    /// The stand-in's services, listening on http://localhost:port/webservices/ until disposed.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly List<ServiceHost> hosts = new List<ServiceHost>();
        private readonly OnlinePage onlinePage;

        public StandIn(string dataFolder, int port)
        {
            Directory.CreateDirectory(dataFolder);
            Uri root = new Uri(string.Format("http://localhost:{0}/webservices/", port));

            ServiceHost dispatcher = new ServiceHost(new Dispatcher(dataFolder), root);
            dispatcher.AddServiceEndpoint(typeof(wfDispatcher), new WSHttpBinding(SecurityMode.None, true) { MaxReceivedMessageSize = 51200000 }, "wfdispatcher.svc");
            dispatcher.AddServiceEndpoint(typeof(wfDispatcherSoap), new BasicHttpBinding { MaxReceivedMessageSize = 51200000 }, "wfdispatcher.asmx");
            hosts.Add(dispatcher);

            // No base address: the dispatcher's help page holds the root.
            ServiceHost rendering = new ServiceHost(new Rendering(dataFolder));
            rendering.AddServiceEndpoint(typeof(wfRendering), new WSHttpBinding(SecurityMode.None, true) { MaxReceivedMessageSize = 25600000 }, new Uri(root, "wfrendering.svc"));
            rendering.AddServiceEndpoint(typeof(wfRenderingSoap), new BasicHttpBinding(), new Uri(root, "wfrendering.asmx"));
            hosts.Add(rendering);

            foreach (ServiceHost host in hosts)
            {
                host.Open();
            }
            onlinePage = new OnlinePage(port);
        }

        public void Dispose()
        {
            onlinePage.Dispose();
            foreach (ServiceHost host in hosts)
            {
                host.Close();
            }
        }
    }

    public static class Program
    {
        /// <summary>
        /// WebServices.exe dataFolder [port]; Enter stops it.
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: WebServices.exe dataFolder [port]");
                return;
            }
            int port = args.Length > 1 ? int.Parse(args[1]) : 2374;
            using (new StandIn(args[0], port))
            {
                Console.WriteLine("web services listening on http://localhost:{0}/webservices/, data in {1}", port, Path.GetFullPath(args[0]));
                // Without a console to read, it runs until it is killed.
                if (Console.ReadLine() == null)
                {
                    Thread.Sleep(Timeout.Infinite);
                }
            }
        }
    }
}
