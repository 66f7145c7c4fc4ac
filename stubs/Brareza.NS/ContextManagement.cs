// Stand-in for the Notification Server host: its database is a SQLite file named by the setting
// BRAREZA_NS_DB (default ns.db), holding the host tables, and only the columns, that the product reads.
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Brareza.NS.ContextManagement
{
	public class DatabaseContext : IDisposable
	{
		private const string hostTablesSql = @"create table if not exists ResourceKey(ResourceGuid text, KeyName text, KeyValue text);
			create table if not exists LicenseInUse(ResourceGuid text, LicensingPolicyGuid text);
			create table if not exists vRM_Resource_Item(Guid text, OwnerNSGuid text);
			create table if not exists ServerSettingGuids(Name text, Value text);
			create table if not exists vComputerResource(Guid text);
			create table if not exists vFixedAssetResourceStatus(Guid text, StatusGuid text);
			create table if not exists AssetStatus(Guid text, Name text);
			create table if not exists Inv_Server_Inventory(_ResourceGuid text, Agent text);";

		private readonly SqliteConnection connection;
		private SqliteTransaction transaction;

		private DatabaseContext(bool transactional)
		{
			connection = new SqliteConnection("Data Source=" + (Environment.GetEnvironmentVariable("BRAREZA_NS_DB") ?? "ns.db"));
			connection.Open();
			CreateCommand(hostTablesSql).ExecuteNonQuery();
			if (transactional)
				transaction = connection.BeginTransaction();
		}

		public static DatabaseContext GetContext()
		{
			return GetContext(false);
		}

		public static DatabaseContext GetContext(bool transactional)
		{
			return new DatabaseContext(transactional);
		}

		public bool CanCommit
		{
			get { return transaction != null; }
		}

		public void Commit()
		{
			transaction.Commit();
			transaction = null;
		}

		public void Rollback()
		{
			transaction.Rollback();
			transaction = null;
		}

		public IDbCommand CreateCommand()
		{
			SqliteCommand cmd = connection.CreateCommand();
			cmd.Transaction = transaction;
			return cmd;
		}

		public IDbCommand CreateCommand(string sql)
		{
			IDbCommand cmd = CreateCommand();
			cmd.CommandText = sql;
			return cmd;
		}

		public IDbDataAdapter CreateDataAdapter(string sql)
		{
			return new DataAdapter { SelectCommand = (DbCommand)CreateCommand(sql) };
		}

		public IDbDataParameter AddParameter(IDbCommand cmd, string name, DbType type)
		{
			IDbDataParameter parameter = cmd.CreateParameter();
			parameter.ParameterName = name;
			parameter.DbType = type;
			cmd.Parameters.Add(parameter);
			return parameter;
		}

		public void Dispose()
		{
			connection.Dispose();
		}

		private class DataAdapter : DbDataAdapter
		{
		}
	}
}
