/*
 * Holds a file's bytes with an optional name and content type. The shorter constructors chain to
 * the full one and pass null for whatever they omit.
 */
namespace galbeVex
{
    public class FileParameters
    {
        public byte[] File { get; set; }
        public string FileName { get; set; }
        public string ContentType { get; set; }

        public FileParameters(byte[] file)
            : this(file, null)
        {
        }

        public FileParameters(byte[] file,
                              string filename)
            : this(file, filename, null)
        {
        }

        public FileParameters(byte[] file, string filename, string contenttype)
        {
            File = file;
            FileName = filename;
            ContentType = contenttype;
        }
    }
}
