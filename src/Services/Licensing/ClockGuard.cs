/*
 * Keeps a last-seen UTC timestamp in a key/value table inside the application's SQLite database
 * and compares each new check time against it to detect a clock set backwards.
 * CheckAndUpdateClockAsync ensures the table exists, reads the stored value, and rejects a time
 * more than 24 hours earlier than that value. It moves the stored value forward only when time has
 * advanced, so the value acts as a high-water mark. Database and parse problems are caught and
 * reported as a passing check carrying a warning message.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace TimetableApp.Services.Licensing
{
    /// <summary>
    /// Defensive, offline-first clock monitor.
    /// Fail-open governance: tolerates legitimate clock drift (timezone changes,
    /// DST shifts, timezone setting toggles) but stops calendar cheating by tracking the last
    /// active timestamp in the persistent local database.
    /// </summary>
    public class ClockGuard
    {
        /// <summary>
        /// Built once per instance; each operation opens and disposes its own connection from it.
        /// </summary>
        private readonly string _connectionString;
        private const string TableName = "_sys_metadata";
        private const string KeyLastActive = "license_last_active_utc";

        public ClockGuard(string? customDbPath = null)
        {
            // With no path given, the database file next to the executable is used.
            var dbPath = customDbPath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pdf_timetable.db");
            _connectionString = $"Data Source={dbPath}";
        }

        /// <summary>
        /// Repeatable because of IF NOT EXISTS. Errors are swallowed here, so a missing or
        /// unopenable database surfaces instead in CheckAndUpdateClockAsync's catch.
        /// </summary>
        public async Task InitializeAsync()
        {
            try
            {
                using var conn = new SqliteConnection(_connectionString);
                await conn.OpenAsync();
                var tableSql = $@"
                    CREATE TABLE IF NOT EXISTS {TableName} (
                        Key TEXT PRIMARY KEY,
                        Value TEXT NOT NULL,
                        UpdatedAt TEXT NOT NULL
                    );";
                using var cmd = new SqliteCommand(tableSql, conn);
                await cmd.ExecuteNonQueryAsync();
            }
            catch { /* stay silent on missing files or initialization exceptions */ }
        }

        /// <summary>
        /// currentUtc is compared directly with the stored value, so callers pass UTC time. The
        /// tuple's message is English text built below.
        /// </summary>
        public async Task<(bool IsClockClean, string MessageAmharic)> CheckAndUpdateClockAsync(DateTime currentUtc)
        {
            try
            {
                await InitializeAsync();
                using var conn = new SqliteConnection(_connectionString);
                await conn.OpenAsync();

                var selectSql = $"SELECT Value FROM {TableName} WHERE Key = @k LIMIT 1;";
                using var selectCmd = new SqliteCommand(selectSql, conn);
                selectCmd.Parameters.AddWithValue("@k", KeyLastActive);

                // ExecuteScalarAsync returns null when no row exists yet; that case and an
                // unparsable stored value both take the baseline branch below.
                var val = await selectCmd.ExecuteScalarAsync();
                // A 24-hour margin applies. With a stored time of 12:00, a check at 13:00 the
                // previous day (23 hours earlier) passes and changes nothing, while 11:00 the
                // previous day (25 hours earlier) fails.
                if (val != null && DateTime.TryParse(val.ToString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var lastActive))
                {
                    // Allow 24h safety margins (to cross timezone boundaries and EAT boundaries)
                    if (currentUtc < lastActive.AddHours(-24))
                    {
                        return (false, $"System clock rollback detected. Windows clock ({currentUtc:yyyy-MM-dd HH:mm}) is earlier than last recorded activity ({lastActive:yyyy-MM-dd HH:mm}).");
                    }
                    
                    // Clock has moved forward - update last active time
                    if (currentUtc > lastActive)
                    {
                        // Only forward movement is stored, so a check a few hours behind the mark
                        // passes without lowering it.
                        await UpdateLastActiveAsync(conn, currentUtc);
                    }
                }
                else
                {
                    // First run - record baseline
                    await UpdateLastActiveAsync(conn, currentUtc);
                }

                // This point is reached for a first run, an advanced clock and a small backward
                // step alike.
                return (true, "System clock is synchronized.");
            }
            catch (Exception ex)
            {
                // Any exception yields IsClockClean true, so a broken database never blocks
                // licensing; only the message records the error.
                return (true, $"Clock check warning: {ex.Message}"); // Fail-open
            }
        }

        /// <summary>
        /// Upsert keyed on Key. It relies on the PRIMARY KEY created in InitializeAsync, which ON
        /// CONFLICT needs to detect the existing row.
        /// </summary>
        private static async Task UpdateLastActiveAsync(SqliteConnection conn, DateTime utcTime)
        {
            var sql = $@"
                INSERT INTO {TableName} (Key, Value, UpdatedAt)
                VALUES (@k, @v, @u)
                ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value, UpdatedAt = excluded.UpdatedAt;";

            using var cmd = new SqliteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@k", KeyLastActive);
            // The round-trip "o" format keeps the full precision and the Kind marker for the later
            // TryParse.
            cmd.Parameters.AddWithValue("@v", utcTime.ToString("o"));
            // UpdatedAt records when the write happened, using the real current time rather than
            // the time the caller passed in.
            cmd.Parameters.AddWithValue("@u", DateTime.UtcNow.ToString("o"));
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
