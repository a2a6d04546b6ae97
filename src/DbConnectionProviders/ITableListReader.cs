/*
 * Reads the names of the tables visible within a given transaction.
 */
using System.Data.Common;

namespace CyveTor.Db.DbConnectionProviders;

public interface ITableListReader
{
    string[] ReadTableList(DbTransaction transaction);
}
