/*
 * Keeps each item as a row with its runtime type's assembly-qualified name and its JSON, and hands
 * rows back oldest first by ID. Every public member locks the connection, so threads sharing a
 * queue run their statements one at a time.
 */
using System;
using System.Data.SQLite;
using System.Text.Json;

namespace WDIO
{
    // A first-in first-out queue kept in a SQLite file: its items outlive the queue and the process
    public class SQLiteQueue<T>
    {
        #region Data Members
        /// <summary>
        /// IncludeFields puts public fields, not only properties, into the JSON.
        /// </summary>
        protected static readonly JsonSerializerOptions _options = new JsonSerializerOptions { IncludeFields = true };
        protected readonly SQLiteConnection _connection;
        #endregion

        #region Constructors
        public SQLiteQueue(string path)
        {
            _connection = new SQLiteConnection("Data Source=" + path);
            _connection.Open();
            // AUTOINCREMENT keeps IDs rising even after deletes, so the smallest ID is the oldest
            // row.
            Execute("CREATE TABLE IF NOT EXISTS [Queue] ([ID] INTEGER PRIMARY KEY AUTOINCREMENT, [Type] TEXT, [Item] TEXT)");
        }
        #endregion

        #region Properties
        public long Count
        {
            get
            {
                lock (_connection)
                {
                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = "SELECT COUNT(*) FROM [Queue]";
                        return Convert.ToInt64(command.ExecuteScalar());
                    }
                }
            }
        }
        #endregion

        #region Methods
        public void Enqueue(T item)
        {
            lock (_connection)
            {
                using (SQLiteCommand command = _connection.CreateCommand())
                {
                    command.CommandText = "INSERT INTO [Queue] ([Type], [Item]) VALUES (@Type, @Item)";
                    // The runtime type is stored rather than T, so a derived item comes back as
                    // its own type. A null item throws here, before any row is written.
                    command.Parameters.AddWithValue("@Type", item.GetType().AssemblyQualifiedName);
                    command.Parameters.AddWithValue("@Item", JsonSerializer.Serialize(item, item.GetType(), _options));
                    command.ExecuteNonQuery();
                }
            }
        }
        public T Dequeue()
        {
            lock (_connection)
            {
                using (SQLiteCommand command = _connection.CreateCommand())
                {
                    // One statement both picks and deletes the oldest row, so no row is handed out
                    // twice.
                    command.CommandText =
                        "DELETE FROM [Queue] WHERE [ID] = (SELECT MIN([ID]) FROM [Queue]) RETURNING [Type], [Item]";
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        // An empty queue yields default(T). For a value type, that looks the same
                        // as a stored default value.
                        if (!reader.Read())
                            return default(T);
                        return (T)JsonSerializer.Deserialize(reader.GetString(1), Type.GetType(reader.GetString(0)), _options);
                    }
                }
            }
        }
        public void Clear()
        {
            lock (_connection)
            {
                Execute("DELETE FROM [Queue]");
            }
        }
        /// <summary>
        /// Takes no lock itself; it runs from the constructor and from Clear inside the lock.
        /// </summary>
        protected void Execute(string sql)
        {
            using (SQLiteCommand command = _connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }
        #endregion
    }
}
