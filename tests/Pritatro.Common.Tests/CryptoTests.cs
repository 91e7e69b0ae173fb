/*
 * Checks that each encryption helper of the security library gives back its input. Buffers go
 * through AcpEncryptDecrypt, a stream through AcpCryptoStream, XML through files and streams, and
 * the mix format of CryptAndZip runs with and without compression. CEncode and CDecode are checked
 * in both their old and new formats. Every test builds its data with Bytes, so a second call with
 * the same size rebuilds the expected bytes instead of storing them. The last test checks the
 * error id that a null buffer gives, and that the id survives binary serialization and
 * ParseException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Pritatro.Common.Communication.TetraSecurity;
using SyvaTro;
using Xunit;

namespace Pritatro.Common.Tests
{
    public class CryptoTests
    {
        /// <summary>
        /// Key is 24 ASCII bytes, the size of a three-key TripleDES key, and IV is 8 bytes, one
        /// TripleDES block; the same pair goes to CryptAndZip and to the
        /// TripleDESCryptoServiceProvider calls below.
        /// </summary>
        static readonly byte[] Key = Encoding.ASCII.GetBytes("0123456789abcdefFEDCBA98");
        static readonly byte[] IV = Encoding.ASCII.GetBytes("iv-bytes");

        /// <summary>
        /// Seeding Random with the size makes the output repeatable: Bytes(300) called twice gives
        /// the same 300 bytes, which is what lets each assertion compare against a fresh call.
        /// </summary>
        static byte[] Bytes(int size)
        {
            var b = new byte[size];
            new Random(size).NextBytes(b);
            return b;
        }

        [Fact]
        public void EncryptDecryptRoundTripsBuffers()
        {
            var crypt = new AcpEncryptDecrypt();
            foreach (int size in new[] { 1, 16, 300, 5000 })
            {
                byte[] blob = crypt.Encrypt(Bytes(size));
                // The encrypted blob must differ from the input and decrypt back to it, for sizes
                // from a single byte to several thousand.
                Assert.NotEqual(Bytes(size), blob);
                Assert.Equal(Bytes(size), crypt.Decrypt(blob));
            }
        }

        [Fact]
        public void CryptoStreamRoundTrips()
        {
            var file = new MemoryStream();
            using (var crypt = new AcpCryptoStream())
            {
                // The writer is cast to CryptoStream below, so GetWriter must hand back one;
                // FlushFinalBlock writes the last padded block, and without it the file would lack
                // that block and the reader would fail or come up short.
                Stream writer = crypt.GetWriter(file);
                writer.Write(Bytes(10000), 0, 10000);
                ((CryptoStream)writer).FlushFinalBlock();
            }
            Assert.NotEqual(Bytes(10000), file.ToArray());
            // Rewound so the second AcpCryptoStream reads the ciphertext from its first byte.
            file.Position = 0;
            using (var crypt = new AcpCryptoStream())
            {
                var plain = new MemoryStream();
                crypt.GetReader(file).CopyTo(plain);
                Assert.Equal(Bytes(10000), plain.ToArray());
            }
        }

        [Fact]
        public void XmlRoundTripsThroughFilesAndStreams()
        {
            // A directory named by a new Guid keeps runs apart; it is deleted recursively at the
            // end of the test.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            string plain = Path.Combine(dir, "plain.xml"), fromFile = Path.Combine(dir, "a.enc"), fromDoc = Path.Combine(dir, "b.enc");
            File.WriteAllText(plain, "<radio id=\"7\"><name>Alpha</name></radio>");
            var xml = new AcpXMLEncryptDecrypt();
            xml.EncryptXMLFile(plain, fromFile);
            var doc = new XmlDocument();
            doc.Load(plain);
            xml.EncryptXMLDoc(doc, fromDoc);

            // The element text must not show in the encrypted file, and both ways of encrypting
            // must decrypt to the same OuterXml: the file path overload reads fromFile, the Stream
            // overload reads fromDoc.
            Assert.DoesNotContain("Alpha", File.ReadAllText(fromFile));
            Assert.Equal(doc.OuterXml, xml.DecryptXMLFile(fromFile).OuterXml);
            using (var stream = File.OpenRead(fromDoc))
                Assert.Equal(doc.OuterXml, xml.DecryptXMLFile(stream).OuterXml);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void MixFormatRoundTripsBuffersAndFiles()
        {
            // 524224 + the 64-byte header fills one 3DES chunk exactly
            foreach (int size in new[] { 1, 1000, 524224, 600000 })
                foreach (bool zip in new[] { false, true })
                {
                    // mixed and back are filled by the calls through ref. With the 64-byte header,
                    // 524224 bytes make 524288, one chunk exactly, while 600000 spills into a
                    // second chunk.
                    byte[] mixed = null, back = null;
                    Assert.True(CryptAndZip.CompressMixFile(Bytes(size), ref mixed, zip, Key, IV));
                    CryptAndZip.UnmixDecompressFile(mixed, ref back, zip, Key, IV);
                    Assert.Equal(Bytes(size), back);
                }

            // GetTempFileName creates the source file; the .mix and .out names derive from it, and
            // all three are deleted afterwards.
            string src = Path.GetTempFileName(), mix = src + ".mix", dst = src + ".out";
            File.WriteAllBytes(src, Bytes(70000));
            Assert.True(CryptAndZip.CompressMixFile(src, mix, true, Key, IV));
            CryptAndZip.UnmixDecompressFile(mix, dst, true, Key, IV);
            Assert.Equal(Bytes(70000), File.ReadAllBytes(dst));
            foreach (string f in new[] { src, mix, dst }) File.Delete(f);

            // 33 bytes is not a multiple of the 8-byte block, so the plain EncryptData and
            // DecryptData pair is run on a partial last block.
            Assert.Equal(Bytes(33), CryptAndZip.DecryptData(CryptAndZip.EncryptData(Bytes(33), Key, IV), Key, IV));
        }

        [Fact]
        public void EncodeDecodeBuffersWithAndWithoutByteOrderMark()
        {
            byte[] text = Encoding.ASCII.GetBytes("hello old format"), enc = new byte[0], dec = null;
            using (var encode = new CEncode())
            using (var decode = new CDecode())
            {
                // enc starts as an empty array and dec as null, and both are replaced through ref;
                // each format is decoded only by its own method, the _Old pair or the plain pair.
                encode.EncryptFile_Old(text, ref enc, new TripleDESCryptoServiceProvider(), Key, IV);
                decode.DecryptFile_Old(enc, ref dec, new TripleDESCryptoServiceProvider(), Key, IV);
                Assert.Equal(text, dec);
                encode.EncryptFile(text, ref enc, new TripleDESCryptoServiceProvider(), Key, IV);
                decode.DecryptFile(enc, ref dec, new TripleDESCryptoServiceProvider(), Key, IV);
                Assert.Equal(text, dec);
            }
        }

        [Fact]
        public void NullBufferGivesBadArgumentsError()
        {
            // A null buffer must throw CSecureException carrying CSECURE_BAD_ARGS, and GetErrorID
            // must read the same id back from the exception.
            var ex = Assert.Throws<CSecureException>(() => CryptAndZip.EncryptData(null, Key, IV));
            Assert.Equal((uint)CSecureExceptionHRESULT.CSECURE_BAD_ARGS, ex.ErrorID);
            Assert.Equal(ex.ErrorID, CSecureException.GetErrorID(ex));

            // After a BinaryFormatter round trip the id, message and source must be kept and
            // ExceptionList must be empty.
            CSecureException back = ErrorModelTests.RoundTrip(ex);
            Assert.Equal(new object[] { ex.ErrorID, ex.exMessage, ex.exSource, 0 }, new object[] { back.ErrorID, back.exMessage, back.exSource, back.ExceptionList.Count });

            // ParseException gives the id and source of an exception the library throws, and takes any other exception, thrown or not
            uint id = 0;
            string source = null, message = null, trace = null;
            CSecureException.ParseException(ex, ref id, ref source, ref message, ref trace);
            Assert.Equal(new object[] { (uint)CSecureExceptionHRESULT.CSECURE_BAD_ARGS, "Secure", ex.Message }, new object[] { id, source, message });
            // The exception is created but never thrown, so it has no stack trace; ParseException
            // still maps it to CSECURE_EXCEPTION_ERROR and takes its Message.
            CSecureException.ParseException(new InvalidOperationException("never thrown"), ref id, ref source, ref message, ref trace);
            Assert.Equal(new object[] { (uint)CSecureExceptionHRESULT.CSECURE_EXCEPTION_ERROR, "never thrown" }, new object[] { id, message });
        }
    }
}
