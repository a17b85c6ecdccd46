using System;
using System.IO;

namespace Tests
{
    /// <summary>
    /// An application domain set up as a program's exe sets up its own: the test's output folder,
    /// where the program's files are copied, as base directory with its trailing separator, and the
    /// program's exe.config as configuration.
    /// </summary>
    public sealed class ProgramDomain : IDisposable
    {
        public static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        private readonly AppDomain domain;

        public ProgramDomain(string exeName)
        {
            AppDomainSetup setup = new AppDomainSetup
            {
                ApplicationBase = BaseDirectory,
                ConfigurationFile = BaseDirectory + exeName + ".config"
            };
            domain = AppDomain.CreateDomain(exeName, null, setup);
            // Its Main without /console asks for a service host, which Mono lacks, and returns at
            // once: the exe is then the domain's entry assembly, whose config System.Web reads.
            domain.ExecuteAssembly(BaseDirectory + exeName);
        }

        /// <summary>
        /// Makes a T in the program's domain and hands back its proxy.
        /// </summary>
        public T Create<T>() where T : MarshalByRefObject
        {
            return (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
        }

        public void Dispose()
        {
            AppDomain.Unload(domain);
        }
    }
}
