/*
 * Exercises two helpers against a live server fixture: an encrypted envelope bound to one
 * connected client, and a random name generator. The envelope test wraps a chat message for client
 * A, reads it back through A and then through B, and compares byte arrays built as two big-endian
 * tag bytes followed by the body. Because of that layout, a mismatch in either the tag or the
 * payload fails the comparison.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DarkRift;
using DarkRift.Server;
using OverShootGeneralPlugin.GameEvents;
using OverShootGeneralPlugin.Utils;
using Xunit;
using static OverShootGeneralPlugin.GameEvents.GameTags;

namespace OverShootGeneralPlugin.Tests
{
    [Collection("server")]
    public class LibraryTests
    {
        private readonly ServerFixture fixture;

        public LibraryTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        private static byte[] Embedded(IClient client, Message wire)
        {
            EncryptedMessage back = new EncryptedMessage(client, 0, null);
            back.Deserialize(new DeserializeEvent(wire.GetReader()));
            IMessageBuffer buffer = back.GetEmbeddedMessage();
            return new[] { (byte)(back.KeyTag >> 8), (byte)back.KeyTag }.Concat(buffer.Buffer.Take(buffer.Count)).ToArray();
        }

        [Fact]
        public void EncryptedEnvelopeReadsBackOnlyThroughTheSameClient()
        {
            using (TestClient a = new TestClient(fixture).Identify("secret-a"))
            using (TestClient b = new TestClient(fixture).Identify("secret-b"))
            {
                IClient clientA = PlayerManager.Instance().LocatePlayer(a.ID).Client;
                IClient clientB = PlayerManager.Instance().LocatePlayer(b.ID).Client;
                Message inner = Message.Create(PlayerTags.CHAT_TEXT_MESSAGE, new Body(w => { w.Write(a.ID); w.Write("hidden"); }));
                IMessageBuffer innerBuffer = inner.ToBuffer();
                byte[] expected = new[] { (byte)(inner.Tag >> 8), (byte)inner.Tag }.Concat(innerBuffer.Buffer.Take(innerBuffer.Count)).ToArray();
                Message wire = Message.Create(CryptographicTags.ENCRYPTED_MESSAGE, new EncryptedMessage(clientA, inner.Tag, innerBuffer));

                Assert.Equal(expected, Embedded(clientA, wire));
                // The plaintext word must not appear anywhere in the encoded wire buffer, and the
                // whole buffer is searched, not just its first Count bytes.
                Assert.DoesNotContain("hidden", System.Text.Encoding.UTF8.GetString(wire.ToBuffer().Buffer));
                // Reading through the second client may throw either exception. In that case other
                // stays null, which also differs from expected, so the assertion holds whether
                // decryption fails outright or yields different bytes.
                byte[] other = null;
                try
                {
                    other = Embedded(clientB, wire);
                }
                catch (CryptographicException)
                {
                }
                catch (EndOfStreamException)
                {
                }
                Assert.NotEqual(expected, other);

                // Built from the bytes alone, the envelope carries the same message.
                byte[] body = innerBuffer.Buffer.Take(innerBuffer.Count).ToArray();
                wire = Message.Create(CryptographicTags.ENCRYPTED_MESSAGE, new EncryptedMessage(clientA, inner.Tag, "bytes", body));
                Assert.Equal(expected, Embedded(clientA, wire));
            }
        }

        [Fact]
        public void GeneratedNamesAreLowercaseAndAtMostFifteenCharacters()
        {
            NameGenerator generator = new NameGenerator();
            for (int i = 0; i < 40; i++)
            {
                string name = generator.GenerateName();
                Assert.InRange(name.Length, 1, 15);
                Assert.Equal(name.ToLowerInvariant(), name);
            }
        }
    }
}
