// Does a COM client's part: creates KNmVdene and calls it through IKNmVdene and Midas.IAppServer.
// Start: dotnet run --project example -- HOST PORT USER
using System;
using KNmVdeneBD;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // One KNmVdene serves both interfaces below, so the login made through client also
            // holds for the appServer calls.
            KNmVdene server = new KNmVdene();
            IKNmVdene client = server;
            Midas.IAppServer appServer = server;
            // The program needs three arguments: host, port, then user name. With fewer, it throws
            // IndexOutOfRangeException.
            client.Set_Appserver(args[0], args[1]);

            object dataOut;
            string error;
            int res = client.ProgramLogin(new object[] { args[2], "" }, out dataOut, out error);
            Console.WriteLine("ProgramLogin: " + res + " " + error);
            // A nonzero result is a refused login described in error. The object is disposed
            // before exiting with 1.
            if (res != 0)
            {
                server.Dispose();
                return 1;
            }

            // Dropping the table first lets the example run again against the same server without
            // a duplicate-table error.
            res = client.EjecutarSQL(new object[] { "DROP TABLE IF EXISTS ejemplo; CREATE TABLE ejemplo (codigo INTEGER, nombre TEXT)" }, out dataOut, out error);
            Console.WriteLine("EjecutarSQL CREATE TABLE: " + res + " " + error);
            // Values after the SQL text bind in order to @p1, @p2 and so on, inserting (1, Ana)
            // and (2, Luis).
            res = client.EjecutarSQL(new object[] { "INSERT INTO ejemplo VALUES (@p1, @p2), (@p3, @p4)", 1, "Ana", 2, "Luis" }, out dataOut, out error);
            Console.WriteLine("EjecutarSQL INSERT: " + res + " " + error);

            int recsOut;
            object parameters = DBNull.Value;
            object ownerData = null;
            // Count -1 asks for every row, and the empty CommandText reads the table named
            // ejemplo. Each item of the result is one row as an object[].
            object[] rows = (object[])appServer.AS_GetRecords("ejemplo", -1, out recsOut, 0, "", ref parameters, ref ownerData);
            Console.WriteLine("AS_GetRecords: " + recsOut + " rows");
            foreach (object[] row in rows)
            {
                Console.WriteLine("  " + string.Join(" | ", row));
            }

            Console.WriteLine("BuscarFechaServidor: " + client.BuscarFechaServidor());
            server.Dispose();
            return 0;
        }
    }
}
