using System;
using System.Data.SQLite;
using WDIO;

namespace WDEngine
{
	public partial class ChangeJournalDB
	{
		// Makes and opens the volume's database once, on a new table
		protected void Open()
		{
			if (null == _connection)
			{
				string file = String.Join("_", _volume.Split(System.IO.Path.GetInvalidFileNameChars()));
				_connection = new SQLiteConnection("Data Source=" +
				  Path.Combine(SpecialFolderPath.AppDataPath(), String.Format("ChangeJournal{0}.db3", file)));
				_connection.Open();
				Create();
			}
		}

		// Disposes the prepared commands and the connection: the next call starts anew
		protected void Close()
		{
			foreach (SQLiteCommand command in new SQLiteCommand[] { _addCommand, _updateCommand, _deleteCommand, _getPathCommand })
			{
				if (null != command)
				{
					command.Dispose();
				}
			}
			_addCommand = _updateCommand = _deleteCommand = _getPathCommand = null;
			if (null != _connection)
			{
				_connection.Dispose();
				_connection = null;
			}
		}
	};
}
