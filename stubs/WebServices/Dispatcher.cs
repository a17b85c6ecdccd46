// Stand-in for the fax server's dispatcher web services (wfdispatcher.svc and wfdispatcher.asmx).
// It keeps its messages in a data folder: users.txt lists the users that may send ("name id" a
// line), and each message that is sent is written to messages\N\ as message.txt and its documents.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;

namespace WebServices
{
    /// <summary>
    /// The SOAP 1.1 contract that GatewayAgent's wfDispatcherASMX client calls.
    /// </summary>
    [ServiceContract(Namespace = "http://tempuri.org/", Name = "wfDispatcherSoap")]
    [XmlSerializerFormat]
    public interface wfDispatcherSoap
    {
        [OperationContract(Action = "http://tempuri.org/AuthenticateGateway"), XmlSerializerFormat]
        long AuthenticateGateway(long type, string user);

        [OperationContract(Action = "http://tempuri.org/SendMessage"), XmlSerializerFormat]
        string SendMessage(string userId, string senderName, string senderCompany, string subject, string notes,
            string billingCode, string schedule, int priority, bool held, bool notifySuccess, bool notifyFail,
            bool coverPage, string[] trackLabels, string[] trackValues, string[] names, string[] companies,
            string[] addresses, bool[] isRaw, bool[] isEmail, string[] notifyAddresses, bool[] msf, bool[] mss,
            string[] docNames, string[] docPaths, object[] docBytes, bool[] isMerge);
    }

    /// <summary>
    /// Both dispatcher services do the same work here. Attachments streamed with UploadAttBegin,
    /// UploadAtt and UploadAttEnd wait until the next SendMessage, whose documents that are not
    /// merged take them in turn in place of their one-byte placeholders. Mono's WCF has no
    /// sessions, so uploads are not kept apart per client.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single, UseSynchronizationContext = false)]
    public class Dispatcher : wfDispatcher, wfDispatcherSoap
    {
        private readonly string dataFolder;
        private readonly string messagesFolder;
        private readonly Queue<byte[]> uploaded = new Queue<byte[]>();
        private MemoryStream uploading;
        private long lastMessage;

        public Dispatcher(string dataFolder)
        {
            this.dataFolder = dataFolder;
            this.messagesFolder = Path.Combine(dataFolder, "messages");
            Directory.CreateDirectory(messagesFolder);
            long number;
            this.lastMessage = Directory.GetDirectories(messagesFolder)
                .Select(dir => long.TryParse(Path.GetFileName(dir), out number) ? number : 0)
                .DefaultIfEmpty(0).Max();
        }

        public long AuthenticateGateway(long type, string user)
        {
            string users = Path.Combine(dataFolder, "users.txt");
            long id = -1;
            if (File.Exists(users))
            {
                foreach (string line in File.ReadAllLines(users))
                {
                    string[] entry = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (entry.Length == 2 && string.Equals(entry[0], user, StringComparison.OrdinalIgnoreCase))
                    {
                        id = long.Parse(entry[1]);
                    }
                }
            }
            Console.WriteLine("authenticate {0} (type {1}): {2}", user, type, id);
            return id;
        }

        public void UploadAttBegin(long length)
        {
            uploading = new MemoryStream();
        }

        public void UploadAtt(byte[] buffer, int count)
        {
            uploading.Write(buffer, 0, count);
        }

        public void UploadAttEnd()
        {
            uploaded.Enqueue(uploading.ToArray());
            uploading = null;
        }

        public string SendMessage(string userId, string senderName, string senderCompany, string subject, string notes,
            string billingCode, string schedule, int priority, bool held, bool notifySuccess, bool notifyFail,
            bool coverPage, string[] trackLabels, string[] trackValues, string[] names, string[] companies,
            string[] addresses, bool[] isRaw, bool[] isEmail, string[] notifyAddresses, bool[] msf, bool[] mss,
            string[] docNames, string[] docPaths, object[] docBytes, bool[] isMerge)
        {
            long number = ++lastMessage;
            string folder = Path.Combine(messagesFolder, number.ToString());
            Directory.CreateDirectory(folder);

            StringBuilder record = new StringBuilder();
            record.AppendLine("message: " + number);
            record.AppendLine("userId: " + userId);
            record.AppendLine("senderName: " + senderName);
            record.AppendLine("senderCompany: " + senderCompany);
            record.AppendLine("subject: " + subject);
            record.AppendLine("notes: " + notes);
            record.AppendLine("billingCode: " + billingCode);
            record.AppendLine("schedule: " + schedule);
            record.AppendLine("priority: " + priority);
            record.AppendLine("held: " + held);
            record.AppendLine("notifySuccess: " + notifySuccess);
            record.AppendLine("notifyFail: " + notifyFail);
            record.AppendLine("coverPage: " + coverPage);
            for (int i = 0; i < Count(trackValues); i++)
            {
                record.AppendLine(string.Format("tracking {0}: {1} = {2}", i + 1, Item(trackLabels, i), Item(trackValues, i)));
            }
            for (int i = 0; i < Count(addresses); i++)
            {
                record.AppendLine(string.Format("recipient {0}: {1} | {2} | {3} | raw={4} | email={5} | notify={6} | msf={7} | mss={8}",
                    i + 1, Item(names, i), Item(companies, i), addresses[i], Item(isRaw, i), Item(isEmail, i),
                    Item(notifyAddresses, i), Item(msf, i), Item(mss, i)));
            }
            for (int i = 0; i < Count(docNames); i++)
            {
                byte[] bytes = Item(docBytes, i) as byte[];
                if (!Item(isMerge, i) && bytes != null && bytes.Length == 1 && uploaded.Count > 0)
                {
                    bytes = uploaded.Dequeue();
                }
                string file = string.Empty;
                if (bytes != null)
                {
                    file = string.Format("{0}-{1}", i + 1, Path.GetFileName((docNames[i] ?? string.Empty).Replace('\\', '/')));
                    File.WriteAllBytes(Path.Combine(folder, file), bytes);
                }
                record.AppendLine(string.Format("document {0}: {1} | path={2} | merge={3} | bytes={4} | file={5}",
                    i + 1, docNames[i], Item(docPaths, i), Item(isMerge, i), bytes == null ? 0 : bytes.Length, file));
            }

            File.WriteAllText(Path.Combine(folder, "message.txt"), record.ToString());
            Console.WriteLine("message {0}: user {1}, \"{2}\", {3} recipient(s), {4} document(s)", number, userId, subject, Count(addresses), Count(docNames));
            return number.ToString();
        }

        private static int Count<T>(T[] values)
        {
            return values == null ? 0 : values.Length;
        }

        private static T Item<T>(T[] values, int index)
        {
            return values != null && index < values.Length ? values[index] : default(T);
        }
    }
}
