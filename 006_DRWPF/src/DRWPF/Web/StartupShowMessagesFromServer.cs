/*
 * Fetches the server's messages and shows each one, in order, whose text decodes and whose record
 * allows it. Each message is matched by uid to a record read from the record file, or to a new one
 * when none exists. The record is updated and the whole list written back before that message's
 * window is awaited, so the file is current before the next message is considered.
 */
using AppAndSiteShared.Messaging;
using ST.ControlLibrary;
using ST.HighLevel;
using ST.Web;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace DRWPF.Web
{
    /// <summary>
    /// Shows the server's messages: each one that decodes, as often and as far apart as the
    /// message allows, counted in a record file of ApplicationMessageShownRecord.
    /// </summary>
    public class StartupShowMessagesFromServer
    {
        readonly IMessagesFetcher messagesFetcher;
        readonly IChildWindowManager childWindowManager;
        readonly IErrorLogger errorLogger;
        readonly string recordFileLocation;

        public StartupShowMessagesFromServer(IMessagesFetcher messagesFetcher, IChildWindowManager childWindowManager, IErrorLogger errorLogger, string recordFileLocation)
        {
            this.messagesFetcher = messagesFetcher;
            this.childWindowManager = childWindowManager;
            this.errorLogger = errorLogger;
            this.recordFileLocation = recordFileLocation;
        }

        public async Task Run()
        {
            // ConfigureAwait(true) resumes on the captured context, so the windows are shown from
            // the thread that called Run.
            IReadOnlyList<ApplicationMessageInfo> messages = await messagesFetcher.FetchMessages().ConfigureAwait(true);
            if (messages.Count == 0)
                return;

            List<ApplicationMessageShownRecord> records = ReadRecords();
            foreach (ApplicationMessageInfo info in messages)
            {
                // The decoded content is thrown away; only whether it decodes matters, and a
                // message that fails gets no record.
                if (!MessageDecoder.TryRead(info.msg.text, out _, out string errorMsg))
                {
                    errorLogger.LogError_NonFatal_Async_Short("Message from server not shown: " + errorMsg, null, true);
                    continue;
                }

                int i = records.FindIndex(a => a.uid == info.uid);
                // A message not yet recorded starts with a count of 0 and DateTime.MinValue.
                ApplicationMessageShownRecord record = i >= 0 ? records[i] : new ApplicationMessageShownRecord(info.uid, 0, DateTime.MinValue);
                if (!record.ShouldShow(info))
                    continue;

                // Counted before it is shown, so the view is kept even if the program is closed while it is open.
                record = record.AddView();
                if (i >= 0) records[i] = record;
                else records.Add(record);
                // The full list is rewritten after every view, keeping records of messages the
                // server no longer sends.
                WriteRecords(records);

                // Awaiting inside the loop shows one message at a time; the second argument joins
                // a fixed prefix with the uid.
                await childWindowManager.ShowMessageFromServerAsync(info.msg, "StartupShowMessagesFromServer" + info.uid).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// A missing or unreadable file counts as no message shown yet.
        /// </summary>
        List<ApplicationMessageShownRecord> ReadRecords()
        {
            if (File.Exists(recordFileLocation))
                using (var br = new BinaryReader(File.OpenRead(recordFileLocation)))
                    if (ApplicationMessageShownRecord.TryDeserialise(br, out ApplicationMessageShownRecord[] read))
                        return new List<ApplicationMessageShownRecord>(read);
            return new List<ApplicationMessageShownRecord>();
        }

        void WriteRecords(List<ApplicationMessageShownRecord> records)
        {
            // CreateDirectory makes any missing folders and does nothing when they exist;
            // File.Create then replaces the old file.
            Directory.CreateDirectory(Path.GetDirectoryName(recordFileLocation));
            using (var bw = new BinaryWriter(File.Create(recordFileLocation)))
                ApplicationMessageShownRecord.Serialise(bw, records);
        }
    }
}
