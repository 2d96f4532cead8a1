/*
 * These xUnit tests drive PARISClient against a server process that ServerFixture starts once for
 * the class, over one temporary SQLite file. Each test instance draws its own GUID tag and filters
 * its queries on that tag, so it sees only its own rows in the shared database. One test encrypts
 * a message locally. Two more test failure paths: nothing listening on the port, and a listener
 * that closes before the answer is complete.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using NHibernate.Criterion;
using PARISMessage.Model;
using Xunit;

namespace PARISClient.Tests
{
    /// <summary>
    /// The server maps any property named Version as the optimistic-lock version, so each update
    /// raises it and a copy holding an older version is refused.
    /// </summary>
    [Serializable]
    public class Item : IEntityBase
    {
        public int Id { get; set; }
        public int Version { get; set; }
        public String Name { get; set; }
        public String Tag { get; set; }
    }

    // Starts the stand-in server of stubs/PARISServer on a free loopback port, with this assembly as its model.
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates an empty file; the server uses it as the SQLite data source, and
        /// SchemaUpdate creates the tables in it.
        /// </summary>
        readonly String _database = Path.GetTempFileName();
        readonly Process _server;
        /// <summary>
        /// Field initializers run before the constructor, so the port is chosen before the process
        /// is started with it.
        /// </summary>
        public readonly IPEndPoint EndPoint = new IPEndPoint(IPAddress.Loopback, FreePort());

        public ServerFixture()
        {
            // The arguments are port, database file and model assembly; passing this test assembly
            // lets the server find and map Item.
            _server = Process.Start(new ProcessStartInfo("mono", $"PARISServer.exe {EndPoint.Port} \"{_database}\" \"{typeof(Item).Assembly.Location}\"")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the server prints its "Listening on" line, which follows
            // listener.Start, so no test connects before the server accepts.
            _server.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Port 0 makes the OS choose an unused port; the listener is then stopped so the port can
        /// be handed to someone else.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kill is needed because the server's accept loop never ends on its own.
            _server.Kill();
            File.Delete(_database);
        }
    }

    public class PARISClientTests : IClassFixture<ServerFixture>
    {
        readonly PARISClient _client;
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own tag.
        /// </summary>
        readonly String _tag = Guid.NewGuid().ToString();

        public PARISClientTests(ServerFixture server)
        {
            _client = new PARISClient(server.EndPoint, 10000);
        }

        /// <summary>
        /// Saving through SaveObject2 returns the stored Item, which carries the Id and Version
        /// assigned by the server.
        /// </summary>
        Item Save(String name)
        {
            return _client.SaveObject2(new Item { Name = name, Tag = _tag });
        }

        [Fact]
        public void EncryptedMessageHidesItsParametersAndDecryptsBack()
        {
            PARISMessage.PARISMessage message = new PARISMessage.PARISMessage { ParameterString = "secret", ParameterBinary = new byte[] { 1, 2, 3 } };
            message.EncryptMe();
            Assert.True(message.IsEncrypted);
            Assert.DoesNotContain("secret", message.ParameterString);
            Assert.NotEqual(new byte[] { 1, 2, 3 }, message.ParameterBinary);
            message.DecryptMe();
            Assert.False(message.IsEncrypted);
            Assert.Equal("secret", message.ParameterString);
            Assert.Equal(new byte[] { 1, 2, 3 }, message.ParameterBinary);
        }

        [Fact]
        public void GetTableAnswersAllRowsOrThoseOfAQueryOver()
        {
            Item first = Save("first");
            Item second = Save("second");
            Assert.Contains(_client.GetTable<Item>(), item => item.Id == first.Id);
            // The unfiltered read may include other tests' rows, so it is only checked to contain
            // the first row; the tag filter narrows the second read to one row.
            Assert.Equal(second.Id, Assert.Single(_client.GetTable<Item>(QueryOver.Of<Item>().Where(item => item.Tag == _tag && item.Name == "second"))).Id);
        }

        [Fact]
        public void GetTableFilteredCarriesACapturedVariable()
        {
            Save("apple");
            Save("banana");
            String prefix = "ban";
            // prefix is a local captured by the lambda; only the tagged banana row starts with it.
            Assert.Equal("banana", Assert.Single(_client.GetTableFiltered<Item>(item => item.Tag == _tag && item.Name.StartsWith(prefix))).Name);
        }

        [Fact]
        public void GetObjectByIdFindsTheRowOrGivesNull()
        {
            Item saved = Save("by id");
            Assert.Equal("by id", _client.GetObjectById<Item>(saved.Id).Name);
            // Nothing saved here gets id -1, and the server's session.Get answers null for an id
            // that has no row.
            Assert.Null(_client.GetObjectById<Item>(-1));
        }

        [Fact]
        public void SaveObjectAnswersTheNewId()
        {
            String id = (String)_client.SaveObject(new Item { Name = "saved", Tag = _tag });
            Assert.Equal("saved", _client.GetObjectById<Item>(Int32.Parse(id)).Name);
        }

        [Fact]
        public void SaveObject2AnswersTheUpdatedObjectWithItsNewVersion()
        {
            Item saved = Save("v1");
            saved.Name = "v2";
            Item updated = _client.SaveObject2(saved);
            Assert.Equal(saved.Id, updated.Id);
            // For example, a row saved with version 1 comes back from the update with version 2.
            Assert.Equal(saved.Version + 1, updated.Version);
            Assert.Equal("v2", _client.GetObjectById<Item>(saved.Id).Name);
        }

        [Fact]
        public void DeleteObjectRemovesTheRow()
        {
            Item saved = Save("gone");
            // The server answers a delete with the deleted row's identifier as text.
            Assert.Equal(saved.Id.ToString(), _client.DeleteObject(saved));
            Assert.Null(_client.GetObjectById<Item>(saved.Id));
        }

        [Fact]
        public void AStaleDeleteAnswersItsErrorAndTheServerGoesOn()
        {
            Item saved = Save("stale");
            _client.SaveObject2(saved);
            // saved still holds the version from before the second save, so the versioned delete
            // matches no row and fails. The server puts the exception message into ReturnValue
            // without committing, so the row stays and later calls still work.
            Assert.Contains("updated or deleted", _client.DeleteObject(saved));
            Assert.Equal("stale", _client.GetObjectById<Item>(saved.Id).Name);
        }

        [Fact]
        public void CheckObjectVersionsAnswersChangedAndNewRowsOnly()
        {
            Item[] items = { Save("a"), Save("b"), Save("c") };
            // This snapshot is taken before b changes and d is added. For example, with versions
            // a=1, b=1, c=1, b comes back as 2 and d is missing from known, so exactly b and d are
            // answered.
            Dictionary<Object, String> known = items.ToDictionary(item => (Object)item.Id, item => item.Version.ToString());
            items[1].Name = "b2";
            _client.SaveObject2(items[1]);
            Item added = Save("d");
            List<IEntityBase> changed = _client.CheckObjectVersions<Item>(known, QueryOver.Of<Item>().Where(item => item.Tag == _tag));
            Assert.Equal(new[] { items[1].Id, added.Id }, changed.Cast<Item>().Select(item => item.Id).OrderBy(id => id));
        }

        [Fact]
        public void ExecuteCommandAnswersTextOrBytes()
        {
            // ECHO is not a server command, so its default branch hands the parameters back:
            // ParameterString as ReturnValue, and ParameterBinary as ReturnValueBinary, or the
            // string's UTF-8 bytes when there are no bytes.
            Assert.Equal("hello", _client.ExecuteCommand("ECHO", "hello", new byte[] { 1 }));
            Assert.Equal(Encoding.UTF8.GetBytes("hello"), _client.ExecuteCommand("ECHO", "hello"));
        }

        [Fact]
        public void SendDataAndSendDataBinaryCarryFramesLongerThanOneReceive()
        {
            // Each euro sign takes 3 bytes in UTF-8, so the text alone is 15000 bytes and one
            // socket receive need not deliver a frame whole.
            String text = new String('\u20ac', 5000);
            PARISMessage.PARISMessage message = new PARISMessage.PARISMessage { Command = "ECHO", ParameterString = text };
            // The server answers an XML request in XML, recognising it by a leading '<', and
            // answers any other request through BinaryFormatter.
            Assert.Equal(text, PARISMessage.Utility.DeserializeObject<PARISMessage.PARISMessage>(_client.SendData(PARISMessage.Utility.SerializeObject(message))).ReturnValue);
            Assert.Equal(text, PARISMessage.Utility.DeserializeObjectFromBinary<PARISMessage.PARISMessage>(_client.SendDataBinary(PARISMessage.Utility.SerializeObjectBinary(message))).ReturnValue);
        }

        [Fact]
        public void EncryptedCallsAreAnswered()
        {
            // UseEncryption is static, so it affects every PARISClient in the process. The finally
            // block restores it so the other tests run unencrypted.
            PARISClient.UseEncryption = true;
            try
            {
                Item saved = Save("secret");
                Assert.Equal("secret", _client.GetObjectById<Item>(saved.Id).Name);
                Assert.Equal("hello", _client.ExecuteCommand("ECHO", "hello", null));
            }
            finally
            {
                PARISClient.UseEncryption = false;
            }
        }

        [Fact]
        public void NoServerGivesNullAndError()
        {
            // Nothing listens on a fresh free port, so the connection fails; GetTable then gives
            // null and SendData gives "ERROR".
            PARISClient client = new PARISClient(new IPEndPoint(IPAddress.Loopback, ServerFixture.FreePort()), 1000);
            Assert.Null(client.GetTable<Item>());
            Assert.Equal("ERROR", client.SendData("x"));
        }

        [Fact]
        public void AServerClosingBeforeTheWholeAnswerGivesNullAndError()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    using (Socket socket = listener.AcceptSocket())
                    {
                        socket.Receive(new byte[1024]);
                        // The fake server announces a 100-byte answer, sends none of it and
                        // closes, so the client meets end of stream mid-frame.
                        socket.Send(BitConverter.GetBytes(100));
                    }
                }
            });
            PARISClient client = new PARISClient((IPEndPoint)listener.LocalEndpoint, 10000);
            // Wait(5000) turns a client that hangs on the short answer into a failed assertion
            // instead of a stuck test.
            Assert.True(Task.Run(() => Assert.Equal("ERROR", client.SendData("x"))).Wait(5000));
            Assert.True(Task.Run(() => Assert.Null(client.SendDataBinary(new byte[1]))).Wait(5000));
            listener.Stop();
        }
    }
}
