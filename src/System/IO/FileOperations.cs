/*
 * Appends text to a file and copies one stream into another in 8192-byte chunks until the source
 * is drained.
 */
using System.Linq;
namespace System.IO {
    public static class FileOperations {
        public static void AppendAllText(string fpath, string data){
            File.AppendAllText(fpath, data);
        }
        public static void MyCopyTo(this Stream from, Stream to)
        {
            var bytes = new byte[8192];
            while (true)
            {
                // A read of zero means end of stream; shorter reads are written as-is.
                var inbytes = from.Read(bytes, 0, bytes.Length);
                if (inbytes > 0)
                    to.Write(bytes, 0, inbytes);
                else
                    return;
            }
        }
    }
}
