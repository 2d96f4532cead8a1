// Stand-in for the back-end data server that PARISClient talks to: it answers each command with NHibernate
// over a SQLite file, for the entities of the model assemblies named on its command line.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Criterion;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Mapping.ByCode;
using NHibernate.Metadata;
using NHibernate.Tool.hbm2ddl;
using PARISMessage;
using PARISMessage.Model;
using Serialize.Linq;
using Serialize.Linq.Serializers;

namespace PARISServer
{
    public class MonoSqliteDriver : ReflectionBasedDriver
    {
        public MonoSqliteDriver() : base("Mono.Data.Sqlite", "Mono.Data.Sqlite", "Mono.Data.Sqlite.SqliteConnection", "Mono.Data.Sqlite.SqliteCommand")
        {
        }

        public override Boolean UseNamedPrefixInSql => true;
        public override Boolean UseNamedPrefixInParameter => true;
        public override String NamedPrefix => "@";
        public override Boolean SupportsMultipleOpenReaders => false;
    }

    static class Program
    {
        static ISessionFactory _factory;

        // mono PARISServer.exe PORT DATABASE_FILE MODEL_ASSEMBLY...
        static void Main(String[] args)
        {
            List<Assembly> models = args.Skip(2).Select(Assembly.LoadFrom).ToList();
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => models.FirstOrDefault(model => model.GetName().Name == new AssemblyName(e.Name).Name);

            ConventionModelMapper mapper = new ConventionModelMapper();
            mapper.IsVersion((member, declared) => member.Name == "Version");
            mapper.BeforeMapClass += (inspector, type, map) =>
            {
                map.Lazy(false);
                if (type.GetProperty("Version") != null) map.Version(type.GetProperty("Version"), version => { });
                map.Id(id => id.Generator(Generators.Native));
            };
            Configuration configuration = new Configuration().DataBaseIntegration(db =>
            {
                db.Driver<MonoSqliteDriver>();
                db.Dialect<SQLiteDialect>();
                db.ConnectionString = "Data Source=" + args[1];
            });
            configuration.AddMapping(mapper.CompileMappingFor(models.SelectMany(model => model.GetTypes()).Where(type => type.IsClass && typeof(IEntityBase).IsAssignableFrom(type))));
            new SchemaUpdate(configuration).Execute(false, true);
            _factory = configuration.BuildSessionFactory();

            TcpListener listener = new TcpListener(IPAddress.Loopback, Int32.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on " + listener.LocalEndpoint);
            while (true)
            {
                try
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        BinaryReader reader = new BinaryReader(stream);
                        byte[] answer = Answer(reader.ReadBytes(BitConverter.ToInt32(reader.ReadBytes(4), 0)));
                        stream.Write(BitConverter.GetBytes(answer.Length), 0, 4);
                        stream.Write(answer, 0, answer.Length);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        static byte[] Answer(byte[] request)
        {
            Boolean isXml = request.Length > 0 && request[0] == '<';
            PARISMessage.PARISMessage answer = new PARISMessage.PARISMessage();
            try
            {
                PARISMessage.PARISMessage message = isXml ? Utility.DeserializeObject<PARISMessage.PARISMessage>(Encoding.UTF8.GetString(request)) : Utility.DeserializeObjectFromBinary<PARISMessage.PARISMessage>(request);
                answer.MessageId = message.MessageId;
                answer.Command = message.Command;
                answer.IsBinary = message.IsBinary;
                answer.IsEncrypted = message.IsEncrypted;
                if (message.IsEncrypted) message.DecryptMe();
                Run(message, answer);
            }
            catch (Exception ex)
            {
                answer.ReturnValue = ex.Message;
                answer.ReturnValueBinary = null;
            }
            if (answer.IsEncrypted) answer.EncryptMe();
            return isXml ? Encoding.UTF8.GetBytes(Utility.SerializeObject(answer)) : Utility.SerializeObjectBinary(answer);
        }

        static void Run(PARISMessage.PARISMessage message, PARISMessage.PARISMessage answer)
        {
            using (ISession session = _factory.OpenSession())
            using (ITransaction transaction = session.BeginTransaction())
            {
                Object entity;
                switch (message.Command)
                {
                    case "GET_TABLE":
                        answer.ReturnValueBinary = Utility.SerializeObjectBinary(Rows(session, message.SerialzedNHQuery, Type.GetType(message.RequestValueType)));
                        break;
                    case "GET_TABLE_FILTERED":
                        Delegate filter = ((LambdaExpression)new ExpressionSerializer(new BinarySerializer()).DeserializeBinary(message.SerialzedNHQuery)).Compile();
                        IList rows = (IList)Activator.CreateInstance(Type.GetType(message.RequestValueType));
                        foreach (Object row in session.CreateCriteria(Type.GetType(message.RequestSingleElementType)).List())
                        {
                            if ((Boolean)filter.DynamicInvoke(row)) rows.Add(row);
                        }
                        answer.ReturnValueBinary = Utility.SerializeObjectBinary(rows);
                        break;
                    case "GET_OBJECT":
                        Object id = TypeDescriptor.GetConverter(Type.GetType(message.RequestSingleElementType)).ConvertFromInvariantString(message.ParameterString);
                        answer.ReturnValueBinary = Utility.SerializeObjectBinary(session.Get(Type.GetType(message.RequestValueType), id));
                        break;
                    case "SAVE_ME":
                    case "SAVE_ME2":
                        entity = Utility.DeserializeObjectFromBinary<Object>(message.ParameterBinary);
                        session.SaveOrUpdate(entity);
                        session.Flush();
                        answer.ReturnValue = Convert.ToString(_factory.GetClassMetadata(entity.GetType()).GetIdentifier(entity));
                        if (message.Command == "SAVE_ME2") answer.ReturnValueBinary = Utility.SerializeObjectBinary(entity);
                        break;
                    case "DELETE_ME":
                        entity = Utility.DeserializeObjectFromBinary<Object>(message.ParameterBinary);
                        session.Delete(entity);
                        session.Flush();
                        answer.ReturnValue = Convert.ToString(_factory.GetClassMetadata(entity.GetType()).GetIdentifier(entity));
                        break;
                    case "CHECK_OBJECT_STATE2":
                        Dictionary<Object, String> known = Utility.DeserializeObjectFromBinary<Dictionary<Object, String>>(message.ParameterBinary);
                        IClassMetadata metadata = _factory.GetClassMetadata(Type.GetType(message.RequestSingleElementType));
                        answer.ReturnValueBinary = Utility.SerializeObjectBinary(Rows(session, message.SerialzedNHQuery, typeof(List<IEntityBase>)).Cast<IEntityBase>()
                            .Where(row => !known.TryGetValue(metadata.GetIdentifier(row), out String version) || version != Convert.ToString(metadata.GetVersion(row))).ToList());
                        break;
                    default:
                        // No commands of its own: the parameters are handed back.
                        answer.ReturnValue = message.ParameterString;
                        answer.ReturnValueBinary = message.ParameterBinary ?? (message.ParameterString == null ? null : Encoding.UTF8.GetBytes(message.ParameterString));
                        break;
                }
                transaction.Commit();
            }
        }

        static IList Rows(ISession session, byte[] query, Type listType)
        {
            IList rows = (IList)Activator.CreateInstance(listType);
            Utility.DeserializeObjectFromBinary<QueryOver>(query).DetachedCriteria.GetExecutableCriteria(session).List(rows);
            return rows;
        }
    }
}
