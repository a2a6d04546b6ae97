using System.Data;

namespace CyveTor.Db.Database;

/// <summary>
/// Represents an object that is used to pass a parameter to a database.
/// </summary>
public class DbQueryParameter
{
    /// <summary>
    /// Name of the parameter.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Value of the parameter.
    /// </summary>
    public object? Value { get; }

    /// <summary>
    /// Type of the parameter.
    /// </summary>
    public DbType? Type { get; }

    /// <summary>
    /// Direction of the parameter.
    /// </summary>
    public ParameterDirection Direction { get; }

    /// <summary>
    /// Initializes an instance of the <see cref="DbQueryParameter" /> class.
    /// </summary>
    /// <param name="name">
    /// Name of the parameter.
    /// </param>
    /// <param name="value">
    /// Value of the parameter.
    /// </param>
    /// <param name="type">
    /// Database type of the parameter. Leave null to allow automatic database type detection.
    /// </param>
    /// <param name="direction">
    /// Direction of the parameter.
    /// </param>
    private DbQueryParameter(string name, object? value, DbType? type, ParameterDirection direction)
    {
        this.Name = name;
        // A Local or Utc DateTime has its Kind reset to Unspecified without converting the clock
        // value. For example, 10:00 UTC is sent as 10:00. A boxed DateTime? matches here too.
        this.Value = value is DateTime d && d.Kind != DateTimeKind.Unspecified ? DateTime.SpecifyKind(d, DateTimeKind.Unspecified) : value;
        this.Type = type;
        this.Direction = direction;
    }

    /// <summary>
    /// Creates an instance of the <see cref="DbQueryParameter" /> class.
    /// Database type of the parameter is automatically set based on the type of the value.
    /// </summary>
    /// <typeparam name="T">Type of the value of the parameter.</typeparam>
    /// <param name="name">Name of the parameter.</param>
    /// <param name="value">Value of the parameter.</param>
    /// <param name="direction">Direction of the parameter.</param>
    public static DbQueryParameter Create<T>(string name, T value, ParameterDirection direction = ParameterDirection.Input)
    {
        // The DbType comes from the static type T, not from the runtime value. Create<object> or
        // an unmapped T gives null, which leaves type detection to the provider.
        return Create(name, value, DbTypeMap.GetDbType(typeof(T)), direction);
    }

    /// <summary>
    /// Creates an instance of the <see cref="DbQueryParameter" /> class.
    /// </summary>
    /// <param name="name">Name of the parameter.</param>
    /// <param name="value">Value of the parameter.</param>
    /// <param name="type">Database type of the parameter. Leave null to allow automatic database type detection.</param>
    /// <param name="direction">Direction of the parameter.</param>
    public static DbQueryParameter Create(string name, object? value, DbType? type, ParameterDirection direction = ParameterDirection.Input)
    {
        // The constructor is private, so every instance is built through Create.
        return new DbQueryParameter(name, value, type, direction);
    }
}
