using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using WebServices;

namespace Tests.GatewayAgent
{
    /// <summary>
    /// The dispatcher stand-in on port 2374, where GatewayAgent.exe.config points, with the users
    /// alice (5) and bob (7).
    /// </summary>
    public sealed class Dispatcher : IDisposable
    {
        public readonly string Data = ProgramDomain.BaseDirectory + "dispatcher/";
        private readonly StandIn standIn;

        public Dispatcher()
        {
            if (Directory.Exists(Data))
            {
                Directory.Delete(Data, true);
            }
            Directory.CreateDirectory(Data);
            File.WriteAllText(Data + "users.txt", "alice 5\nbob 7\n");
            standIn = new StandIn(Data, 2374);
        }

        /// <summary>
        /// The record of the message whose number the gateway's note gives.
        /// </summary>
        public string Message(string note)
        {
            string number = note.Split(':').Last().Trim();
            return File.ReadAllText(Data + "messages/" + number + "/message.txt");
        }

        public byte[] Document(string note, string file)
        {
            string number = note.Split(':').Last().Trim();
            return File.ReadAllBytes(Data + "messages/" + number + "/" + file);
        }

        public void Dispose()
        {
            standIn.Dispose();
        }
    }

    /// <summary>
    /// One of GatewayAgent's gateways, made and started in the program's domain as FXGateway does.
    /// </summary>
    public class Gateway : MarshalByRefObject
    {
        private dynamic gateway;

        public void Start(string name, NameValueCollection configs)
        {
            gateway = Activator.CreateInstance(typeof(global::GatewayAgent.FXGateway).Assembly.GetType("GatewayAgent.Gateways." + name));
            gateway.GatewayConfigs = configs;
            gateway.StartWatcher();
        }

        public void Stop()
        {
            gateway.StopWatcher();
        }

        /// <summary>
        /// What the note at path says.
        /// </summary>
        public static string Note(string path)
        {
            return Regex.Match(File.ReadAllText(path), "<ErrorInfo>(.*)</ErrorInfo>").Groups[1].Value;
        }

        /// <summary>
        /// Runs the gateway on configs with the attachments (each holding its own name) and then
        /// the input dropped in its inbox. The input's write time is set back a minute, which
        /// raises the attribute change that some watchers wait for.
        /// </summary>
        public static string Send(string name, NameValueCollection configs, string input, string text, params string[] attachments)
        {
            return Run(name, configs, work => Drop(work, input, text, attachments));
        }

        /// <summary>
        /// Drops the attachments (each holding its own name) and then the input in the inbox of
        /// the work folder, as Send does.
        /// </summary>
        public static void Drop(string work, string input, string text, params string[] attachments)
        {
            foreach (string attachment in attachments)
            {
                File.WriteAllText(work + "inbox/" + attachment, attachment);
            }
            File.WriteAllText(work + "inbox/" + input, text);
            File.SetLastWriteTime(work + "inbox/" + input, DateTime.Now.AddMinutes(-1));
        }

        /// <summary>
        /// Leaves in the temp folder, under each name that a file called name moved there within
        /// the next minute can take, an older file that holds text.
        /// </summary>
        public static void LeaveInTemp(string work, string name, string text)
        {
            Directory.CreateDirectory(work + "temp");
            File.WriteAllText(work + "temp/" + name, text);
            for (int second = 0; second < 60; second++)
            {
                string stamp = DateTime.Now.AddSeconds(second).ToString("yyyyMMdd.HHmmsszz");
                File.WriteAllText(work + "temp/" + stamp + name, text);
                File.WriteAllText(work + "temp/" + stamp + "_" + name, text);
            }
        }

        /// <summary>
        /// Writes a file called name in the inbox and holds it open for two seconds, so that the
        /// watcher waits for it, then deletes it as soon as it is closed.
        /// </summary>
        public static void DropAndDelete(string work, string name)
        {
            string path = work + "inbox/" + name;
            using (FileStream held = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                held.WriteByte(32);
                held.Flush();
                File.SetLastWriteTime(path, DateTime.Now.AddMinutes(-1));
                Thread.Sleep(2000);
            }
            File.Delete(path);
        }

        /// <summary>
        /// Starts the gateway on configs, lets drop put the input in its work folder, and gives
        /// the path of the first note that the job leaves there.
        /// </summary>
        public static string Run(string name, NameValueCollection configs, Action<string> drop)
        {
            string work = ProgramDomain.BaseDirectory + configs["baseDirectory"].Replace('\\', '/') + "/";
            using (ProgramDomain program = new ProgramDomain("GatewayAgent.exe"))
            {
                Gateway gateway = program.Create<Gateway>();
                gateway.Start(name, configs);
                drop(work);
                string note = Wait.ForFile(work, "*.xml");
                gateway.Stop();
                return note;
            }
        }
    }

    public static class Settings
    {
        /// <summary>
        /// The keys that every gateway's AssignConfiguration reads, for work folders under the
        /// output folder's work\name and an inbox that takes the files that match mask.
        /// </summary>
        public static NameValueCollection For(string name, string mask)
        {
            string work = ProgramDomain.BaseDirectory + "work/" + name;
            if (Directory.Exists(work))
            {
                Directory.Delete(work, true);
            }
            return new NameValueCollection
            {
                { "allowAnonymousUsers", "0" }, { "defaultUsername", "" }, { "includeSenderCoverPage", "0" },
                { "includeSenderNotification", "0" }, { "inputFileType", "" }, { "faxAsRaw", "0" },
                { "processFileMask", mask }, { "maxAttempts", "3" }, { "attemptIntervalSec", "1" },
                { "userNamePrefix", "" }, { "baseDirectory", "work\\" + name }, { "inboxDirectory", "work/" + name + "/inbox" },
                { "bufferSize", "8192" }, { "backupProcessorIntervalMin", "30" }
            };
        }
    }

    public static class Wait
    {
        /// <summary>
        /// The first file under folder that matches pattern, waiting up to 30 seconds for it.
        /// </summary>
        public static string ForFile(string folder, string pattern)
        {
            for (int i = 0; i < 300; i++)
            {
                if (Directory.Exists(folder))
                {
                    string file = Directory.GetFiles(folder, pattern, SearchOption.AllDirectories).FirstOrDefault();
                    if (file != null)
                    {
                        Thread.Sleep(300);
                        return file;
                    }
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException(pattern + " not in " + folder);
        }
    }
}
