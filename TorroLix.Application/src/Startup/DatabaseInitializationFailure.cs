/*
 * Kinds of database failure at startup, numbered from 1, so the default 0 names no failure.
 */
namespace TorroLix.Application.Startup;

public enum DatabaseInitializationFailure
{
    StorageUnavailable = 1,
    DatabaseNewerThanApplication,
    MigrationFailed,
    DatabaseDamaged,
    UnrecognizedDatabase,
    DatabaseBusy
}
