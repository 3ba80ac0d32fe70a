/*
 * Checks the shared library's IPC host and client with a one-method echo service over a local
 * port, and checks that its Rijndael helper round-trips text and falls back to a default on input
 * it cannot decrypt.
 */
using System.ServiceModel;
using Ralsavel.Internal.LibCommon;
using Xunit;

namespace Program.Tests
{
    [ServiceContract]
    public interface IEcho
    {
        [OperationContract]
        string Echo(string text);
    }

    /// <summary>
    /// Single instance mode makes the host serve the exact object passed to Create, so the test can
    /// read Last afterwards.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class EchoService : IEcho
    {
        public string Last;
        public string Echo(string text) { Last = text; return text.ToUpper(); }
    }

    public class LibCommonTests
    {
        [Fact]
        public void IpcServicePointReceivesAClientCall()
        {
            var impl = new EchoService();
            // The client must use the same port and path as the host config, or the call will not
            // reach the service.
            var svh = IPC_ServicePointT<IEcho, EchoService>.Create(new IPC_Config { Host = "127.0.0.1", Port = 40999, ServicePath = "/echo" }, impl);
            try
            {
                string answer = null;
                using (var c = new IPC_Client<IEcho>(40999, "/echo"))
                    c.ExecuteCommand(e => answer = e.Echo("abc"));
                Assert.Equal("ABC", answer);
                Assert.Equal("abc", impl.Last);
            }
            finally { svh.Close(); }
        }

        [Fact]
        public void RijndaelRoundTripAndForeignText()
        {
            var r = new RijndaelEncryption(256);
            var enc = r.EncryptBase64("s3cret ü");
            Assert.NotEqual("s3cret ü", enc);
            // A fresh instance with the same key size decrypts the text, so the key does not
            // depend on the instance.
            Assert.Equal("s3cret ü", new RijndaelEncryption(256).MaybeDecryptBase64(enc, "dflt"));
            Assert.Equal("dflt", r.MaybeDecryptBase64("plain password", "dflt"));
            // Valid Base64 that is not ciphertext gives the default, the same as text that is not
            // Base64 at all.
            Assert.Equal("dflt", r.MaybeDecryptBase64("aGVsbG8gd29ybGQgaGVsbG8gd29ybGQ=", "dflt"));
        }
    }
}
