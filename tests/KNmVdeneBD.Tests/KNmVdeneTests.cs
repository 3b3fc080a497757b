using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using AppServer;
using Xunit;

namespace KNmVdeneBD.Tests
{
    /// <summary>
    /// The application-server stand-in, in-process on a free 127.0.0.1 port, shared by the tests.
    /// </summary>
    public class ServerFixture
    {
        /// <summary>
        /// The Listener writes each served call here while holding a lock on this writer, so
        /// readers take the same lock (see Log).
        /// </summary>
        public readonly StringWriter Log = new StringWriter();
        public readonly Listener Server;

        public ServerFixture()
        {
            // Port 0 takes a free port. A 60-second idle time keeps sessions open for the length
            // of any test here.
            Server = new Listener(0, 60, Log);
            Server.Start();
        }
    }

    public class KNmVdeneTests : IClassFixture<ServerFixture>
    {
        private const string Inactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        private readonly ServerFixture fixture;

        public KNmVdeneTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        #region Helpers

        private KNmVdene Connect(string port = null)
        {
            KNmVdene obj = new KNmVdene();
            // A null port means the shared fixture server; LostSession passes the port of its own
            // short-idle Listener.
            obj.Set_Appserver("127.0.0.1", port ?? fixture.Server.Port.ToString());
            // Asserting the login here means later failures in a test don't come from a session
            // that was never logged in.
            Assert.Equal(0, obj.ProgramLogin(new object[] { "ana", "" }, out _, out _));
            return obj;
        }

        private static void CreateTable(IKNmVdene client, string name)
        {
            // A plain CREATE TABLE fails if the name already exists in the shared database, which
            // is why every test passes a name of its own. The rows (1, Ana) and (2, Luis) bind as
            // @p1 to @p4.
            Assert.Equal(0, client.EjecutarSQL(new object[] { "CREATE TABLE " + name + " (codigo INTEGER, nombre TEXT); INSERT INTO " + name + " VALUES (@p1, @p2), (@p3, @p4)", 1, "Ana", 2, "Luis" }, out _, out _));
        }

        private string Log()
        {
            lock (fixture.Log)
            {
                return fixture.Log.ToString();
            }
        }
        #endregion

        [Fact]
        public void ProgramLogin_LogsIn_RefusesEmptyUser_ReportsNoServer()
        {
            using KNmVdene obj = new KNmVdene();
            obj.Set_Appserver("127.0.0.1", fixture.Server.Port.ToString());
            object dataOut;
            string error;
            Assert.Equal(0, obj.ProgramLogin(new object[] { "ana", "" }, out dataOut, out error));
            Assert.Equal(new object[] { "ana" }, (object[])dataOut);
            Assert.Equal(1, obj.ProgramLogin(new object[] { "", "" }, out dataOut, out error));
            Assert.Equal("Usuario no válido: el usuario está vacío", error);

            // Binding to port 0 and stopping at once yields a port with nothing listening on it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string port = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
            free.Stop();
            using KNmVdene nowhere = new KNmVdene();
            nowhere.Set_Appserver("127.0.0.1", port);
            // With no server, ProgramLogin still returns 0. The failure shows as dataOut equal to
            // 0 and a non-empty error.
            Assert.Equal(0, nowhere.ProgramLogin(new object[] { "ana", "" }, out dataOut, out error));
            Assert.Equal(0, dataOut);
            Assert.NotEmpty(error);
        }

        [Fact]
        public void EjecutarSQL_RunsWithParameters_ReportsBadSql()
        {
            using KNmVdene obj = Connect();
            CreateTable(obj, "sql_t");
            object dataOut;
            string error;
            Assert.Equal(0, obj.EjecutarSQL(new object[] { "SELECT * FROM sql_t WHERE codigo = @p1", 2 }, out dataOut, out error));
            // SQLite returns integer columns as long, hence 2L.
            Assert.Equal(new object[] { new object[] { 2L, "Luis" } }, (object[])dataOut);
            Assert.Equal(1, obj.EjecutarSQL(new object[] { "SELEC nada" }, out dataOut, out error));
            Assert.Contains("syntax error", error);
        }

        [Fact]
        public void AppServer_Reads()
        {
            using KNmVdene obj = Connect();
            CreateTable(obj, "leer");
            Midas.IAppServer app = obj;
            int recsOut;
            object owner = null;
            object parameters = DBNull.Value;
            // With a null CommandText and Count 1, only the first row of leer, (1, Ana), comes
            // back.
            Assert.Equal(new object[] { new object[] { 1L, "Ana" } }, (object[])app.AS_GetRecords("leer", 1, out recsOut, 0, null, ref parameters, ref owner));
            Assert.Equal(1, recsOut);
            // A single non-array value binds as @p1. After the call, the ref argument holds ""
            // instead of the value sent.
            parameters = 2;
            Assert.Equal(new object[] { new object[] { "Luis" } }, (object[])app.AS_GetRecords("leer", -1, out recsOut, 0, "SELECT nombre FROM leer WHERE codigo = @p1", ref parameters, ref owner));
            Assert.Equal("", parameters);
            parameters = DBNull.Value;
            // With DBNull.Value as the parameters, @p1 reads as "".
            Assert.Equal(new object[] { new object[] { "" } }, (object[])app.AS_GetRecords("leer", -1, out recsOut, 0, "SELECT @p1", ref parameters, ref owner));

            Assert.Contains("leer", ((string)app.AS_GetProviderNames()).Split(','));
            Assert.Equal(new object[] { "codigo", "nombre" }, (object[])app.AS_GetParams("leer", ref owner));
            // Row 2 picks the second inserted row, (2, Luis).
            Assert.Equal(new object[] { 2L, "Luis" }, (object[])app.AS_RowRequest("leer", 2, 0, ref owner));
            // A DBNull Data comes back as a one-element array holding "".
            Assert.Equal(new object[] { "" }, (object[])app.AS_DataRequest("leer", DBNull.Value));
        }

        [Fact]
        public void AppServer_Writes()
        {
            using KNmVdene obj = Connect();
            CreateTable(obj, "escribir");
            Midas.IAppServer app = obj;
            int errors;
            object owner = null;
            // When every row is applied, the result is DBNull.Value and errors is 0.
            Assert.Equal(DBNull.Value, app.AS_ApplyUpdates("escribir", new object[] { new object[] { 3, "Eva" } }, 0, out errors, ref owner));
            Assert.Equal(0, errors);
            // The row {4} has one value for a two-column table, so it fails. The row (5, Raúl) is
            // still applied, giving one error and one message.
            object failed = app.AS_ApplyUpdates("escribir", new object[] { new object[] { 4 }, new object[] { 5, "Raúl" } }, 0, out errors, ref owner);
            Assert.Equal(1, errors);
            Assert.Single((object[])failed);

            // The table now holds codigo 1, 2, 3 and 5. Codigo >= 3 matches 3 and 5, so the ref
            // parameters comes back as the changed count 2.
            object parameters = new object[] { "Otro", 3 };
            app.AS_Execute("escribir", "UPDATE escribir SET nombre = @p1 WHERE codigo >= @p2", ref parameters, ref owner);
            Assert.Equal(2, parameters);
        }

        [Fact]
        public void Generic_Echoes_BuscarFechaServidor_IsNow()
        {
            using KNmVdene obj = Connect();
            object dataOut;
            Assert.Equal(2, obj.Generic(new object[] { 1, "a" }, out dataOut));
            Assert.Equal(new object[] { 1, "a" }, (object[])dataOut);
            // DBNull.Value reaches the server as the one-element array {""}, so Generic returns
            // its length 1.
            Assert.Equal(1, obj.Generic(DBNull.Value, out dataOut));
            Assert.Equal(new object[] { "" }, (object[])dataOut);
            // A one-minute window on either side allows for time spent on the call.
            Assert.InRange(obj.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ValidarUsuario_AndAsignaEmpresa_ReachTheServer()
        {
            using KNmVdene obj = Connect();
            // ActualizarSalidas returns nothing, so its arrival is checked through the log line
            // "Name(args)".
            obj.ActualizarSalidas("NOMINA01");
            Assert.Contains("ActualizarSalidas(NOMINA01)", Log());
            object dataOut;
            obj.BuscarPathProgramaArreglo(new object[] { "nomina", "contab" }, "/e:01", "A", "ana", out dataOut);
            // Each program name gets ".exe " plus the parameter string appended.
            Assert.Equal(new object[] { "nomina.exe /e:01", "contab.exe /e:01" }, (object[])dataOut);
            Assert.Equal(3, obj.GenerarRMT(new object[] { "a", "b", "c" }));
            obj.AsignaEmpresa(new object[] { "EMP01" });
            // The log writes arrays in braces, so the object[] argument shows as {EMP01}.
            Assert.Contains("AsignaEmpresa({EMP01})", Log());
            // A bare string in place of an object[] ends in a COMException.
            Assert.Throws<COMException>(() => obj.AsignaEmpresa("EMP01"));
        }

        [Fact]
        public void ServerFault_BecomesComExceptionWithServerText()
        {
            using KNmVdene obj = new KNmVdene();
            obj.Set_Appserver("127.0.0.1", fixture.Server.Port.ToString());
            // No ProgramLogin is made here, so the server rejects the call, and its fault text
            // becomes the COMException message.
            COMException ex = Assert.Throws<COMException>(() => obj.Generic(new object[] { 1 }, out _));
            Assert.Equal("Sesión no iniciada: ingrese primero con su usuario", ex.Message);
        }

        [Fact]
        public void LostSession_ReconnectsAndRetries_OrReports()
        {
            // An idle time of 1 second against the 2.5-second sleep below makes the server close
            // all four sessions. Each client has its own object, so each call below meets an
            // already closed session.
            Listener idle = new Listener(0, 1, new StringWriter());
            idle.Start();
            string port = idle.Port.ToString();
            using KNmVdene sql = Connect(port), records = Connect(port), generic = Connect(port), execute = Connect(port);
            Thread.Sleep(2500);

            object dataOut;
            // EjecutarSQL and AS_GetRecords still return their results after the session was
            // closed.
            Assert.Equal(0, sql.EjecutarSQL(new object[] { "SELECT @p1", 7 }, out dataOut, out _));
            Assert.Equal(new object[] { new object[] { 7L } }, (object[])dataOut);
            int recsOut;
            object parameters = 8;
            object owner = null;
            Assert.Equal(new object[] { new object[] { 8L } }, (object[])records.AS_GetRecords("", -1, out recsOut, 0, "SELECT @p1", ref parameters, ref owner));
            COMException ex = Assert.Throws<COMException>(() => generic.Generic(new object[] { 1 }, out _));
            // For Generic, the message is a System.ServiceModel exception type name directly
            // followed by the Spanish idle-time text.
            Assert.StartsWith("System.ServiceModel.", ex.Message);
            Assert.EndsWith("Exception" + Inactividad, ex.Message);
            // AS_Execute after the idle close also ends in a COMException.
            Assert.Throws<COMException>(() => execute.AS_Execute("", "SELECT 1", ref parameters, ref owner));
        }

        [Fact]
        public void Dispose_ClosesConnected_LeavesNeverConnected()
        {
            KNmVdene obj = Connect();
            obj.Dispose();
            // After Dispose, a call fails with a COMException that names ObjectDisposedException.
            COMException ex = Assert.Throws<COMException>(() => obj.Generic(new object[] { 1 }, out _));
            Assert.Contains("ObjectDisposedException", ex.Message);
            // Dispose on an object that never connected must not throw.
            new KNmVdene().Dispose();
        }
    }
}
