using System;
using System.Data;
using System.Data.SQLite;
using System.Runtime.CompilerServices;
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
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return _command;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public DbConnection(string connectionString)
		{
			_connectionString = connectionString;
			_connection = new SQLiteConnection(_connectionString);
			_command = _connection.CreateCommand();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OpenConnection()
		{
			if (_connection.State != ConnectionState.Open)
			{
				_connection.Open();
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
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

		[MethodImpl(MethodImplOptions.NoInlining)]
		public int ExecuteScalar()
		{
			OpenConnection();
			return Convert.ToInt32(_command.ExecuteScalar());
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public int ExecuteNonQuery()
		{
			OpenConnection();
			return _command.ExecuteNonQuery();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public SQLiteDataReader GetReader()
		{
			OpenConnection();
			_dataReader = _command.ExecuteReader();
			return _dataReader;
		}
	}
}
