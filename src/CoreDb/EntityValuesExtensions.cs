/*
 * Helpers over EntityValues that add or replace single pairs and remove keys, each returning a new
 * instance. GetActivityTimeInterval hands the values to ActivityTimeInterval.Get.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using CyveTor.Db.Database;
using Newtonsoft.Json;

namespace CyveTor.Db.CoreDb
{
    public static class EntityValuesExtensions
    {
        public static ActivityTimeInterval GetActivityTimeInterval(this EntityValues values)
        {
            return ActivityTimeInterval.Get(values);
        }

        public static EntityValues AddOrReplaceWith(this EntityValues values, string key, object value)
        {
            return values.AddOrReplaceWith(new KeyValuePair<string, object>(key, value));
        }

        public static EntityValues AddOrReplaceWith(this EntityValues values, params KeyValuePair<string, object>[] keyValues)
        {
            return values.AddOrReplaceWith(new EntityValues(keyValues));
        }

        public static EntityValues Remove(this EntityValues values, params string[] keys)
        {
            // Keys that are not present are ignored. The result comes from the key-sorted
            // enumeration of the source.
            return new EntityValues(values.Where(kv => !keys.Contains(kv.Key)));
        }
    }
}
