/*
 * Changes the SQLCipher password of a SQLite file. SetPasswordAsync opens the file with the old
 * key and checks that key. It then either rekeys the open file in place or, when encryption is
 * being added or removed, exports all content into a fresh file made by CreateEmptyDatabaseAsync
 * and swaps that file in with ReplaceFile. Temporary files go in tempDir under free names from
 * PathGenerator.
 */
using CyveTor.Db.Database;
using Microsoft.Data.Sqlite;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CyveTor.Db.DbConnectionProviders.Sqlite;

public static class SqliteDatabase
{
    public static async Task SetPasswordAsync(string databasePath, string tempDir, string? oldPassword, string? newPassword, CancellationToken cancellationToken)
    {
        // Empty and null passwords are treated alike, so switching between them counts as no
        // change and leaves the file untouched.
        oldPassword = oldPassword == "" ? null : oldPassword;
        newPassword = newPassword == "" ? null : newPassword;

        using (var connection = new SqliteConnection("DataSource=" + databasePath + ";Pooling=False"))
        {
            // checkPassword makes a wrong old password fail here, before anything is written.
            await connection.OpenAsync(oldPassword, checkPassword: true, cancellationToken).ConfigureAwait(false);

            if (oldPassword != newPassword)
            {
                // Quoted even when newPassword is null; the empty literal then attaches the export
                // target without a key, giving an unencrypted copy.
                string quotedNewPassword = await connection.QuoteAsync(newPassword ?? string.Empty, cancellationToken).ConfigureAwait(false);

                if (oldPassword is null || newPassword is null)
                {
                    // Workaround for rekey error message "database disk image is malformed"
                    // Export into empty database with the new password
                    // https://askubuntu.com/a/929200

                    var tempDbPath = Path.Combine(tempDir, PathGenerator.GetNextFreeFilePath(Path.GetFileName(databasePath), ".pwdtemp"));
                    try
                    {
                        await CreateEmptyDatabaseAsync(tempDbPath, newPassword, cancellationToken).ConfigureAwait(false);
                        string quotedTempDbPath = await connection.QuoteAsync(tempDbPath, cancellationToken).ConfigureAwait(false);
                        await connection.ExecuteNonQueryAsync($"attach database {quotedTempDbPath} AS tempx key {quotedNewPassword}", null, cancellationToken).ConfigureAwait(false);
                        await connection.ExecuteNonQueryAsync($"select sqlcipher_export('tempx')", null, cancellationToken).ConfigureAwait(false);
                        await connection.ExecuteNonQueryAsync("detach database tempx", null, cancellationToken).ConfigureAwait(false);
                        // Pooling is off, so closing releases the file handle before ReplaceFile
                        // moves the file.
                        connection.Close();

                        ReplaceFile(databasePath, tempDbPath, tempDir);
                    }
                    finally
                    {
                        // Runs on both success and failure; after a successful swap the temp file
                        // has already been moved to databasePath, so there is nothing to delete.
                        if (File.Exists(tempDbPath))
                        {
                            File.Delete(tempDbPath);
                        }
                    }
                }
                else 
                {
                    // Old and new passwords both exist here, so SQLCipher re-encrypts the open
                    // file in place.
                    await connection.ExecuteNonQueryAsync("PRAGMA rekey = " + quotedNewPassword, null, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }

    public static async Task<string> CreateEmptyDatabaseAsync(string path, string? password, CancellationToken cancellationToken)
    {
        // Refuses an existing file so that an existing database is never opened and keyed as if it
        // were new.
        if (File.Exists(path))
        {
            throw new InvalidOperationException($"File {path} already exists.");
        }

        // ReadWriteCreate lets the open create the file; the using disposes the connection as soon
        // as the open and key statements finish.
        using (var connection = new SqliteConnection("DataSource=" + path + ";Mode=ReadWriteCreate;Pooling=False"))
        await connection.OpenAsync(password, checkPassword: false, cancellationToken).ConfigureAwait(false);
        return path;
    }

    private static void ReplaceFile(string path, string replaceWithPath, string tempDir)
    {
        // The original is moved aside first and the replacement moved in; if the second move
        // fails, the original is moved back before rethrowing, so path is not left missing.
        var tempPath = Path.Combine(tempDir, PathGenerator.GetNextFreeFilePath(Path.GetFileName(path), ".replacetemp"));
        File.Move(path, tempPath);
        try
        {
            File.Move(replaceWithPath, path);
        }
        catch
        {
            File.Move(tempPath, path);
            throw;
        }
        // The old content is deleted only once the replacement is in place.
        File.Delete(tempPath);
    }
}
