/*
 * Checks that opening a version-1 database keeps its baseline rows in insertion order and adds new
 * rows after them.
 */
using InstallGuardian.Core;
using InstallGuardian.Storage;
using Microsoft.Data.Sqlite;

namespace InstallGuardian.Tests;

public sealed class StorageTests
{
    [Fact]
    public void MigrationFromV1KeepsBaselineOrder()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("ig-").FullName, "v1.db");
        // The repository builds a current database with one session, and the v1 rows below refer
        // to its id.
        var id = new SqliteSnapshotRepository(path).CreateSession("v1", ["C:\\"]);
        // Turns the fresh database back into version 1, whose baseline tables had no seq column.
        using (var connection = new SqliteConnection("Data Source=" + path + ";Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                DROP TABLE baseline_files;
                DROP TABLE baseline_registry;
                CREATE TABLE baseline_files (session_id INTEGER NOT NULL, path TEXT NOT NULL, is_directory INTEGER NOT NULL,
                    size INTEGER NOT NULL, last_write_utc_ticks INTEGER NOT NULL, creation_utc_ticks INTEGER NOT NULL, attributes INTEGER NOT NULL);
                CREATE TABLE baseline_registry (session_id INTEGER NOT NULL, key_path TEXT NOT NULL, value_name TEXT NULL,
                    value_kind INTEGER NOT NULL, data_present INTEGER NOT NULL, data BLOB NULL);
                INSERT INTO baseline_files VALUES (@id, 'b', 0, 1, 2, 3, 4), (@id, 'a', 1, 0, 2, 3, 16), (@id, 'c', 0, 5, 2, 3, 4);
                INSERT INTO baseline_registry VALUES (@id, 'K2', NULL, 0, 0, NULL), (@id, 'K1', '', 1, 1, x'00');
                PRAGMA user_version = 1;
                """;
            command.Parameters.AddWithValue("@id", id);
            command.ExecuteNonQuery();
        }

        // Reopening the version-1 file comes before the new baseline row is saved.
        var repository = new SqliteSnapshotRepository(path);
        repository.SaveBaselineFiles(id, [new FileEntry("0", false, 0, 0, 0, 0)]);

        // Rows follow insertion order, b, a, c then 0, not path order.
        Assert.Equal(["b", "a", "c", "0"], repository.ReadBaselineFiles(id).Select(f => f.Path));
        // The folder row keeps its flag, times and attributes 16.
        Assert.Equal(new FileEntry("a", true, 0, 2, 3, 16), repository.ReadBaselineFiles(id).ElementAt(1));
        Assert.Equal(["K2", "K1"], repository.ReadBaselineRegistry(id).Select(r => r.KeyPath));
        // The blob x'00' comes back as a one-byte array.
        Assert.Equal([0], repository.ReadBaselineRegistry(id).Last().Data!);
    }
}
