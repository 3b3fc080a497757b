// Stand-in for the application server (it can't be had): the net.tcp transport, written over
// TcpListener, as the WCF client of NetTcpBinding without security speaks it. Each connection is
// one session with its own KNmVdeneService; a session idle for longer than the idle time is closed.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;
using KNmVdeneBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace AppServer
{
    #region Listener

    public class Listener
    {
        private const string Ns = "http://kactus";
        private const string ActionPrefix = Ns + "/IKNmVdeneWCF/";
        private static readonly Type[] KnownTypes = { typeof(object[]) };

        private readonly TcpListener tcp;
        private readonly int idleSeconds;
        private readonly TextWriter log;
        private readonly SqliteConnection db = new SqliteConnection("Data Source=:memory:");
        private int sessions;

        /// <summary>
        /// Port 0 takes a free port; Port tells which after Start. Every served call is written to log.
        /// </summary>
        public Listener(int port, int idleSeconds, TextWriter log)
        {
            tcp = new TcpListener(IPAddress.Loopback, port);
            this.idleSeconds = idleSeconds;
            this.log = log;
        }

        public int Port
        {
            get { return ((IPEndPoint)tcp.LocalEndpoint).Port; }
        }

        public void Start()
        {
            db.Open();
            tcp.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client = tcp.AcceptTcpClient();
                int session = Interlocked.Increment(ref sessions);
                new Thread(() => Serve(client, session)) { IsBackground = true }.Start();
            }
        }

        #region Framing

        /// <summary>
        /// Preamble records, answered by 0x0B; then sized envelopes (0x06) until the end record
        /// (0x07), which is answered with 0x07. A read that waits longer than the idle time ends
        /// the session.
        /// </summary>
        private void Serve(TcpClient client, int session)
        {
            using (client)
            {
                try
                {
                    client.ReceiveTimeout = idleSeconds * 1000;
                    NetworkStream stream = client.GetStream();
                    ReadPreamble(stream);
                    stream.WriteByte(0x0B);
                    MessageEncoder encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
                    BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
                    KNmVdeneService service = new KNmVdeneService(db);
                    int record;
                    while ((record = stream.ReadByte()) == 0x06)
                    {
                        byte[] data = new byte[ReadSize(stream)];
                        stream.ReadExactly(data);
                        Message request = encoder.ReadMessage(new ArraySegment<byte>(data), buffers);
                        ArraySegment<byte> reply = encoder.WriteMessage(Dispatch(request, service, session, encoder.MessageVersion), int.MaxValue, buffers);
                        stream.WriteByte(0x06);
                        WriteSize(stream, reply.Count);
                        stream.Write(reply.Array, reply.Offset, reply.Count);
                    }
                    if (record == 0x07)
                    {
                        stream.WriteByte(0x07);
                    }
                }
                catch (IOException)
                {
                    // Idle time exceeded or connection lost: the session ends.
                }
            }
        }

        /// <summary>
        /// 0x00 version (+2 bytes), 0x01 mode (+1), 0x02 via (+size +address), 0x03 known
        /// encoding (+1), up to 0x0C preamble end.
        /// </summary>
        private static void ReadPreamble(Stream stream)
        {
            int record;
            while ((record = stream.ReadByte()) != 0x0C)
            {
                switch (record)
                {
                    case 0x00:
                        stream.ReadExactly(new byte[2]);
                        break;
                    case 0x01:
                    case 0x03:
                        stream.ReadExactly(new byte[1]);
                        break;
                    case 0x02:
                        stream.ReadExactly(new byte[ReadSize(stream)]);
                        break;
                    default:
                        throw new IOException("Unexpected preamble record " + record);
                }
            }
        }

        /// <summary>
        /// 7-bit encoded int: low 7 bits first, high bit set when more bytes follow.
        /// </summary>
        private static int ReadSize(Stream stream)
        {
            int size = 0;
            for (int shift = 0; ; shift += 7)
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    throw new EndOfStreamException();
                }
                size |= (b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    return size;
                }
            }
        }

        private static void WriteSize(Stream stream, int size)
        {
            while (size >= 0x80)
            {
                stream.WriteByte((byte)(size | 0x80));
                size >>= 7;
            }
            stream.WriteByte((byte)size);
        }
        #endregion

        #region Dispatch

        /// <summary>
        /// Calls the contract method named by the request's Action with the in and ref parts of
        /// the body, and builds the reply (result, then out and ref parts) or, when the method
        /// throws, a fault.
        /// </summary>
        private Message Dispatch(Message request, KNmVdeneService service, int session, MessageVersion version)
        {
            string name = request.Headers.Action.Substring(ActionPrefix.Length);
            MethodInfo method = typeof(IKNmVdeneWCF).GetMethod(name);
            ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[parameters.Length];
            using (XmlDictionaryReader reader = request.GetReaderAtBodyContents())
            {
                reader.ReadStartElement(name, Ns);
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (!parameters[i].IsOut)
                    {
                        args[i] = Serializer(parameters[i].ParameterType, parameters[i].Name).ReadObject(reader, true);
                    }
                }
            }
            lock (log)
            {
                log.WriteLine("[session " + session + "] " + name + "(" + string.Join(", ", args.Where((a, i) => !parameters[i].IsOut).Select(Format)) + ")");
            }
            Message reply;
            try
            {
                object result = method.Invoke(service, args);
                reply = Message.CreateMessage(version, request.Headers.Action + "Response", new ReplyBody(writer =>
                {
                    writer.WriteStartElement(name + "Response", Ns);
                    if (method.ReturnType != typeof(void))
                    {
                        Serializer(method.ReturnType, name + "Result").WriteObject(writer, result);
                    }
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        if (parameters[i].ParameterType.IsByRef)
                        {
                            Serializer(parameters[i].ParameterType, parameters[i].Name).WriteObject(writer, args[i]);
                        }
                    }
                    writer.WriteEndElement();
                }));
            }
            catch (TargetInvocationException ex)
            {
                FaultException fault = ex.InnerException as FaultException ?? new FaultException(ex.InnerException.Message);
                reply = Message.CreateMessage(version, fault.Code, fault.Message, "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        private static DataContractSerializer Serializer(Type type, string name)
        {
            return new DataContractSerializer(type.IsByRef ? type.GetElementType() : type, name, Ns, KnownTypes);
        }

        private static string Format(object value)
        {
            object[] array = value as object[];
            if (array != null)
            {
                return "{" + string.Join(", ", array.Select(Format)) + "}";
            }
            return value == null ? "null" : value.ToString();
        }

        private class ReplyBody : BodyWriter
        {
            private readonly Action<XmlDictionaryWriter> write;

            public ReplyBody(Action<XmlDictionaryWriter> write) : base(true)
            {
                this.write = write;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                write(writer);
            }
        }
        #endregion
    }
    #endregion
}
