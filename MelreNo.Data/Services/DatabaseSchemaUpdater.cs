using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using MelreNo.Data.Context;
using System.Data;
using MelreNo.Core.Enums;
using MelreNo.Core.Models;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Serilog;

namespace MelreNo.Data.Services
{
    public class DatabaseSchemaUpdater
    {
        private readonly SchedulerDbContext _context;

        public DatabaseSchemaUpdater(SchedulerDbContext context)
        {
            _context = context;
        }

        public async Task UpdateAsync()
        {
            Log.Information("DB Schema Prüfung gestartet");

            // The columns have to exist before the UPDATE below refers to ScheduleMode.
            await EnsureTableAsync("Jobs", typeof(JobDefinition));
            await EnsureTableAsync("JobExecutions", typeof(JobExecution));

            // Einmalige Migration: alte ScheduleMode-Werte bereinigen
            // Jobs mit Mode=0 (alt Once) → 5 (Custom)
            try
            {
                // The cast only works with the SQLite provider. Any other connection type throws
                // here and ends up in the catch below.
                var connection = (SqliteConnection)_context.Database.GetDbConnection();
                await connection.OpenAsync();
                using var cmd = new SqliteCommand(
                    "UPDATE Jobs SET ScheduleMode = @custom WHERE ScheduleMode = 0", connection);
                cmd.Parameters.AddWithValue("@custom", (int)ScheduleMode.Custom);
                // Running this again only touches rows that still hold 0.
                var rows = await cmd.ExecuteNonQueryAsync();
                if (rows > 0)
                    Log.Information("DB Migration: {Rows} jobs with old ScheduleMode 'Once' migrated to 'Custom'", rows);
                await connection.CloseAsync();
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so that schema checking can finish.
                Log.Warning(ex, "DB Migration: Fehler beim Migrieren alter ScheduleMode-Werte");
            }

            Log.Information("DB Schema Prüfung beendet");
        }

        private async Task EnsureTableAsync(string tableName, Type modelType)
        {
            var connection = (SqliteConnection)_context.Database.GetDbConnection();
            await connection.OpenAsync();

            var existingColumns = await GetColumnsAsync(connection, tableName);

            // Every public instance property becomes a candidate column, including any that EF
            // would not map.
            var props = modelType.GetProperties(BindingFlags.Instance | BindingFlags.Public);

            foreach (var prop in props)
            {
                // List.Contains compares names exactly, so letter case counts.
                if (!existingColumns.Contains(prop.Name))
                {
                    var sqlType = GetSqlType(prop.PropertyType);

                    var nullable = IsNullable(prop);

                    // SQLite ignoriert den Default der EF-Klasse. Für NOT-NULL-Spalten
                    // muss daher ein echter Default in der ADD-COLUMN-Anweisung stehen.
                    var defaultLiteral = GetDefaultLiteral(prop.PropertyType);

                    // A non-nullable int gives "INTEGER NOT NULL DEFAULT 0" and an int? gives
                    // "INTEGER DEFAULT NULL". A type with no known default, such as double, yields
                    // "TEXT DEFAULT NULL" and stays nullable.
                    var notNull = !nullable && defaultLiteral != "NULL" ? " NOT NULL" : "";
                    var sql = $"ALTER TABLE {tableName} ADD COLUMN {prop.Name} {sqlType}{notNull} DEFAULT {defaultLiteral}";

                    Log.Information("DB UPDATE: {Sql}", sql);

                    // The command is disposed at the end of each loop pass.
                    using var cmd = new SqliteCommand(sql, connection);
                    await cmd.ExecuteNonQueryAsync();
                }
            }

            await connection.CloseAsync();
        }

        /// <summary>
        /// One shared context serves every IsNullable call.
        /// </summary>
        private static readonly NullabilityInfoContext NullabilityContext = new();

        private static bool IsNullable(PropertyInfo property)
        {
            // A value type is nullable only when it is wrapped in Nullable<T>.
            if (property.PropertyType.IsValueType)
                return Nullable.GetUnderlyingType(property.PropertyType) != null;

            var info = NullabilityContext.Create(property);
            // Reference properties follow their nullable annotations. An Unknown state, as in code
            // without annotations, counts as nullable.
            return info.WriteState != NullabilityState.NotNull;
        }

        private static string GetDefaultLiteral(Type type)
        {
            if (Nullable.GetUnderlyingType(type) != null) return "NULL";
            if (type == typeof(string)) return "''";
            if (type == typeof(int)) return "0";
            if (type == typeof(long)) return "0";
            if (type == typeof(bool)) return "0";
            if (type == typeof(Guid)) return "'00000000-0000-0000-0000-000000000000'";
            if (type == typeof(DateTime)) return "'0001-01-01 00:00:00'";
            if (type == typeof(TimeSpan)) return "'00:00:00'";
            if (type.IsEnum) return "0";
            // Any type not listed falls back to NULL, which makes its column nullable.
            return "NULL";
        }

       private async Task<List<string>> GetColumnsAsync(SqliteConnection connection, string tableName)
{
    var result = new List<string>();

    using var cmd = new SqliteCommand(
        $"PRAGMA table_info({tableName})",
        connection);

    using var reader = await cmd.ExecuteReaderAsync();

    while (await reader.ReadAsync())
    {
        if (!reader.IsDBNull(1))
        {
            result.Add(reader.GetString(1));
        }
    }

    return result;
}

      private string GetSqlType(Type type)
{
    // Unwrapping Nullable<T> first makes int? map exactly like int.
    type = Nullable.GetUnderlyingType(type) ?? type;

    if (type == typeof(string))
        return "TEXT";

    if (type == typeof(int))
        return "INTEGER";

    if (type == typeof(long))
        return "INTEGER";

    if (type == typeof(bool))
        return "INTEGER";

    if (type == typeof(Guid))
        return "TEXT";

    if (type == typeof(DateTime))
        return "TEXT";

    if (type == typeof(TimeSpan))
        return "TEXT";

    if (type.IsEnum)
        return "INTEGER";

    // Types not listed above are stored as TEXT.
    return "TEXT";
}
    }
}
