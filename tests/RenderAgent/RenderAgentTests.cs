using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using Xunit;

namespace Tests.RenderAgent
{
    public class RenderAgentTests
    {
        public class Service : MarshalByRefObject
        {
            private readonly global::RenderAgent.RenderAgent agent = new global::RenderAgent.RenderAgent();
            private readonly MemoryAppender log = new MemoryAppender();

            public void Start()
            {
                ((Hierarchy)log4net.LogManager.GetRepository(agent.GetType().Assembly)).Root.AddAppender(log);
                agent.OnStartConsole(new string[0]);
            }

            public void Stop()
            {
                agent.Stop();
            }

            public bool Logged(string message)
            {
                return log.GetEvents().Any(e => e.RenderedMessage == message);
            }
        }

        [Fact]
        public void StartWritesAnEmptyJobInProcAndPollsTheOfflineServer()
        {
            string jobInProc = ProgramDomain.BaseDirectory + "JobInProc.xml";
            File.Delete(jobInProc);

            using (ProgramDomain program = new ProgramDomain("RenderAgent.exe"))
            {
                Service service = program.Create<Service>();
                service.Start();
                using (FileStream stream = File.OpenRead(jobInProc))
                {
                    global::RenderAgent.CurrentJob job = (global::RenderAgent.CurrentJob)new XmlSerializer(typeof(global::RenderAgent.CurrentJob)).Deserialize(stream);
                    Assert.Equal(string.Empty, job.JobID);
                }

                // The agent polls every Timer (3) seconds.
                for (int i = 0; i < 100 && !service.Logged("Server isn't online"); i++)
                {
                    Thread.Sleep(100);
                }
                service.Stop();
                Assert.True(service.Logged("Server isn't online"));
            }
        }
    }
}
