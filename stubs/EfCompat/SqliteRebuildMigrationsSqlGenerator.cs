// Stub (platform compatibility): EF Core 3.1's SQLite provider refuses the migration operations
// DropColumn, AddForeignKey and DropForeignKey, which EF Core 5+ carries out, and has no DateOnly. DropColumn uses
// SQLite's own ALTER TABLE ... DROP COLUMN (3.35+); a foreign-key change rebuilds the table as the
// migration's target model describes it (new table, copy, drop, rename, indexes), with foreign
// keys off outside the transaction, as EF Core 5+ does.
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

namespace Microsoft.EntityFrameworkCore;

public sealed class SqliteRebuildMigrationsSqlGenerator : SqliteMigrationsSqlGenerator
{
    private readonly IMigrationsModelDiffer _differ;

    public SqliteRebuildMigrationsSqlGenerator(
        MigrationsSqlGeneratorDependencies dependencies,
        IMigrationsAnnotationProvider migrationsAnnotations,
        IMigrationsModelDiffer differ)
        : base(dependencies, migrationsAnnotations)
        => _differ = differ;

    /// <summary>EF Core 3.1 has no type mapping for DateOnly: a DateOnly default is written as its TEXT form.</summary>
    protected override void Generate(AddColumnOperation operation, IModel model, MigrationCommandListBuilder builder, bool terminate = true)
    {
        if (operation.DefaultValue is DateOnly date)
        {
            operation.DefaultValue = date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            operation.ClrType = typeof(string);
        }

        base.Generate(operation, model, builder, terminate);
    }

    protected override void Generate(DropColumnOperation operation, IModel model, MigrationCommandListBuilder builder, bool terminate = true)
    {
        builder.Append("ALTER TABLE ").Append(Quote(operation.Table))
            .Append(" DROP COLUMN ").Append(Quote(operation.Name))
            .AppendLine(Dependencies.SqlGenerationHelper.StatementTerminator);
        EndStatement(builder);
    }

    protected override void Generate(AddForeignKeyOperation operation, IModel model, MigrationCommandListBuilder builder, bool terminate = true)
        => Rebuild(operation.Table, model, builder);

    protected override void Generate(DropForeignKeyOperation operation, IModel model, MigrationCommandListBuilder builder, bool terminate = true)
        => Rebuild(operation.Table, model, builder);

    private void Rebuild(string table, IModel model, MigrationCommandListBuilder builder)
    {
        var target = _differ.GetDifferences(null, model);
        var create = target.OfType<CreateTableOperation>().Single(t => t.Name == table);
        var indexes = target.OfType<CreateIndexOperation>().Where(i => i.Table == table).ToList();
        var columns = string.Join(", ", create.Columns.Select(c => Quote(c.Name)));
        var temporary = "ef_temp_" + table;

        builder.AppendLine("PRAGMA foreign_keys = 0;").EndCommand(suppressTransaction: true);
        create.Name = temporary;
        Generate(create, model, builder);
        builder.AppendLine($"INSERT INTO {Quote(temporary)} ({columns}) SELECT {columns} FROM {Quote(table)};");
        EndStatement(builder);
        builder.AppendLine($"DROP TABLE {Quote(table)};");
        EndStatement(builder);
        builder.AppendLine($"ALTER TABLE {Quote(temporary)} RENAME TO {Quote(table)};");
        EndStatement(builder);
        foreach (var index in indexes)
            Generate(index, model, builder);
        builder.AppendLine("PRAGMA foreign_keys = 1;").EndCommand(suppressTransaction: true);
    }

    private string Quote(string name) => Dependencies.SqlGenerationHelper.DelimitIdentifier(name);
}
