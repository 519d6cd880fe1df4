/*
 * Checks encoding detection from a file's leading bytes, MD5 hex digests and the reflection-based
 * SerializeString. The private classes are inputs whose fields and ToString results make the
 * expected strings traceable.
 */
using System.IO;
using System.Text;
using DALRITRO.Common;
using Xunit;

namespace DataBackup.Tests
{
    public class CommonLibraryTests
    {
        /// <summary>
        /// Rows two and four share their first two bytes yet expect different encodings, so more
        /// than those bytes decides; unrecognised content gets the ASCII default passed in.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0xEF, 0xBB, 0xBF, 0x41 }, "utf-8")]
        [InlineData(new byte[] { 0xFF, 0xFE, 0x41, 0x00 }, "utf-16")]
        [InlineData(new byte[] { 0xFE, 0xFF }, "utf-16BE")]
        [InlineData(new byte[] { 0xFF, 0xFE, 0xFF }, "us-ascii")]
        [InlineData(new byte[] { 0x41, 0x42, 0x43 }, "us-ascii")]
        public void TheByteOrderMarkGivesTheEncoding(byte[] content, string encoding)
        {
            string file = Path.Combine(TestServer.NewFolder(), "text");
            File.WriteAllBytes(file, content);
            Assert.Equal(encoding, BOMHelper.GetEncoding(file, Encoding.ASCII).WebName);

            using (var stream = new FileStream(file, FileMode.Open))
            {
                // From a stream at position 1 the encoding is still found, and the position is put
                // back.
                stream.Seek(1, SeekOrigin.Begin);
                Assert.Equal(encoding, BOMHelper.GetEncoding(stream, Encoding.ASCII).WebName);
                Assert.Equal(1, stream.Position);
            }
        }

        [Fact]
        public void Md5GivesAllDigitsOrTheMiddleSixteen()
        {
            // 32 gives all digits in upper case; no length gives only characters 8 to 23, while 8
            // still gives the full digest.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", MD5Encryption.MD5Encrypt("abc", 32));
            Assert.Equal("3CD24FB0D6963F7D", MD5Encryption.MD5Encrypt("abc"));
            Assert.Equal("D41D8CD98F00B204E9800998ECF8427E", MD5Encryption.MD5Encrypt(new byte[0], 8));
            Assert.NotEqual(MD5Encryption.MD5Encrypt("中文", 32), MD5Encryption.MD5Encrypt("汉字", 32));
        }

        [Fact]
        public void SerializeStringWritesEveryFieldAndExpandsObjects()
        {
            // Static and private fields are written, and a null field gives an empty value. A
            // nested object's fields are followed by its ToString, but Outer's own ToString, p, is
            // not appended at the top level.
            Assert.Equal("Shared:s;X:1;name:p;Inner:Y:2;Text:;inner;", new Outer().SerializeString());
            Assert.Equal(string.Empty, ((object)null).SerializeString());

            var first = new Node();
            // The nodes point at each other; the repeated first node is written only as its
            // ToString, which stops the recursion.
            first.Next = new Node { Next = first };
            Assert.Equal("Next:Next:n;n;", first.SerializeString());
        }

        private class Node
        {
            public Node Next;

            public override string ToString()
            {
                return "n";
            }
        }

        private class Outer
        {
            public static string Shared = "s";
            public int X = 1;
            private string name = "p";
            public Inner Inner = new Inner();

            public override string ToString()
            {
                return name;
            }
        }

        private class Inner
        {
            public int Y = 2;
            public string Text = null;

            public override string ToString()
            {
                return "inner";
            }
        }
    }
}
