/*
 * Keeps sync state in an SQLite file named local.db beside the entry assembly. One table maps row
 * ids to a hash and a type, and another holds open work orders as Row objects serialized to JSON.
 * The connection opened in the constructor is shared by every query. GetMissingWorkOrders compares
 * the stored open orders with the ids the caller still sees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Raldanor.Common;
using Newtonsoft.Json;
using System.Data.SQLite;
using System.IO;

namespace econnect.sync
{
    public class LocalStoreSqlLite : ILocalStore
    {
        private const string Filename = "local.db";

        private SQLiteConnection mConnection;

        public LocalStoreSqlLite()
        {
            var db = Path.Combine(Common.GetAssemblyPath(Assembly.GetEntryAssembly()), Filename);
            // Checked before opening, since opening the connection creates the file. A file that
            // already exists gets no tables, even if it is empty.
            bool createTables = !File.Exists(db);

            mConnection = new SQLiteConnection("URI=file:" + db);
            mConnection.Open();

            if (createTables)
            {
                CreateTables();
            }
        }

        private void CreateTables()
        {
            // Making id the INTEGER PRIMARY KEY is what lets INSERT OR REPLACE overwrite a row by
            // id.
            ExecuteNonQuery("CREATE TABLE hashes(id INTEGER PRIMARY KEY, hash TEXT, type TEXT)");
            ExecuteNonQuery("CREATE TABLE open_work_orders(id INTEGER PRIMARY KEY, info TEXT)");
        }

        private void ExecuteNonQuery(string commandText, params SQLiteParameter[] parameters)
        {
            using (var command = new SQLiteCommand(commandText, mConnection))
            {
                command.Parameters.AddRange(parameters);
                command.ExecuteNonQuery();
            }
        }

        private List<Row> GetAllOpenWorkOrders()
        {
            var rows = new List<Row>();
            using (var command = new SQLiteCommand("SELECT info FROM open_work_orders", mConnection))
            {
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A record whose JSON deserializes to null is skipped.
                        var row = JsonConvert.DeserializeObject<Row>(reader.GetString(0));
                        if (row != null)
                        {
                            rows.Add(row);
                        }
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// Returns null when no hash is stored for the id.
        /// </summary>
        public string GetHashForId(int id)
        {
            string ret = null;

            using (var command = new SQLiteCommand(string.Format("SELECT hash FROM hashes WHERE id='{0}'", id), mConnection))
            {
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        ret = reader.GetString(0);
                    }
                }
            }

            return ret;
        }

        public void StoreHashForId(int id, string hash, string type)
        {
            // Storing the same id again replaces both its hash and its type.
            ExecuteNonQuery("INSERT OR REPLACE INTO hashes(id,hash,type) VALUES(@id,@hash,@type)",
                new SQLiteParameter("@id", id), new SQLiteParameter("@hash", hash), new SQLiteParameter("@type", type));
        }

        public Rows GetMissingWorkOrders(IList<int> workOrdersIds)
        {
            // Wraps each stored row to get its UniqueId and keeps those whose id is not in the
            // list. For example, stored ids 5 and 9 checked against [5] return only the row for 9.
            return new Rows(GetAllOpenWorkOrders().Select(x => new RowExtraWorkOrder(x)).ToList().Where(x => !workOrdersIds.Contains(x.UniqueId)).Select(x => x.Row).ToList());
        }

        public void SaveOpenWorkOrder(int id, Row row)
        {
            var data = JsonConvert.SerializeObject(row);
            // Serialized with Json.NET; saving an existing id replaces its info.
            ExecuteNonQuery("INSERT OR REPLACE INTO open_work_orders(id,info) VALUES(@id,@info)",
                new SQLiteParameter("@id", id), new SQLiteParameter("@info", data));
        }

        public void DeleteOpenWorkOrder(int id)
        {
            // Deleting an id that is not stored changes nothing.
            ExecuteNonQuery(string.Format("DELETE FROM open_work_orders where id={0}", id));
        }
    }
}
