/*
 * Wraps one SQLiteConnection and one command for a single use. The caller sets Command.CommandText
 * and binds values, and an execute or read call opens the connection if needed. CloseConnection
 * then tears everything down, after which the object cannot run again.
 */
using System;
using System.Data;
using System.Data.SQLite;
namespace skill.adept
{
	internal class DbConnection
	{
		private string _connectionString;

		private SQLiteConnection _connection;

		private SQLiteDataReader _dataReader;

		private SQLiteCommand _command;

		public SQLiteCommand Command
		{
			get
			{
				return _command;
			}
		}

		public DbConnection(string connectionString)
		{
			_connectionString = connectionString;
			_connection = new SQLiteConnection(_connectionString);
			_command = _connection.CreateCommand();
		}

		private void OpenConnection()
		{
			if (_connection.State != ConnectionState.Open)
			{
				_connection.Open();
			}
		}

		/// <summary>
		/// Closes any reader still open from GetReader before disposing the command and connection.
		/// </summary>
		public void CloseConnection()
		{
			if (_dataReader != null && !_dataReader.IsClosed)
			{
				_dataReader.Close();
			}
			_command.Dispose();
			_connection.Close();
			_connection.Dispose();
		}

		public int ExecuteScalar()
		{
			OpenConnection();
			// Convert.ToInt32 turns a null result into 0.
			return Convert.ToInt32(_command.ExecuteScalar());
		}

		public int ExecuteNonQuery()
		{
			OpenConnection();
			return _command.ExecuteNonQuery();
		}

		public SQLiteDataReader GetReader()
		{
			OpenConnection();
			_dataReader = _command.ExecuteReader();
			return _dataReader;
		}
	}
}
