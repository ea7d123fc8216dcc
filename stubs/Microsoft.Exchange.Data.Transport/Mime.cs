/*
 * Stand-in for Exchange's MIME classes (Microsoft.Exchange.Data.Mime): a message split into its
 * header block and its body, kept as one part. No storage internals are modelled.
 */
using System;
using System.IO;
using System.Text;

namespace Microsoft.Exchange.Data.Mime
{
    public enum EncodingFlags
    {
        None = 0
    }

    public class EncodingOptions
    {
        // The stand-in writes headers as received, so the options change nothing.
        public EncodingOptions(string charsetName, string cultureName, EncodingFlags encodingFlags)
        {
        }
    }

    public class MimeNode
    {
        // The stand-in keeps a message as one part, so no node has children.
        public MimeNode FirstChild
        {
            get { return null; }
        }
    }

    public class HeaderList
    {
        internal HeaderList(byte[] rawHeaders)
        {
            this.rawHeaders = rawHeaders;
        }

        // Writes the header block as it was received.
        public void WriteTo(Stream stream, EncodingOptions options)
        {
            stream.Write(rawHeaders, 0, rawHeaders.Length);
        }

        // The value of the first header of that name, with folded lines joined; null when absent.
        internal string GetValue(string name)
        {
            string text = Encoding.GetEncoding(28591).GetString(rawHeaders);
            string unfolded = text.Replace("\r\n", "\n").Replace("\n ", " ").Replace("\n\t", " ");
            foreach (string line in unfolded.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && string.Equals(line.Substring(0, colon).Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(colon + 1).Trim();
                }
            }
            return null;
        }

        private readonly byte[] rawHeaders;
    }

    public class MimePart : MimeNode
    {
        internal MimePart(byte[] rawHeaders, byte[] rawContent)
        {
            Headers = new HeaderList(rawHeaders);
            this.rawContent = rawContent;
        }

        public HeaderList Headers { get; private set; }

        // The body after the blank line; null when the message has none.
        public Stream GetRawContentReadStream()
        {
            return rawContent == null ? null : new MemoryStream(rawContent, false);
        }

        private readonly byte[] rawContent;
    }

    public class MimeDocument
    {
        internal MimeDocument(byte[] content)
        {
            for (int i = 0; i < content.Length; i++)
            {
                int next = i + 1;
                if (content[i] != '\n')
                {
                    continue;
                }
                if (next < content.Length && content[next] == '\r')
                {
                    next++;
                }
                if (next < content.Length && content[next] == '\n')
                {
                    RootPart = new MimePart(Slice(content, 0, i + 1), Slice(content, next + 1, content.Length - next - 1));
                    return;
                }
            }
            RootPart = new MimePart(content, null);
        }

        public MimePart RootPart { get; private set; }

        private static byte[] Slice(byte[] source, int offset, int count)
        {
            byte[] part = new byte[count];
            Array.Copy(source, offset, part, 0, count);
            return part;
        }
    }
}
