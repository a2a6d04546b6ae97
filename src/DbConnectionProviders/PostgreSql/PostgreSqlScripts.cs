using CyveTor.Db.Database;


namespace CyveTor.Db.DbConnectionProviders.PostgreSql;

/// <summary>
/// Provides scripts used to create or manage database.
/// </summary>
internal class PostgreSqlScripts
{
    /// <summary>
    /// Script used to create a ChangeLogChange table.
    /// </summary>
    public static readonly string CreateChangeLogChangeTable = ResourceHelper.GetStringResource("DbConnectionProviders.PostgreSql.Scripts.CreateChangeLogChangeTable.sql");

    /// <summary>
    /// Script used to create a ChangeLogContent table.
    /// </summary>
    public static readonly string CreateChangeLogContentTable = ResourceHelper.GetStringResource("DbConnectionProviders.PostgreSql.Scripts.CreateChangeLogContentTable.sql");

    /// <summary>
    /// This is loaded once, when the type is first used, from the embedded script resource.
    /// </summary>
    public static readonly string CreateEntitySourceMapTable = ResourceHelper.GetStringResource("DbConnectionProviders.PostgreSql.Scripts.CreateEntitySourceMapTable.sql");
    /// <summary>
    /// This is loaded once from the embedded resource. The provider returns it without {TableName}
    /// substitution.
    /// </summary>
    public static readonly string CreateRegistryTable = ResourceHelper.GetStringResource("DbConnectionProviders.PostgreSql.Scripts.CreateRegistryTable.sql");
    /// <summary>
    /// This is loaded once from the embedded resource. The provider returns it without {TableName}
    /// substitution.
    /// </summary>
    public static readonly string CreateDocumentTable = ResourceHelper.GetStringResource("DbConnectionProviders.PostgreSql.Scripts.CreateDocumentTable.sql");
    /// <summary>
    /// This is loaded once from the embedded resource. The provider returns it without {TableName}
    /// substitution.
    /// </summary>
    public static readonly string CreateSequenceTable = ResourceHelper.GetStringResource("DbConnectionProviders.PostgreSql.Scripts.CreateSequenceTable.sql");
}
