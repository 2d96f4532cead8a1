/*
 * Acts as the client side of a request/response protocol. Each public method builds a PARISMessage
 * that names a command, the requested type names and the serialized arguments, encrypts it if
 * asked, serializes it and hands it to SendDataBinary or SendData. Those two open a new TCP
 * connection for every call. In both directions a message is a 4-byte length prefix in
 * BitConverter byte order followed by the payload, and the receive loops run until the announced
 * length has arrived. The reply is turned back into a PARISMessage, decrypted if it is flagged as
 * encrypted, and its ReturnValue or ReturnValueBinary goes back to the caller. Instances share
 * only the static UseEncryption flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;
using NLog;
using PARISMessage;
using System.Runtime.InteropServices;
using NHibernate.SqlCommand;
using NHibernate.Loader.Criteria;
using System.Xml.Serialization;

using NHibernate.Criterion;
using PARISMessage.Model;
using Serialize.Linq;
using Serialize.Linq.Serializers;

namespace PARISClient
{
    /// <summary>
    /// Exposed to COM under a fixed GUID, with only the string command calls and the raw binary
    /// send; the generic data methods of the class are reachable only from .NET.
    /// </summary>
    [Guid("A3DC3AFE-A622-41F5-A844-7B8F189A13E0")]
    [ComVisible(true)]
    public interface IPARISClient
    {
        String ExecuteCommand(String Command, String Parameter1, byte[] Parameter2 = null);
        byte[] ExecuteCommand(String Command, String Parameter1);
        byte[] SendDataBinary(byte[] messageToSend);

    }

    [Guid("02FBF61A-5837-4987-84CA-7F19AF0FB34A")]
    public class PARISClient : IPARISClient
    {

        /// <summary>
        /// One static logger shared by all instances; only the table queries write to it, logging
        /// the reply text at Trace level and caught exceptions at Error level.
        /// </summary>
        private static Logger logger = LogManager.GetLogger("message");
        IPEndPoint _endPoint;
        /// <summary>
        /// Receive timeout in milliseconds, applied to each socket by InitSocket; the constructor
        /// always overwrites this default.
        /// </summary>
        int _timeOut = 30000;

        /// <summary>
        /// Static, so switching it affects every instance and every later call; only outgoing
        /// messages depend on it, while replies are decrypted according to their own IsEncrypted
        /// flag.
        /// </summary>
        public static Boolean UseEncryption = false;

        public PARISClient( IPEndPoint remoteEndPoint , int TimeOut)
        {
            _endPoint = remoteEndPoint;
            _timeOut = TimeOut;
        }


        /// <summary>
        /// Asks for every row of T, or for the rows matching the NHibernate QueryOver. The query is
        /// serialized with the same binary serializer as the message and carried in
        /// SerialzedNHQuery.
        /// </summary>
        public List<T> GetTable<T>(QueryOver criterion = null)
        {
            try
            {
                // A null criterion becomes an unrestricted QueryOver for T, so the field sent in
                // SerialzedNHQuery is never empty here.
                if (criterion == null)
                {
                    criterion = QueryOver.Of<T>();
                }
                PARISMessage.PARISMessage messageToSend = new PARISMessage.PARISMessage()
                {
                    MessageId = Guid.NewGuid().ToString(),
                    Command = "GET_TABLE",
                    RequestValueType = typeof(List<T>).AssemblyQualifiedName,
                    RequestSingleElementType = typeof(T).AssemblyQualifiedName,
                    SerialzedNHQuery = criterion == null ? null : PARISMessage.Utility.SerializeObjectBinary(criterion),
                    IsBinary = true,
                };

                // Encryption has to happen before the message is serialized, because the
                // serialized bytes are what SendDataBinary transmits.
                if (UseEncryption) messageToSend.EncryptMe();
                PARISMessage.PARISMessage incoming =
                PARISMessage.Utility.DeserializeObjectFromBinary<PARISMessage.PARISMessage>(SendDataBinary(PARISMessage.Utility.SerializeObjectBinary(messageToSend)));

                // The reply is decrypted only when it says it is encrypted, whatever UseEncryption
                // is set to.
                if (incoming.IsEncrypted) incoming.DecryptMe();
                logger.Trace("Message retval: " + incoming.ReturnValue);

                // The rows come back as a serialized List<T> in ReturnValueBinary; ReturnValue is
                // only logged.
                return PARISMessage.Utility.DeserializeObjectFromBinary<List<T>>(incoming.ReturnValueBinary);
            }
            catch (SystemException sysex)
            {
                // Only SystemException is caught. The caller sees null and cannot tell a failure
                // apart from other outcomes except through the log.
                logger.Error(sysex.Message);
                return null;
            }
        }


        /// <summary>
        /// Sends a LINQ predicate instead of an NHibernate query. The expression tree is serialized
        /// with Serialize.Linq and carried in the same SerialzedNHQuery field, under a different
        /// command name.
        /// </summary>
        public IEnumerable<T> GetTableFiltered<T>(Expression<Func<T, Boolean>> criterion)
        {
            // Serialization happens before the try block, so an expression the serializer rejects
            // throws to the caller instead of returning null.
            ExpressionSerializer serializer = new ExpressionSerializer(new BinarySerializer());
            byte[] binaryQuery = serializer.SerializeBinary(criterion);
            try
            {
                PARISMessage.PARISMessage messageToSend = new PARISMessage.PARISMessage()
                {
                    MessageId = Guid.NewGuid().ToString(),
                    Command = "GET_TABLE_FILTERED",
                    RequestValueType = typeof(List<T>).AssemblyQualifiedName,
                    RequestSingleElementType = typeof(T).AssemblyQualifiedName,
                    SerialzedNHQuery = binaryQuery,
                    IsBinary = true,
                };
                if (UseEncryption) messageToSend.EncryptMe();
                PARISMessage.PARISMessage incoming =
                PARISMessage.Utility.DeserializeObjectFromBinary<PARISMessage.PARISMessage>(SendDataBinary(PARISMessage.Utility.SerializeObjectBinary(messageToSend)));
                if (incoming.IsEncrypted) incoming.DecryptMe();
                logger.Trace("Message retval: " + incoming.ReturnValue);

                return PARISMessage.Utility.DeserializeObjectFromBinary<List<T>>(incoming.ReturnValueBinary);
            }
            catch (SystemException sysex)
            {
                logger.Error(sysex.Message);
                return null;
            }

        }
        /// <summary>
        /// Fetches one object of type T by key. Any exception propagates, unlike the table queries.
        /// </summary>
        public T GetObjectById<T>(Object Id)
        {
            // The key travels as its ToString text, with its runtime type name in
            // RequestSingleElementType. A null Id throws a NullReferenceException before anything
            // is sent.
            PARISMessage.PARISMessage messageToSend = new PARISMessage.PARISMessage()
            {
                MessageId = Guid.NewGuid().ToString(),
                Command = "GET_OBJECT",
                ParameterString = Id.ToString(),
                RequestValueType = typeof(T).AssemblyQualifiedName,
                RequestSingleElementType = Id.GetType().AssemblyQualifiedName,
                IsBinary = true
            };

            if (UseEncryption) messageToSend.EncryptMe();
            PARISMessage.PARISMessage incoming =
            PARISMessage.Utility.DeserializeObjectFromBinary<PARISMessage.PARISMessage>(SendDataBinary(PARISMessage.Utility.SerializeObjectBinary(messageToSend)));
            if (incoming.IsEncrypted) incoming.DecryptMe();
            logger.Trace("Message retval: " + incoming.ReturnValue);

            return PARISMessage.Utility.DeserializeObjectFromBinary<T>(incoming.ReturnValueBinary);
        }

        /// <summary>
        /// Sends the whole object in binary form under DELETE_ME and returns the reply's
        /// ReturnValue text unchanged.
        /// </summary>
        public String DeleteObject<T>(T objectToDelete)
        {
            PARISMessage.PARISMessage messageToSend = new PARISMessage.PARISMessage()
            {
                MessageId = Guid.NewGuid().ToString(),
                Command = "DELETE_ME",
                RequestValueType = typeof(T).AssemblyQualifiedName,
                RequestSingleElementType = typeof(T).AssemblyQualifiedName,
                IsBinary = true,
                ParameterBinary = PARISMessage.Utility.SerializeObjectBinary(objectToDelete)
            };
            if (UseEncryption) messageToSend.EncryptMe();
            PARISMessage.PARISMessage incoming =
                PARISMessage.Utility.DeserializeObjectFromBinary<PARISMessage.PARISMessage>(SendDataBinary(PARISMessage.Utility.SerializeObjectBinary(messageToSend)));
            if (incoming.IsEncrypted) incoming.DecryptMe();

            return incoming.ReturnValue;
        }

        /// <summary>
        /// Returns only the ReturnValue text of the reply, typed as object. SaveObject2 is the
        /// variant that hands back a deserialized T.
        /// </summary>
        public object SaveObject<T>(T objectToSave)
        {

            PARISMessage.PARISMessage messageToSend = new PARISMessage.PARISMessage()
            {
                MessageId = Guid.NewGuid().ToString(),
                Command = "SAVE_ME",
                RequestValueType = typeof(T).AssemblyQualifiedName,
                RequestSingleElementType = typeof(T).AssemblyQualifiedName,
                IsBinary = true,
                ParameterBinary = PARISMessage.Utility.SerializeObjectBinary(objectToSave)
            };
            if (UseEncryption) messageToSend.EncryptMe();
            PARISMessage.PARISMessage incoming =
                PARISMessage.Utility.DeserializeObjectFromBinary<PARISMessage.PARISMessage>(SendDataBinary(PARISMessage.Utility.SerializeObjectBinary(messageToSend)));
            if (incoming.IsEncrypted) incoming.DecryptMe();

            return incoming.ReturnValue;
        }

        /// <summary>
        /// Same request shape as SaveObject but with the command SAVE_ME2; the reply's
        /// ReturnValueBinary is deserialized as T and returned.
        /// </summary>
        public T SaveObject2<T>(T objectToSave)
        {

            PARISMessage.PARISMessage messageToSend = new PARISMessage.PARISMessage()
            {
                MessageId = Guid.NewGuid().ToString(),
                Command = "SAVE_ME2",
                RequestValueType = typeof(T).AssemblyQualifiedName,
                RequestSingleElementType = typeof(T).AssemblyQualifiedName,
                IsBinary = true,
                ParameterBinary = PARISMessage.Utility.SerializeObjectBinary(objectToSave)
            };
            if (UseEncryption) messageToSend.EncryptMe();
            PARISMessage.PARISMessage incoming =
                PARISMessage.Utility.DeserializeObjectFromBinary<PARISMessage.PARISMessage>(SendDataBinary(PARISMessage.Utility.SerializeObjectBinary(messageToSend)));
            if (incoming.IsEncrypted) incoming.DecryptMe();

            return PARISMessage.Utility.DeserializeObjectFromBinary<T>(incoming.ReturnValueBinary);
        }

        /// <summary>
        /// Sends the dictionary as ParameterBinary and the QueryOver as SerialzedNHQuery under
        /// CHECK_OBJECT_STATE2. The reply is read as a list of IEntityBase, whatever T is.
        /// </summary>
        public List<IEntityBase> CheckObjectVersions<T>(Dictionary<object, string> listToCheck,  QueryOver criteria ) where T:IEntityBase
        {

            PARISMessage.PARISMessage messageToSend = new PARISMessage.PARISMessage()
            {
                MessageId = Guid.NewGuid().ToString(),
                Command = "CHECK_OBJECT_STATE2",
                RequestValueType = typeof(T).AssemblyQualifiedName,
                RequestSingleElementType = typeof(T).AssemblyQualifiedName,
                IsBinary = true,
                ParameterBinary = PARISMessage.Utility.SerializeObjectBinary(listToCheck),
                SerialzedNHQuery = PARISMessage.Utility.SerializeObjectBinary(criteria)
            };

            if (UseEncryption) messageToSend.EncryptMe();
            PARISMessage.PARISMessage incoming =
            PARISMessage.Utility.DeserializeObjectFromBinary<PARISMessage.PARISMessage>(SendDataBinary(PARISMessage.Utility.SerializeObjectBinary(messageToSend)));
            if (incoming.IsEncrypted) incoming.DecryptMe();

            return PARISMessage.Utility.DeserializeObjectFromBinary<List<IEntityBase>>(incoming.ReturnValueBinary);
        }

        /// <summary>
        /// The only path that uses text serialization. The message is serialized to a string, sent
        /// as UTF-8 bytes, and the reply bytes are decoded as UTF-8 before being deserialized.
        /// IsBinary is set to false to match, and both type names are string.
        /// </summary>
        PARISMessage.PARISMessage ExecuteCommandBase(String Command, String Parameter1, byte[] Parameter2 = null)
        {
            PARISMessage.PARISMessage messageToSend = new PARISMessage.PARISMessage()
            {
                MessageId = Guid.NewGuid().ToString(),
                Command = Command,
                RequestValueType = typeof(string).AssemblyQualifiedName,
                RequestSingleElementType = typeof(string).AssemblyQualifiedName,
                ParameterBinary = Parameter2,
                ParameterString = Parameter1,
                SerialzedNHQuery = null,
                IsBinary = false
            };

            if (UseEncryption) messageToSend.EncryptMe();
            // If SendDataBinary returns null after a connection failure, the null reaches
            // Encoding.UTF8.GetString here instead of being reported as a failed command.
            PARISMessage.PARISMessage incoming =
            PARISMessage.Utility.DeserializeObject<PARISMessage.PARISMessage>
            (Encoding.UTF8.GetString(SendDataBinary(Encoding.UTF8.GetBytes(PARISMessage.Utility.SerializeObject<PARISMessage.PARISMessage>(messageToSend)))));
            if (incoming.IsEncrypted) incoming.DecryptMe();
            return incoming;
        }

        public String ExecuteCommand(String Command, String Parameter1, byte[] Parameter2 = null)
        {
            // Returns the text result. A call with only two arguments binds to the byte[] overload
            // below, because C# prefers the candidate that needs no default argument.
            return this.ExecuteCommandBase(Command, Parameter1, Parameter2).ReturnValue;
        }

        /// <summary>
        /// Returns ReturnValueBinary from the same request; Parameter2 is always null here.
        /// </summary>
        public byte[] ExecuteCommand(String Command, String Parameter1)
        {
            return this.ExecuteCommandBase(Command, Parameter1).ReturnValueBinary;
        }


        /// <summary>
        /// Text version of the exchange. Failures come back as the string "ERROR" instead of null,
        /// so a reply that is literally "ERROR" looks the same as a failure.
        /// </summary>
        public String SendData(String messageToSend)
        {

            int size = 4;
            int packetLengthToProcess = 0;

            Byte[] bytesReceived = new Byte[1024];

            Byte[] bytesMessageSize = new Byte[size];
            Decoder decoder = Encoding.UTF8.GetDecoder();
            Char[] chars = new Char[Encoding.UTF8.GetMaxCharCount(bytesReceived.Length)];

            // The outgoing frame is the 4-byte length followed by the UTF-8 bytes. For "abc" the
            // frame is 7 bytes, and its first four bytes hold 3.
            Byte[] allBytesToSend = new Byte[size + Encoding.UTF8.GetByteCount(messageToSend)];
            byte[] bytesMessageToSend = Encoding.UTF8.GetBytes(messageToSend);

            bytesMessageSize = BitConverter.GetBytes(bytesMessageToSend.Length);

            System.Buffer.BlockCopy(bytesMessageSize, 0, allBytesToSend, 0, size);
            System.Buffer.BlockCopy(bytesMessageToSend, 0, allBytesToSend, size, bytesMessageToSend.Length);


            StringBuilder receivedMessage = new StringBuilder();
            using (Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {

                InitSocket(clientSocket);

                try
                {
                    clientSocket.Connect(_endPoint);
                }
                catch (SocketException)
                {
                    return "ERROR";
                }

                int recv = 0;
                int received = 0;

                if (clientSocket.Connected)
                {
                    try
                    {
                        clientSocket.Send(allBytesToSend, allBytesToSend.Length, SocketFlags.None);

                        do
                        {
                            // While the length is still unknown, each read is appended after the
                            // bytes already held, so a prefix split over several reads is rebuilt
                            // at offset 0. Once the length is known, every read overwrites the
                            // buffer from offset 0.
                            int start = packetLengthToProcess == 0 ? received : 0;
                            recv = clientSocket.Receive(bytesReceived, start, bytesReceived.Length - start, SocketFlags.None);
                            if (recv == 0) return "ERROR";
                            received += recv;
                            if (received >= size)
                            {
                                if (packetLengthToProcess == 0)
                                {
                                    // Parsed once, as soon as at least four bytes have arrived.
                                    // Until then nothing is decoded.
                                    packetLengthToProcess = BitConverter.ToInt32(bytesReceived, 0);

                                    // The rest of that first read is decoded as payload. If the
                                    // prefix says 5 and the first read returns 9 bytes, 5 bytes
                                    // are decoded, received reaches 9 = 5 + 4, and the loop ends.
                                    receivedMessage.Append(chars, 0, decoder.GetChars(bytesReceived, size, received - size, chars, 0));

                                }
                                else
                                {
                                    // A single Decoder is reused across reads, so a multi-byte
                                    // UTF-8 character split between two reads is held back and
                                    // completed by the next one.
                                    receivedMessage.Append(chars, 0, decoder.GetChars(bytesReceived, 0, recv, chars, 0));
                                }
                            }

                        } while (received < (packetLengthToProcess + size));

                        clientSocket.Disconnect(false);
                        return receivedMessage.ToString();
                    }
                    catch (SocketException)
                    {
                        return "ERROR";
                    }
                }
                else
                {
                    clientSocket.Close();
                    return "ERROR";
                }

            }
        }

        /// <summary>
        /// Binary exchange used by every typed method. It returns the payload without its length
        /// prefix, or null if the connection fails, a socket error occurs or the peer closes early.
        /// </summary>
        public byte[] SendDataBinary(byte[] messageToSend)
        {

            int size = 4;
            int packetLengthToProcess = 0;

            Byte[] bytesReceived = new Byte[1024];

            Byte[] bytesMessageSize = new Byte[size];

            Byte[] allBytesToSend = new Byte[size + messageToSend.Length];

            Byte[] receivedMessage = null;

            // Holds the incoming bytes until the 4-byte prefix can be read; afterwards data goes
            // straight into receivedMessage.
            Byte[] buffer = new Byte[4 * bytesReceived.Length];

            // BitConverter writes the length in the machine's byte order, and the reply prefix is
            // read with the same converter.
            bytesMessageSize = BitConverter.GetBytes(messageToSend.Length);

            System.Buffer.BlockCopy(bytesMessageSize, 0, allBytesToSend, 0, size);
            System.Buffer.BlockCopy(messageToSend, 0, allBytesToSend, size, messageToSend.Length);

            using (Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {

                InitSocket(clientSocket);

                try
                {
                    clientSocket.Connect(_endPoint);
                }
                catch (SocketException)
                {
                    return null;
                }

                int recv = 0;
                int received = 0;

                if (clientSocket.Connected)
                {
                    try
                    {
                        clientSocket.Send(allBytesToSend, allBytesToSend.Length, SocketFlags.None);

                        do
                        {
                            // Each read goes into the front of bytesReceived and is then copied to
                            // offset received - recv of the accumulating array, so consecutive
                            // reads lie next to each other.
                            received += recv = clientSocket.Receive(bytesReceived, bytesReceived.Length, SocketFlags.None);
                            if (recv == 0) return null;
                            // Before the length is known the target is buffer; after that it is
                            // receivedMessage, sized to hold the whole framed reply.
                            System.Buffer.BlockCopy(bytesReceived, 0, receivedMessage == null ? buffer : receivedMessage, received - recv, recv);

                            if ((received >= size) && (packetLengthToProcess == 0))
                            {

                                // Example: a 3000-byte reply whose first read returns 1024 bytes.
                                // The length is 3000, receivedMessage gets 3004 bytes, those 1024
                                // are copied in, and further reads continue at offset 1024 until
                                // 3004 bytes have arrived.
                                packetLengthToProcess = BitConverter.ToInt32(buffer, 0);

                                receivedMessage = new Byte[packetLengthToProcess + size];

                                System.Buffer.BlockCopy(buffer, 0, receivedMessage, 0, received);

                            }
                        } while (received < (packetLengthToProcess + size));

                        clientSocket.Disconnect(false);
                        // Drops the 4 prefix bytes; Skip and ToArray copy the payload into a new
                        // array.
                        return receivedMessage.Skip(size).ToArray();
                    }
                    catch (SocketException)
                    {
                        return null;
                    }
                }
                else
                {
                    clientSocket.Close();
                    return null;
                }
            }
        }

        /// <summary>
        /// Prepares every socket in the same way before Connect. ReceiveTimeout bounds each Receive
        /// call, so a server that stalls mid-reply raises a SocketException, which both send
        /// methods turn into their failure result.
        /// </summary>
        void InitSocket(Socket socket)
        {
            socket.Blocking = true;
            socket.ReceiveTimeout = _timeOut;
            socket.UseOnlyOverlappedIO = true;
        }
    }
}
