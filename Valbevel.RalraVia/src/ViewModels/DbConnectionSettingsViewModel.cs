/*
 * Edits the connection settings of an MsSql or PostgreSql norms database. A stored connection
 * string is parsed into properties at construction; property changes raise IsValid so bindings and
 * the check command update, and GetConnectionString turns the properties back into a string,
 * returning the password separately in encrypted form. The Servers list is filled lazily per
 * database type: changing the type makes bindings re-read Servers, which creates that type's list
 * and starts loading it. The check command rebuilds a full connection string and asks a database
 * context whether the database exists.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Valbevel.Common5d.Infrastructure.Database5d;
using Valbevel.Common5d.Infrastructure.Enums;
using Valbevel.Common5d.Infrastructure.Utils;
using Valbevel.CommonUI.Mvvm;
using Microsoft.SqlServer.Management.Smo;

namespace Valbevel.RalraVia.ViewModels
{
	public class DbConnectionSettingsViewModel : ObservableObject
	{
		private NormsInteropType _interop5dType;
		public NormsInteropType Interop5dType
		{
			get => _interop5dType;
			set => Set(ref _interop5dType, value);
		}
		private Database5dType _dbType;
		public Database5dType DbType
		{
			get => _dbType;
			set
			{
				// Servers depends on the database type, so its change makes the view fetch the
				// list for the other type.
				if (Set(ref _dbType, value)) 
					OnPropertyChanged(nameof(Servers));
			}
		}
		private Database5dAuthenticationType _authenticationType = Database5dAuthenticationType.SQLServerAuthentication;
		public Database5dAuthenticationType AuthenticationType
		{
			get => _authenticationType;
			set
			{
				if (Set(ref _authenticationType, value))
				{
					// UserName reads a different backing field per authentication type, so it
					// changes along with the type.
					OnPropertyChanged(nameof(UserName));
					OnPropertyChanged(nameof(IsValid));
				}
			}
		}

		/// <summary>
		/// Static, so all instances share one lock even though each has its own lists.
		/// </summary>
		private static readonly object ServersLock = new object();
		private ObservableCollection<string> _msSqlServers;
		private ObservableCollection<string> _postgreSqlServers;
		public ObservableCollection<string> Servers
		{
			get
			{
				if (DbType == Database5dType.MsSql)
				{
					lock (ServersLock)
					{
						// Only the first read per type creates the list and starts loading; later
						// reads return the same collection, which fills in place.
						if (_msSqlServers == null)
						{
							_msSqlServers = new ObservableCollection<string>();

							ServersLoading = true;
							LoadServersAsync();
						}
					}
					return _msSqlServers;
				}
				lock (ServersLock)
				{
					if (_postgreSqlServers == null)
					{
						_postgreSqlServers = new ObservableCollection<string>();
						ServersLoading = true;
						LoadServersAsync();
					}
				}
				return _postgreSqlServers;
			}
		}

		private bool _serversLoading;
		public bool ServersLoading
		{
			get => _serversLoading;
			set => Set(ref _serversLoading, value);
		}
		private string _server;
		public string Server
		{
			get => _server;
			set
			{
				if (Set(ref _server, value)) OnPropertyChanged(nameof(IsValid));
			}
		}

		private int _port = 5432;
		public int Port
		{
			get => _port;
			set
			{
				if (Set(ref _port, value))
					OnPropertyChanged(nameof(IsValid));
			}
		}

		/// <summary>
		/// Defaults to the current machine and user name, shown when Windows authentication is
		/// chosen.
		/// </summary>
		private string _winUserName = Environment.MachineName + "\\" + Environment.UserName;
		private string _dbUserName;
		public string UserName
		{
			get => AuthenticationType == Database5dAuthenticationType.SQLServerAuthentication ? _dbUserName : _winUserName;
			set
			{
				if ((AuthenticationType == Database5dAuthenticationType.SQLServerAuthentication)
					? Set(ref _dbUserName, value)
					: Set(ref _winUserName, value))
					OnPropertyChanged(nameof(IsValid));
			}
		}
		private SecureString _password;
		public SecureString Password
		{
			get => _password;
			set
			{
				if (Set(ref _password, value))
					OnPropertyChanged(nameof(IsValid));
			}
		}

		public bool IsValid
		{
			get
			{
				// Standalone mode needs no connection and a Server ending in ".sdf" needs no
				// credentials, so both are valid; otherwise a server is required, plus either
				// integrated security or both a user name and a non-empty password.
				if (Interop5dType != NormsInteropType.Standalone)
				{
					if (string.IsNullOrEmpty(Server) || !Server.EndsWith(".sdf"))
						return !string.IsNullOrEmpty(Server) && ((AuthenticationType == Database5dAuthenticationType.SQLServerIntegrated)
							|| (!string.IsNullOrEmpty(UserName) && Password?.Length > 0));
				}
				return true;
			}
		}

		public ICommand CheckConnectionCommand { get; }

		public DbConnectionSettingsViewModel(Database5dType db5dType, string connectionString)
		{
			// Registers the Entity Framework configuration before any Database5dContext is created
			// in OnCheckConnection.
			DbConfiguration.SetConfiguration(new DbConfig5d());

			// Sets the default type first; a Driver entry in the connection string can override
			// it.
			DbType = db5dType;
			InitializeFromConnectionString(connectionString);
			CheckConnectionCommand = new RelayCommand(o => OnCheckConnection(), o => CanCheckConnection());
		}

		public void InitializeFromConnectionString(string connectionString)
		{
			if (string.IsNullOrWhiteSpace(connectionString))
				return;
			// Keys are matched trimmed and lower-cased; a pair whose value contains '=' splits
			// into more than two parts and is skipped, as are unknown keys such as Database.
			// Example: "Server=db1; Port=x" sets Server to db1 and Port to 5432.
			var pairs = connectionString.Split(';');
			foreach (var pair in pairs)
			{
				var split = pair.Split('=');
				if (split.Length != 2)
					continue;
				switch (split[0].Trim().ToLower())
				{
					case "driver":
						if (split[1].IndexOf("PostgreSQL", StringComparison.InvariantCultureIgnoreCase) >= 0)
							DbType = Database5dType.PostgreSql;
						else
							DbType = Database5dType.MsSql;
						break;
					case "server":
						Server = split[1].Trim();
						break;
					case "integrated security":
						// Switching the authentication type changes which field UserName reads, so
						// a name read earlier from Uid is carried over. Example:
						// "Uid=sa;Integrated Security=true" leaves UserName as sa under integrated
						// security.
						var oldUserName = UserName;
						AuthenticationType = split[1].Trim().ToLower() == "true"
							? Database5dAuthenticationType.SQLServerIntegrated
							: Database5dAuthenticationType.SQLServerAuthentication;
						if (!string.IsNullOrEmpty(oldUserName))
							UserName = oldUserName;
						break;
					case "uid":
						UserName = split[1].Trim();
						break;
					case "port":
						Port = int.TryParse(split[1].Trim(), out int p) ? p : 5432;
						break;
					case "pwd":
					case "password":
						Password = new SecureString();
						// Decrypted with the same machine-and-user key that GetConnectionString
						// encrypts with.
						var decryptedPwd = StringEncryptor.Decrypt(split[1].Trim(), Environment.MachineName + " # " + Environment.UserName);
						for (int i = 0; i < decryptedPwd.Length; i++)
						{
							var c = decryptedPwd[i];
							Password.AppendChar(c);
						}
						break;
				}
			}
		}



		/// <summary>
		/// Builds the connection string without any password; under SQL Server authentication the
		/// password comes back encrypted through encrPwd, and otherwise encrPwd is null. Example:
		/// PostgreSql, server db1, port 5432, user u gives Server=db1;Port=5432; then the
		/// Database5dName database and Uid=u;.
		/// </summary>
		public string GetConnectionString(out string encrPwd)
		{
			encrPwd = null;
			var connSettings = new StringBuilder();
			connSettings.Append($"Server={Server};");
			if (DbType == Database5dType.PostgreSql)
				connSettings.Append($"Port={Port};");
			connSettings.Append($"Database={Database5dConstants.Database5dName};");
			// Uid is written under both authentication types; with Windows authentication it is
			// the machine-and-user name.
			connSettings.Append($"Uid={UserName};");
			if (AuthenticationType == Database5dAuthenticationType.SQLServerIntegrated)
				connSettings.Append("Integrated Security=true;");
			else
				encrPwd = StringEncryptor.Encrypt(new NetworkCredential(string.Empty, Password).Password,
				 Environment.MachineName + " # " + Environment.UserName);
			return connSettings.ToString();
		}

		private void LoadServersAsync()
		{
			if (DbType == Database5dType.MsSql)
				LoadMsSqlServersAsync();
			else
			{
				// PostgreSql servers are not discovered; the list holds only localhost and loading
				// ends at once.
				_postgreSqlServers.Add("localhost");
				ServersLoading = false;
			}
		}

		private void LoadMsSqlServersAsync()
		{
			var backgroundWorker = new BackgroundWorker();
			backgroundWorker.DoWork += (sender, e) =>
			{
				// Runs on a worker thread; the sorted names reach the completed handler as an
				// array.
				e.Result = GetSqlServers().OrderBy(r => r).ToArray();
			};
			backgroundWorker.RunWorkerCompleted += (sender, e) =>
			{
				// A failed discovery leaves the list empty; reading e.Result would rethrow.
				if (e.Error != null)
					Logger.ErrorException(@"Sql servers enumeration error", e.Error);
				else
					foreach (var serverName in (string[])e.Result)
					{
						_msSqlServers.Add(serverName);
					}
				ServersLoading = false;
			};
			backgroundWorker.RunWorkerAsync();
		}

		private IEnumerable<string> GetSqlServers()
		{
			// SMO returns a DataTable of SQL Server instances visible on the network; its Name
			// column holds each instance name.
			return SmoApplication.EnumAvailableSqlServers()
				.AsEnumerable().Select(r => r["Name"].ToString());
		}

		private void OnCheckConnection()
		{
			var connected = false;
			try
			{
				var connectionString = GetConnectionString(out var encrPwd);
				// The password is decrypted and appended only for this test string, with a
				// separator added when needed.
				if (!string.IsNullOrEmpty(encrPwd))
					connectionString += (connectionString.EndsWith(";") ? string.Empty : ";")
						+ "password=" + StringEncryptor.Decrypt(encrPwd, Environment.MachineName + " # " + Environment.UserName);
				// Exists reports whether the database can be reached; any exception, including one
				// from building the string, counts as a failed connection and is logged.
				using (var dbContext = new Database5dContext(connectionString, DbType, Constants.ContextKey))
					connected = dbContext.Database.Exists();
			}
			catch (Exception ex)
			{
				Logger.ErrorException(@"Db connection error", ex);
			}
			if (connected)
				MessageBox.Show("Успешное подключение к БД!", Constants.ProductName,
					MessageBoxButton.OK, MessageBoxImage.Information);
			else
				MessageBox.Show("Не удалось подключиться к базе данных!" + '\n'
					+ "Проверьте настройки подключения", Constants.ProductName,
					MessageBoxButton.OK, MessageBoxImage.Warning);

		}

		private bool CanCheckConnection()
		{
			// A check needs a non-standalone mode and valid settings.
			return Interop5dType != NormsInteropType.Standalone && IsValid;
		}
	}
}
