namespace CyveTor.Db.DbConnectionProviders.Sqlite;

/// <summary>
/// Provides scripts used to create or manage database.
/// </summary>
internal class SqliteScripts
{
    /// <summary>
    /// Script used to create a ChangeLogChange table.
    /// </summary>
    public static readonly string CreateChangeLogChangeTable = ResourceHelper.GetStringResource("DbConnectionProviders.Sqlite.Scripts.CreateChangeLogChangeTable.sql");

    /// <summary>
    /// Script used to create a ChangeLogContent table.
    /// </summary>
    public static readonly string CreateChangeLogContentTable = ResourceHelper.GetStringResource("DbConnectionProviders.Sqlite.Scripts.CreateChangeLogContentTable.sql");

    /// <summary>
    /// This is loaded once, when the type is first used, from the embedded script resource.
    /// </summary>
    public static readonly string CreateEntitySourceMapTable = ResourceHelper.GetStringResource("DbConnectionProviders.Sqlite.Scripts.CreateEntitySourceMapTable.sql");
    /// <summary>
    /// This is loaded once from the embedded Sqlite script resource.
    /// </summary>
    public static readonly string CreateRegistryTable = ResourceHelper.GetStringResource("DbConnectionProviders.Sqlite.Scripts.CreateRegistryTable.sql");
    /// <summary>
    /// This is loaded once from the embedded Sqlite script resource.
    /// </summary>
    public static readonly string CreateDocumentTable = ResourceHelper.GetStringResource("DbConnectionProviders.Sqlite.Scripts.CreateDocumentTable.sql");
    /// <summary>
    /// This is loaded once from the embedded Sqlite script resource.
    /// </summary>
    public static readonly string CreateSequenceTable = ResourceHelper.GetStringResource("DbConnectionProviders.Sqlite.Scripts.CreateSequenceTable.sql");
}
