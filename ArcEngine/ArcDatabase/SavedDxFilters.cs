/*
 * Requires a fixed list of table columns in a SQLite database to be declared TEXT, and defines an
 * in-memory saved DX filter record. Ensure opens one connection and walks the Columns array in
 * order, reading each table's schema through SqliteSchema before requiring the type.
 */
using System;
using ArcEngine.ArcDatabase.Sqlite;
using Microsoft.Data.Sqlite;

namespace ArcEngine.ArcDatabase {
	/// <summary>
	/// Filter record with id, name, key and expression strings plus UTC creation and update times.
	/// </summary>
	internal sealed class SavedDxFilter {
		internal string Id;
		internal string Name;
		internal string Key;
		internal string Expression;
		internal DateTime CreatedUtc;
		internal DateTime UpdatedUtc;
	}

	public static class UserIdentityStorageSchema {
		private sealed class Column {
			internal readonly string Table;
			internal readonly string Name;
			internal readonly int Width;

			internal Column(string table, string name, int width) {
				Table = table;
				Name = name;
				Width = width;
			}
		}

		/// <summary>
		/// Table, column and width triples; a table appears once per listed column, so Mail is read
		/// five times.
		/// </summary>
		private static readonly Column[] Columns = new[] {
			new Column("Ann", "To", 50),
			new Column("Ann", "Spotter", 28),
			new Column("Ann", "SpotterNode", 28),
			new Column("Dx", "SpotterNode", 28),
			new Column("Log", "Call", 28),
			new Column("Mail", "To", 28),
			new Column("Mail", "From", 28),
			new Column("Mail", "ToNode", 28),
			new Column("Mail", "FromNode", 28),
			new Column("Mail", "ToHomeNode", 28),
			new Column("Talk", "To", 28),
			new Column("Talk", "Spotter", 28),
			new Column("Talk", "SpotterNode", 28),
			new Column("Talk", "RelayTo", 28),
			new Column("Talk", "RelayToCall", 28),
			new Column("WWV", "Spotter", 28),
			new Column("WWV", "SpotterNode", 28),
			new Column("Wcy", "Spotter", 28),
			new Column("Wcy", "SpotterNode", 28),
			new Column("Wx", "To", 50),
			new Column("Wx", "Spotter", 28),
			new Column("Wx", "SpotterNode", 28)
		};

		public static void Ensure(string connectionString) {
			// A null, empty or whitespace connection string does nothing and opens no connection.
			if (string.IsNullOrWhiteSpace(connectionString)) return;
			using (var connection = SqliteStore.Open(connectionString)) {
				foreach (var schema in Columns) {
					var columns = SqliteSchema.Columns(connection, schema.Table, null);
					// A column absent from its table is skipped rather than added, so that table
					// is left unchanged.
					if (!columns.ContainsKey(schema.Name)) continue;
					SqliteSchema.Require(columns, schema.Table, schema.Name, "TEXT");
				}
			}
		}
	}
}
