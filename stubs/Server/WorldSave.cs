// Game-server stand-in: the world's save, world.sqlite3 in the world's folder, holding what the world is made from (its seed).
using System.IO;
using SQLitePCL;

namespace ServerStandIn
{
	/// <summary>
	/// One table of named values. Every save writes them again, so the file's write time is the time of the last save.
	/// </summary>
	public static class WorldSave
	{
		const string FileName = "world.sqlite3";

		/// <summary>
		/// The seed saved in the folder's world.sqlite3; null when the world has no save.
		/// </summary>
		public static string LoadSeed(string folder)
		{
			if (!File.Exists(Path.Combine(folder, FileName)))
			{
				return null;
			}
			using sqlite3 db = Open(folder);
			Check(db, raw.sqlite3_prepare_v2(db, "SELECT value FROM world WHERE key = ?", out sqlite3_stmt select));
			using (select)
			{
				Check(db, raw.sqlite3_bind_text(select, 1, "seed"));
				return raw.sqlite3_step(select) == raw.SQLITE_ROW ? raw.sqlite3_column_text(select, 0).utf8_to_string() : null;
			}
		}

		/// <summary>
		/// Writes the seed to the folder's world.sqlite3, making the folder, the file and its table if needed.
		/// </summary>
		public static void Save(string folder, string seed)
		{
			Directory.CreateDirectory(folder);
			using sqlite3 db = Open(folder);
			Check(db, raw.sqlite3_prepare_v2(db, "INSERT OR REPLACE INTO world (key, value) VALUES (?, ?)", out sqlite3_stmt insert));
			using (insert)
			{
				Check(db, raw.sqlite3_bind_text(insert, 1, "seed"));
				Check(db, raw.sqlite3_bind_text(insert, 2, seed));
				Check(db, raw.sqlite3_step(insert));
			}
		}

		static sqlite3 Open(string folder)
		{
			Batteries.Init();
			Check(null, raw.sqlite3_open(Path.Combine(folder, FileName), out sqlite3 db));
			Check(db, raw.sqlite3_exec(db, "CREATE TABLE IF NOT EXISTS world (key TEXT PRIMARY KEY, value TEXT NOT NULL)"));
			return db;
		}

		static void Check(sqlite3 db, int result)
		{
			if (result != raw.SQLITE_OK && result != raw.SQLITE_ROW && result != raw.SQLITE_DONE)
			{
				throw new IOException($"world.sqlite3: {(db == null ? result.ToString() : raw.sqlite3_errmsg(db).utf8_to_string())}");
			}
		}
	}
}
