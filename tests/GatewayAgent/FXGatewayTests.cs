/*
 * Runs the top-level FXGateway inside a separate program domain, started as from the console with
 * no arguments, and checks that its configured file gateway creates its working folders. It then
 * checks that after Stop the gateway no longer picks up a file dropped in the inbox. The test
 * obtains Service through ProgramDomain.Create and calls Start and then Stop on it.
 */
using System;
using System.IO;
using System.Threading;
using GatewayAgent;
using Xunit;

namespace Tests.GatewayAgent
{
    public class FXGatewayTests
    {
        /// <summary>
        /// As a MarshalByRefObject, a Service created in another application domain is called
        /// through a proxy, so the FXGateway it holds stays in that domain.
        /// </summary>
        public class Service : MarshalByRefObject
        {
            private readonly FXGateway gateway = new FXGateway();

            public void Start()
            {
                // An empty array is a console start with no command-line arguments.
                gateway.OnStartConsole(new string[0]);
            }

            public void Stop()
            {
                gateway.Stop();
            }
        }

        [Fact]
        public void StartsTheConfiguredFileGatewayAndStopsIt()
        {
            string work = ProgramDomain.BaseDirectory + "work/FileGateway/";
            // Deleting the folder first means the checks below prove that Start created the
            // folders, not an earlier run.
            if (Directory.Exists(work))
            {
                Directory.Delete(work, true);
            }

            using (ProgramDomain program = new ProgramDomain("GatewayAgent.exe"))
            {
                Service service = program.Create<Service>();
                service.Start();
                foreach (string folder in new[] { "inbox", "temp", "complete", "exception", "unauthorized" })
                {
                    Assert.True(Directory.Exists(work + folder), folder);
                }

                service.Stop();
                // Stop came first, so the test expects this control file to stay in the inbox and
                // temp to stay empty.
                File.WriteAllText(work + "inbox/late.ctl", "userName: nobody");
                // Two seconds give a watcher that is still running time to move the file.
                Thread.Sleep(2000);
                Assert.True(File.Exists(work + "inbox/late.ctl"));
                Assert.Empty(Directory.GetFiles(work + "temp"));
            }
        }
    }
}
