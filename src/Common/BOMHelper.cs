using System.IO;
using System.Text;

namespace DALRITRO.Common
{
    public class BOMHelper
    {
        /// <summary>
        ///  Returns a unicode encoding based on the BOM of the file
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns>if there is a valid BOM, returns the unicode encoding, otherwise returns the default encoding</returns>
        public static Encoding GetEncoding(string fileName)
        {
            // Falls back to Encoding.Default, the system ANSI code page, when no BOM is
            // recognized.
            return GetEncoding(fileName, Encoding.Default);
        }

        public static Encoding GetEncoding(string fileName, Encoding defaultEncoding)
        {
            Encoding encoding = defaultEncoding;

            FileStream stream = null;
            try
            {
                // FileShare.ReadWrite lets a file that another process holds open for writing
                // still be probed.
                stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                encoding = GetEncoding(stream, defaultEncoding);

            }
            catch
            {
                throw;
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                }
            }
            return encoding;
        }

        public static Encoding GetEncoding(FileStream stream)
        {
            return GetEncoding(stream, Encoding.Default);
        }

        public static Encoding GetEncoding(FileStream stream, Encoding defaultEncoding)
        {
            Encoding encoding = defaultEncoding;

            // Read the BOM
            if (stream != null && stream.Length > 1)
            {
                // store the current seek position
                long originalSeekPosition = stream.Seek(0, SeekOrigin.Current);

                // seek to the beginning of the stream
                stream.Seek(0, SeekOrigin.Begin);

                byte[] bom = new byte[3];
                // ReadByte returns -1 only at end of stream, and the length check above rules that
                // out for these bytes.
                bom[0] = (byte)stream.ReadByte();
                bom[1] = (byte)stream.ReadByte();
                // For a two-byte file the third byte stays 0, so only the two-byte marks can
                // match.
                if (stream.Length > 2)
                    bom[2] = (byte)stream.ReadByte();

                // restore the seek position
                stream.Seek(originalSeekPosition, SeekOrigin.Begin);

                // Analyze the BOM
                if (bom[0] == 0xfe && bom[1] == 0xff)
                {
                    encoding = System.Text.Encoding.BigEndianUnicode;
                }
                // FF FE followed by FF is left undecided and keeps the default, so that pattern is
                // never taken as UTF-16 LE.
                if (bom[0] == 0xff && bom[1] == 0xfe)
                {
                    if (bom[2] != 0xff)
                        encoding = System.Text.Encoding.Unicode;
                }
                // Checked last, so a UTF-8 mark overrides the earlier tests, though its prefix
                // cannot match them anyway.
                if (bom[0] == 0xef && bom[1] == 0xbb && bom[2] == 0xbf)
                {
                    encoding = System.Text.Encoding.UTF8;
                }
            }

            return encoding;
        }
    }
}
