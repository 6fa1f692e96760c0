/*
 * Keeps a per-volume SQLite table, USNQueue, that maps each file reference number (FRN) to its
 * parent's FRN and its own name, and exposes static wrappers over JournalNative for change-journal
 * monitoring. Every ChangeJournalDB operation calls Open, takes a lock on _connection, builds and
 * prepares its command on first use, binds the item's values and runs it. Failures are logged
 * rather than thrown. GetPath follows the stored parent links upward to rebuild a directory path.
 * The ChangeJournal methods pass raw pointers straight through, so callers such as FileWatch must
 * pin the volume string for each call.
 */
using System;
using System.Data.SQLite;
using System.Text;
using System.Threading;
using WDIO;
using WDUtilities;

namespace WDEngine
{
	/// <summary>
	/// One row of the FRN table: frn is the key that Change, Delete and GetPath look up; pfrn links
	/// to the parent row that GetPath climbs to next; name is a single path segment.
	/// </summary>
	public class USNInfo
	{
		public Int64 frn;
		public Int64 pfrn;
		public string name;
	};

	public partial class ChangeJournalDB: IDisposable
	{
		// Internal instance data
		protected SQLiteConnection _connection;
		protected String _volume;
		/// <summary>
		/// Each command below is created on first use under the connection lock, prepared once, and
		/// then reused with only its parameter values changed. The parameter fields keep handles so
		/// later calls can rebind values without searching Parameters.
		/// </summary>
		protected SQLiteCommand _addCommand;
		protected SQLiteParameter _addFRNParameter;
		protected SQLiteParameter _addPFRNParameter;
		protected SQLiteParameter _addNameParameter;
		protected SQLiteCommand _updateCommand;
		protected SQLiteParameter _updateFRNParameter;
		protected SQLiteParameter _updatePFRNParameter;
		protected SQLiteParameter _updateNameParameter;
		protected SQLiteCommand _deleteCommand;
		protected SQLiteParameter _deleteFRNParameter;
		protected SQLiteCommand _getPathCommand;
		protected SQLiteParameter _getPathFRNParameter;
		
		/// <summary>
		/// Drops any existing USNQueue table and recreates it empty, so every stored FRN entry is
		/// lost. The UNIQUE constraint on FRN is what makes a second Add of the same FRN fail with
		/// a constraint error.
		/// </summary>
		protected void Create()
		{
		    SQLiteCommand command = null;
		    try
		    {
		        command = _connection.CreateCommand();
		        command.CommandText =
		          @"DROP TABLE IF EXISTS [USNQueue];
          CREATE TABLE [USNQueue] ([ID] INTEGER PRIMARY KEY AUTOINCREMENT, [FRN] [int64] DEFAULT -1,
          [PFRN] [int64] DEFAULT -1, [Name] [nvarchar](255), CONSTRAINT [IDX_Queue] UNIQUE ([FRN]));";
		        command.ExecuteNonQuery();
		    }
		    finally
		    {
		        if (null != command)
		        {
		            command.Dispose();
		        }
		    }
		}

		// Database methods
		public bool Add(USNInfo[] items)
		{
		    // Inserts the items in array order through one prepared INSERT. Returns true only when
		    // every item was inserted. The first failing item ends the loop, and rows inserted
		    // before it stay in the table.
		    bool ret = false;

		    try
		    {
		        Open();
		        Monitor.Enter(_connection);

		        foreach (USNInfo item in items)
		        {
		            if (null == _addCommand)
		            {
		                _addCommand = _connection.CreateCommand();

		                _addFRNParameter = _addCommand.CreateParameter();
		                _addFRNParameter.DbType = System.Data.DbType.Int64;
		                _addFRNParameter.Direction = System.Data.ParameterDirection.Input;
		                _addFRNParameter.ParameterName = "@FRN";
		                _addFRNParameter.Size = sizeof(long);

		                _addPFRNParameter = _addCommand.CreateParameter();
		                _addPFRNParameter.DbType = System.Data.DbType.Int64;
		                _addPFRNParameter.Direction = System.Data.ParameterDirection.Input;
		                _addPFRNParameter.ParameterName = "@PFRN";
		                _addPFRNParameter.Size = sizeof(long);

		                _addNameParameter = _addCommand.CreateParameter();
		                _addNameParameter.DbType = System.Data.DbType.String;
		                _addNameParameter.Direction = System.Data.ParameterDirection.Input;
		                _addNameParameter.ParameterName = "@Name";
		                _addNameParameter.Size = 255;

		                _addCommand.Parameters.Add(_addFRNParameter);
		                _addCommand.Parameters.Add(_addPFRNParameter);
		                _addCommand.Parameters.Add(_addNameParameter);

		                _addCommand.CommandText =
		                  @"INSERT INTO [USNQueue] ([FRN], [PFRN], [Name]) VALUES (@FRN, @PFRN, @Name)";
		                _addCommand.Prepare();
		            }

		            _addFRNParameter.Value = item.frn;
		            _addPFRNParameter.Value = item.pfrn;
		            // Null and empty names are both stored as an empty string, so rows written
		            // here never hold a NULL Name for GetPath to read.
		            _addNameParameter.Value = String.IsNullOrEmpty(item.name) ? String.Empty : item.name;
		            _addCommand.ExecuteNonQuery();
		        }
		        ret = true;
		    }
		    catch (SQLiteException e)
		    {
		        // A duplicate FRN violates the UNIQUE constraint; that case returns false without
		        // logging, while any other SQLite error is logged.
		        if (SQLiteErrorCode.Constraint != e.ResultCode)
		        {
		            EventLogger.Singleton.LogError("ChangeJournalDB::Add", e.ToString());
		        }
		    }
		    catch (Exception exc)
		    {
		        EventLogger.Singleton.LogError("ChangeJournalDB::Add", exc.ToString());
		    }
		    finally
		    {
		        Monitor.Exit(_connection);
		    }
		    return ret;
		}
		public bool Add(USNInfo item)
		{
		    return Add(new USNInfo[] { item });
		}

		public bool Change(USNInfo item)
		{
		    // Rewrites the parent and name of the row whose FRN matches. An FRN with no row
		    // updates nothing and still returns true, because only an exception leaves the result
		    // false.
		    bool ret = false;

		    try
		    {
		        Open();
		        Monitor.Enter(_connection);

		        if (null == _updateCommand)
		        {
		            _updateCommand = _connection.CreateCommand();

		            _updateFRNParameter = _updateCommand.CreateParameter();
		            _updateFRNParameter.DbType = System.Data.DbType.Int64;
		            _updateFRNParameter.Direction = System.Data.ParameterDirection.Input;
		            _updateFRNParameter.ParameterName = "@FRN";
		            _updateFRNParameter.Size = sizeof(long);

		            _updatePFRNParameter = _updateCommand.CreateParameter();
		            _updatePFRNParameter.DbType = System.Data.DbType.Int64;
		            _updatePFRNParameter.Direction = System.Data.ParameterDirection.Input;
		            _updatePFRNParameter.ParameterName = "@PFRN";
		            _updatePFRNParameter.Size = sizeof(long);

		            _updateNameParameter = _updateCommand.CreateParameter();
		            _updateNameParameter.DbType = System.Data.DbType.String;
		            _updateNameParameter.Direction = System.Data.ParameterDirection.Input;
		            _updateNameParameter.ParameterName = "@Name";
		            _updateNameParameter.Size = 255;

		            _updateCommand.Parameters.Add(_updateFRNParameter);
		            _updateCommand.Parameters.Add(_updatePFRNParameter);
		            _updateCommand.Parameters.Add(_updateNameParameter);

		            _updateCommand.CommandText =
		              @"UPDATE [USNQueue] SET [PFRN] = @PFRN, [Name] = @Name WHERE [FRN] = @FRN";
		            _updateCommand.Prepare();
		        }

		        _updateFRNParameter.Value = item.frn;
		        _updatePFRNParameter.Value = item.pfrn;
		        _updateNameParameter.Value = String.IsNullOrEmpty(item.name) ? String.Empty : item.name;
		        _updateCommand.ExecuteNonQuery();
		        ret = true;
		    }
		    catch (Exception exc)
		    {
		        EventLogger.Singleton.LogError("ChangeJournalDB::Change", exc.ToString());
		    }
		    finally
		    {
		        Monitor.Exit(_connection);
		    }
		    return ret;
		}

		public bool Delete(Int64 frn)
		{
		    // Removes the row for frn. As with Change, a missing row is not an error and the
		    // method returns true.
		    bool ret = false;
		    try
		    {
		        Open();
		        Monitor.Enter(_connection);

		        if (null == _deleteCommand)
		        {
		            _deleteCommand = _connection.CreateCommand();

		            _deleteFRNParameter = _deleteCommand.CreateParameter();
		            _deleteFRNParameter.DbType = System.Data.DbType.Int64;
		            _deleteFRNParameter.Direction = System.Data.ParameterDirection.Input;
		            _deleteFRNParameter.ParameterName = "@FRN";
		            _deleteFRNParameter.Size = sizeof(long);

		            _deleteCommand.Parameters.Add(_deleteFRNParameter);

		            _deleteCommand.CommandText = "DELETE FROM [USNQueue] WHERE [FRN] = @FRN";
		            _deleteCommand.Prepare();
		        }

		        _deleteFRNParameter.Value = frn;
		        _deleteCommand.ExecuteNonQuery();
		        ret = true;
		    }
		    catch (Exception e)
		    {
		        EventLogger.Singleton.LogError("ChangeJournalDB::Delete", e.ToString());
		    }
		    finally
		    {
		        Monitor.Exit(_connection);
		    }
		    return ret;
		}

		public String GetPath(Int64 frn)
		{
		    // Builds the path leaf-first by looking up the current FRN, prepending its Name and
		    // moving to its PFRN, until a lookup finds no row. Example: FRN 5 → (PFRN 2, "b"), FRN
		    // 2 → (PFRN 9, "a"), FRN 9 absent gives "a\b", which becomes "a\b\" once the trailing
		    // separator is added. An FRN with no row returns an empty string.
		    SQLiteDataReader reader = null;
		    StringBuilder path = new StringBuilder();

		    try
		    {
		        Open();
		        Monitor.Enter(_connection);

		        if (null == _getPathCommand)
		        {
		            _getPathCommand = _connection.CreateCommand();

		            _getPathFRNParameter = _getPathCommand.CreateParameter();
		            _getPathFRNParameter.DbType = System.Data.DbType.Int64;
		            _getPathFRNParameter.Direction = System.Data.ParameterDirection.Input;
		            _getPathFRNParameter.ParameterName = "@FRN";
		            _getPathFRNParameter.Size = sizeof(long);

		            _getPathCommand.Parameters.Add(_getPathFRNParameter);

		            _getPathCommand.CommandText =
		              @"SELECT [ID], [PFRN], [Name] FROM [USNQueue] WHERE [FRN] = @FRN";
		            _getPathCommand.Prepare();
		        }

		        Open();
		        Int64 queryresult = 0;
		        // queryresult holds the row ID of the last hit. -1 is the sentinel for "no row",
		        // and it ends the walk.
		        while (-1 != queryresult)
		        {
		            _getPathFRNParameter.Value = frn;
		            reader = null;

		            try
		            {
		                reader = _getPathCommand.ExecuteReader(System.Data.CommandBehavior.SingleRow);
		                if (reader.Read())
		                {
		                    queryresult = reader.GetInt64(0);
		                    // Reassigning frn makes the next iteration look up the parent, one
		                    // level higher.
		                    frn = reader.GetInt64(1);
		                    // The separator is inserted only between segments, so at this point
		                    // the leaf name has nothing after it.
		                    if (path.Length > 0)
		                    {
		                        path.Insert(0, @"\");
		                    }
		                    path.Insert(0, reader.GetString(2));
		                }
		                else
		                {
		                    queryresult = -1;
		                }
		            }
		            catch (Exception e)
		            {
		                EventLogger.Singleton.LogError("ChangeJournalDB::GetPath", e.ToString());
		                // A read error abandons the walk and returns the part of the path built so
		                // far, with a trailing separator added below.
		                break;
		            }
		            finally
		            {
		                if (null != reader)
		                {
		                    reader.Close();
		                    reader.Dispose();
		                }
		                reader = null;
		            }
		        }
		    }
		    catch (Exception e)
		    {
		        EventLogger.Singleton.LogError("ChangeJournalDB::GetPath", e.ToString());
		    }
		    finally
		    {
		        Monitor.Exit(_connection);
		    }

		    // A non-empty result always ends in a backslash, in directory style; an empty path is
		    // returned unchanged.
		    if (0 < path.Length && !path.ToString().EndsWith(@"\"))
		    {
		        path.Append(@"\");
		    }

		    return path.ToString();
		}

		public void Empty()
		{
		    Close();
		}

		public long Count()
		{
		    long count = 0;
		    try
		    {
		        Open();
		        Monitor.Enter(_connection);

		        SQLiteCommand countCommand = _connection.CreateCommand();
		        countCommand.CommandText = @"SELECT COUNT(*) FROM [USNQueue]";
		        // ExecuteScalar returns COUNT(*) as an object, which is converted here. On any
		        // error the method logs and returns 0.
		        count = Convert.ToInt64(countCommand.ExecuteScalar());
		    }
		    catch (Exception e)
		    {
		        EventLogger.Singleton.LogError("ChangeJournalDB::Count", e.ToString());
		    }
		    finally
		    {
		        Monitor.Exit(_connection);
		    }
		    return count;
		}

		// Constructors and destructors
		public ChangeJournalDB(String volume)
		{
		    _connection = null;
		    _volume = volume;
		}

		// Dispose
		protected virtual void Dispose(Boolean bDisposing)
		{
		    // Both branches call Close, so Dispose and finalization end the same way.
		    if (bDisposing)
		    {
		        // Self destruct
		        this.Close();
		    }
		    else
		    {
		        // Destructor
		        this.Close();
		    }
		}
		public void Dispose()
		{
		    Dispose(true); GC.SuppressFinalize(this);
		}
	};

	/// <summary>
	/// Static pass-throughs to JournalNative. Volume arguments are raw char pointers, so the string
	/// must stay pinned for the length of each call, as FileWatch does with fixed.
	/// </summary>
	public class ChangeJournal
	{
		/// <summary>
		/// The native event handles come back as untyped pointers with no managed wrapper.
		/// </summary>
		public unsafe static void* GetCloseJournalsEvent()
		{
            return JournalNative.CloseJournalsEvent;
		}
		public unsafe static void* GetClosedJournalsEvent()
		{
            return JournalNative.ClosedJournalsEvent;
		}
		
		public static void InitializeCriticalSection()
		{
            JournalNative.InitializeCriticalSection();
		}
		public static void DeleteCriticalSection()
		{
            JournalNative.DeleteCriticalSection();
		}

		public unsafe static bool StartMonitoring(char* volume)
		{
		    return JournalNative.StartMonitoring(volume);
		}
		public unsafe static bool StopMonitoring(char* volume)
		{
		    return JournalNative.StopMonitoring(volume);
		}
		public static void StopMonitoringAll()
		{
		    JournalNative.StopMonitoringAll();
		}
		public unsafe static bool IsMonitoring(char* volume)
		{
		    return JournalNative.IsMonitoring(volume);
		}
	};
}
