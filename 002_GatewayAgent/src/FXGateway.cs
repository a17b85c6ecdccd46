/*
 * Windows service that, on start, configures log4net from GatewayAgentLog.config next to the exe.
 * It then looks in the config file for a section named after each class in gatewayTypes. Each
 * match is created, given its section, has its watcher started and is kept. OnStop calls
 * StopWatcher on each kept gateway. The gateways are held as dynamic, so GatewayConfigs,
 * StartWatcher and StopWatcher are found by name at run time.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using GatewayAgent.Gateways;

namespace GatewayAgent
{
    /// <summary>
    /// Gateway Agent Service: starts the watcher of each gateway that has its section in the exe's
    /// config file, and stops them again.
    /// </summary>
    public class FXGateway : ServiceBase
    {
        /// <summary>
        /// A gateway starts only if its class is listed here and a section with its class name
        /// exists, e.g. a section named "SAP" starts SAP.
        /// </summary>
        private static readonly Type[] gatewayTypes = { typeof(FileGateway), typeof(HPDS), typeof(Oracle), typeof(Overlay), typeof(SAP), typeof(SolbeRex), typeof(XeroxFile), typeof(XeroxXST) };
        private static log4net.ILog log = log4net.LogManager.GetLogger(typeof(FXGateway));
        /// <summary>
        /// Dynamic binding means a listed type that lacks one of these members fails only when the
        /// call is made, at run time.
        /// </summary>
        private readonly List<dynamic> gateways = new List<dynamic>();

        public FXGateway()
        {
            ServiceName = "GatewayAgent";
        }

        /// <summary>
        /// A console host can't call the protected OnStart, so this method calls it for that host.
        /// </summary>
        public void OnStartConsole(string[] args)
        {
            this.OnStart(args);
        }

        protected override void OnStart(string[] args)
        {
            // One try covers the whole loop, so an exception from one gateway skips all those
            // after it in gatewayTypes. Gateways already started stay in the list, and OnStop
            // stops them.
            try
            {
                log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(AppDomain.CurrentDomain.BaseDirectory + "GatewayAgentLog.config"));

                foreach (Type type in gatewayTypes)
                {
                    NameValueCollection section = ConfigurationManager.GetSection(type.Name) as NameValueCollection;
                    // A section whose handler gives another type comes back as null here and is
                    // skipped, the same as a missing section.
                    if (section != null)
                    {
                        dynamic gateway = Activator.CreateInstance(type);
                        gateway.GatewayConfigs = section;
                        gateway.StartWatcher();
                        // A gateway is added only after StartWatcher returns, so a gateway whose
                        // start threw is never stopped by OnStop.
                        gateways.Add(gateway);
                        log.Info(type.Name + " gateway started");
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                EventLog.WriteEntry("GatewayAgent", "Start service error. " + ex.Message, EventLogEntryType.Error, 38);
            }
        }

        protected override void OnStop()
        {
            foreach (dynamic gateway in gateways)
            {
                gateway.StopWatcher();
            }
            // Emptying the list means a second OnStop has nothing left to stop.
            gateways.Clear();
        }
    }
}
