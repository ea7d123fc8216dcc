/*
 * Stand-in for the local filtering server, the COM object that the agent's ServerProxy calls by
 * method name. It is not the real server: it decides from a rules file and prints each call it
 * receives to standard output. Each method takes the one object[] that ServerProxy encodes
 * (protocol version "8"); the event methods answer DBNull.Value for "no action" or the array that
 * ServerProxy.DecodeActionsResponse reads.
 *
 * It "runs" while Start holds the named mutex that ServerFactory looks for. Under Mono a named
 * mutex is seen only inside one process, so the host starts it in its own process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace FilteringServer
{
    public class EnterpriseService
    {
        const string MutexName = @"Global\ORFEnterpriseServer";
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        static readonly Regex SubjectHeader = new Regex(@"^Subject:[ \t]*", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        static List<Rule> rules = new List<Rule>();
        static Mutex mutex;

        // Loads the rules file and takes the mutex: from then on the agent finds the server.
        public static void Start(string rulesPath)
        {
            rules = Rule.Load(rulesPath);
            mutex = new Mutex(false, MutexName);
        }

        public static void Stop()
        {
            if (mutex != null)
            {
                mutex.Dispose();
                mutex = null;
            }
        }

        // [0] true, [1] warning, [2] event (1 BeforeArrival, 2 OnArrival, 3 Outbound), [3] source,
        // [4] IP, [5] HELO, [6] message ID, [7] subject, [8] message, [9] sender, [10..] recipients.
        public void ReportError(object[] p)
        {
            Print("ReportError", "warning", p[1], "event", p[2], "source", p[3], "ip", p[4], "helo", p[5],
                "messageId", p[6], "subject", p[7], "message", p[8], "sender", p[9], "recipients", From(p, 10));
        }

        // [0] version, [1] true, [2] source, [3] unused, [4] subject, [5] sender, [6..] recipients.
        public void OutboundEmailEvent(object[] p)
        {
            Print("OutboundEmailEvent", "source", p[2], "subject", p[4], "sender", p[5], "recipients", From(p, 6));
        }

        // [0] version, [1] true, [2] source, [3] HELO, [4] IP, [5] authentication, [6] antispam
        // bypass, [7] sender, [8] recipient, [9] session ID, [10] mails in the session.
        public object EventBeforeArrival(object[] p)
        {
            Print("EventBeforeArrival", "source", p[2], "helo", p[3], "ip", p[4], "auth", p[5], "bypass", p[6],
                "sender", p[7], "recipient", p[8], "session", p[9], "mailCount", p[10]);

            Rule rule = FindRejection(Matching((string)p[4], (string)p[7], new[] { (string)p[8] }));
            object answer = rule == null
                ? (object)DBNull.Value
                : Reject(rule, string.Format(CultureInfo.InvariantCulture, "rejected RCPT TO:<{0}> from {1}", p[8], p[4]));
            return Answered(answer);
        }

        public object EventOnArrival(object[] p)
        {
            return EndOfData("EventOnArrival", p);
        }

        public object EventEndOfReceive(object[] p)
        {
            return EndOfData("EventEndOfReceive", p);
        }

        // [0] version, [1] true, [2] source, [3] IP, [4] HELO, [5] sender, [6] authentication,
        // [7] antispam bypass, [8] message ID, [9] subject, [10] size, [11] read stream, [12] raw
        // size, [13] raw read stream, [14] raw stream type, [15] write stream, [16] session ID,
        // [17] mails in the session, [18] inter-session info, [19..] recipients.
        private static object EndOfData(string method, object[] p)
        {
            string[] recipients = From(p, 19);
            Print(method, "source", p[2], "ip", p[3], "helo", p[4], "sender", p[5], "auth", p[6], "bypass", p[7],
                "messageId", p[8], "subject", p[9], "size", p[10], "rawSize", p[12], "rawType", p[14],
                "session", p[16], "mailCount", p[17], "interSessionInfo", p[18], "recipients", recipients);

            List<Rule> matching = Matching((string)p[3], (string)p[5], recipients);
            Rule rejection = FindRejection(matching);
            if (rejection != null)
            {
                return Answered(Reject(rejection, string.Format(CultureInfo.InvariantCulture, "rejected message {0} from {1}", p[8], p[3])));
            }

            List<object> answer = new List<object> { false, 250, string.Empty, false, false, false, false, string.Empty };
            byte[] message = null;
            foreach (Rule rule in matching)
            {
                if (rule.Action == "tag")
                {
                    message = Tag(message ?? ReadAll((IStream)p[11]), rule.Argument);
                    answer[4] = true;
                }
                else if (rule.Action == "redirect")
                {
                    answer.Add(rule.Argument);
                    answer[6] = true;
                }
            }
            if (message != null)
            {
                ((IStream)p[15]).Write(message, message.Length, IntPtr.Zero);
            }
            return Answered(matching.Count == 0 ? (object)DBNull.Value : answer.ToArray());
        }

        // A rule applies when its match is the remote IP, the sender, the sender's domain or a recipient.
        private static List<Rule> Matching(string ip, string sender, string[] recipients)
        {
            List<string> keys = new List<string>(recipients) { ip, sender };
            int at = sender.LastIndexOf('@');
            if (at >= 0)
            {
                keys.Add(sender.Substring(at + 1));
            }
            return rules.FindAll(rule => keys.Exists(key => !string.IsNullOrEmpty(key) && string.Equals(key, rule.Match, StringComparison.OrdinalIgnoreCase)));
        }

        private static Rule FindRejection(List<Rule> matching)
        {
            return matching.Find(rule => rule.Action == "reject" || rule.Action == "disconnect");
        }

        // [0] reject, [1] code, [2] text, [3] close connection, [4] rewrite message, [5] unused,
        // [6] rewrite recipients, [7] inter-session info, [8..] new recipients.
        private static object[] Reject(Rule rule, string interSessionInfo)
        {
            string text = string.Format(CultureInfo.InvariantCulture, "Rejected by the rule for {0}", rule.Match);
            return new object[] { true, 550, text, rule.Action == "disconnect", false, false, false, interSessionInfo };
        }

        private static byte[] ReadAll(IStream stream)
        {
            STATSTG stat;
            stream.Stat(out stat, 1);
            stream.Seek(0, 0, IntPtr.Zero);
            byte[] content = new byte[stat.cbSize];
            IntPtr bytesRead = Marshal.AllocCoTaskMem(sizeof(int));
            try
            {
                for (int total = 0; total < content.Length; )
                {
                    byte[] chunk = new byte[content.Length - total];
                    stream.Read(chunk, chunk.Length, bytesRead);
                    int count = Marshal.ReadInt32(bytesRead);
                    if (count == 0)
                    {
                        break;
                    }
                    Array.Copy(chunk, 0, content, total, count);
                    total += count;
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(bytesRead);
            }
            return content;
        }

        // Puts the text before the Subject, or adds a Subject of the text where there is none.
        private static byte[] Tag(byte[] content, string text)
        {
            string message = Latin1.GetString(content);
            Match blankLine = Regex.Match(message, @"\r?\n\r?\n");
            int headersLength = blankLine.Success ? blankLine.Index : message.Length;
            Match subject = SubjectHeader.Match(message, 0, headersLength);
            string tagged = subject.Success
                ? message.Insert(subject.Index + subject.Length, text + " ")
                : "Subject: " + text + "\r\n" + message;
            return Latin1.GetBytes(tagged);
        }

        private static string[] From(object[] p, int start)
        {
            string[] values = new string[Math.Max(0, p.Length - start)];
            Array.Copy(p, start, values, 0, values.Length);
            return values;
        }

        private static object Answered(object answer)
        {
            object[] fields = answer as object[];
            Console.WriteLine("  answer: {0}", fields == null ? "no action" : string.Join(" | ", Array.ConvertAll(fields, Convert.ToString)));
            return answer;
        }

        private static void Print(string method, params object[] namesAndValues)
        {
            StringBuilder line = new StringBuilder(method).Append(':');
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                string[] list = namesAndValues[i + 1] as string[];
                object value = list == null ? namesAndValues[i + 1] : string.Join(";", list);
                line.AppendFormat(CultureInfo.InvariantCulture, " {0}=\"{1}\"", namesAndValues[i], value);
            }
            Console.WriteLine(line);
        }
    }
}
