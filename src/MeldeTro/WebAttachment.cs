/*
 * Holds an attachment as either bytes or a stream, with its file name and MIME type.
 */
using System.IO;

namespace MeldeTro
{
    public class WebAttachment
    {
        public byte[] bray;
        public Stream stream;
        public string filename;
        public string MIME;
    }
}
