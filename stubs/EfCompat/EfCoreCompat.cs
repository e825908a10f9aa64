// Stub (platform compatibility): EF Core 5+ builder and query members that EF Core 3.1 lacks and
// that the migrations, the model snapshot and the queries call.
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Microsoft.EntityFrameworkCore;

public static class EfCoreCompat
{
    /// <summary>HasDatabaseName of EF Core 5; EF Core 3.1 calls it HasName.</summary>
    public static IndexBuilder HasDatabaseName(this IndexBuilder builder, string name) => builder.HasName(name);

    /// <summary>EntityTypeBuilder.Navigation of EF Core 5 configures nothing that 3.1's model needs.</summary>
    public static EntityTypeBuilder Navigation(this EntityTypeBuilder builder, string navigationName) => builder;

    /// <summary>EF Core 3.1 always loads included collections in one query.</summary>
    public static IQueryable<TEntity> AsSplitQuery<TEntity>(this IQueryable<TEntity> source) => source;
}

public static class SqliteCompat
{
    extension(Microsoft.Data.Sqlite.SqliteConnectionStringBuilder builder)
    {
        /// <summary>Microsoft.Data.Sqlite 6 pools connections unless Pooling is false; 3.1 never pools.</summary>
        public bool Pooling
        {
            get => false;
            set { }
        }
    }
}
