using System;
using SQLitePCL;
using Welremex;

namespace Shared.Networking
{
	public static class SQLiteHelper
	{
		/// <summary>
		/// Copies a blob column of the current row into a pooled builder; the row's memory is only valid until the
		/// next step or reset.
		/// </summary>
		public static ByteBuilder ReadColumnBlob(sqlite3_stmt statement, int column)
		{
			ReadOnlySpan<byte> blob = raw.sqlite3_column_blob(statement, column);
			ByteBuilder builder = ByteBuilder.Get();
			builder.EnsureCapacity(blob.Length);
			builder.SetLength(blob.Length);
			blob.CopyTo(builder.Array);
			return builder;
		}
	}
}
