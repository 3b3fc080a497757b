// Stand-in for the application server's business logic (it can't be had): every answer is
// computed from the input over one in-memory SQLite database, where a provider is a table.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using KNmVdeneBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace AppServer
{
    #region KNmVdeneService

    /// <summary>
    /// One instance per session. Every operation but ProgramLogin needs a logged-in session.
    /// </summary>
    public class KNmVdeneService : IKNmVdeneWCF
    {
        private readonly SqliteConnection db;
        private string user;

        public KNmVdeneService(SqliteConnection db)
        {
            this.db = db;
        }

        public string Company { get; private set; }

        public List<string> Exits { get; } = new List<string>();

        #region Datos

        private void CheckLogin()
        {
            if (user == null)
            {
                throw new FaultException("Sesión no iniciada: ingrese primero con su usuario");
            }
        }

        private static string Table(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Runs sql with values bound as @p1, @p2, …; returns at most count rows (-1: all) as
        /// object[] of column values, DBNull as null.
        /// </summary>
        private object[] Run(string sql, object[] values, int count, out int changed)
        {
            lock (db)
            {
                using (SqliteCommand command = db.CreateCommand())
                {
                    command.CommandText = sql;
                    for (int i = 0; values != null && i < values.Length; i++)
                    {
                        command.Parameters.AddWithValue("@p" + (i + 1), values[i] ?? DBNull.Value);
                    }
                    List<object> rows = new List<object>();
                    SqliteDataReader reader = command.ExecuteReader();
                    using (reader)
                    {
                        while (rows.Count != count && reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
                        }
                    }
                    changed = reader.RecordsAffected;
                    return rows.ToArray();
                }
            }
        }

        private object[] Column(string sql, params object[] values)
        {
            int changed;
            return Run(sql, values, -1, out changed).Select(r => ((object[])r)[0]).ToArray();
        }
        #endregion

        #region IAppServer

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            CheckLogin();
            List<object> errors = new List<object>();
            foreach (object[] row in (object[])Delta)
            {
                try
                {
                    int changed;
                    Run("INSERT INTO " + Table(ProviderName) + " VALUES (" + string.Join(", ", row.Select((v, i) => "@p" + (i + 1))) + ")", row, -1, out changed);
                }
                catch (SqliteException ex)
                {
                    errors.Add(ex.Message);
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : errors.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            CheckLogin();
            int changed;
            object[] rows = Run(CommandText == "" ? "SELECT * FROM " + Table(ProviderName) : CommandText, Params, Count, out changed);
            RecsOut = rows.Length;
            return rows;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            CheckLogin();
            return Data;
        }

        public object AS_GetProviderNames()
        {
            CheckLogin();
            return string.Join(",", Column("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name"));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            CheckLogin();
            return Column("SELECT name FROM pragma_table_info(@p1)", ProviderName);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            CheckLogin();
            int changed;
            return Run("SELECT * FROM " + Table(ProviderName) + " WHERE rowid = @p1", new[] { Row }, 1, out changed).FirstOrDefault();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            CheckLogin();
            int changed;
            Run(CommandText, Params as object[] ?? new[] { Params }, -1, out changed);
            Params = changed;
        }
        #endregion

        #region Sesion

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string name = Convert.ToString(pDataIN[0]);
            if (name == "")
            {
                pDataOUT = new object[0];
                pStError = "Usuario no válido: el usuario está vacío";
                return 1;
            }
            user = name;
            pDataOUT = new object[] { name };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            CheckLogin();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            CheckLogin();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            CheckLogin();
            Exits.Add(pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            CheckLogin();
            pDataOUT = pArrPrograma.Select(p => (object)(p + ".exe " + pStParams)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            CheckLogin();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            CheckLogin();
            Company = Convert.ToString(pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            CheckLogin();
            try
            {
                int changed;
                pDataOUT = Run((string)pDataIN[0], pDataIN.Skip(1).ToArray(), -1, out changed);
                pStError = "";
                return 0;
            }
            catch (SqliteException ex)
            {
                pDataOUT = new object[0];
                pStError = ex.Message;
                return 1;
            }
        }
        #endregion
    }
    #endregion
}
