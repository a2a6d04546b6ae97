/*
 * Turns entity values and change arrays into GZip-compressed UTF-8 JSON bytes and back. Reading
 * uses the shared settings, which parse dates as DateTimeOffset and register the entity-values
 * converter, while writing uses Newtonsoft's default settings. Empty entity values and null bytes
 * map onto each other.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json;

namespace CyveTor.Db.CoreDb;

public static class ValueSerializer
{
    public static readonly JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings()
    {
        DateParseHandling = DateParseHandling.DateTimeOffset,
        Converters =
        [
            new EntityValuesConverter()
        ]
    };

    public static byte[] Serialize(EntityValues values)
    {
        // Returning null for empty values lets Deserialize map null back to EntityValues.Empty, so
        // no bytes are kept for an empty set.
        if (values.IsEmpty)
        {
            return null;
        }

        var json = JsonConvert.SerializeObject(values);
        return Zip(Encoding.UTF8.GetBytes(json));
    }

    public static EntityValues Deserialize(byte[] value)
    {
        if (value == null)
        {
            return EntityValues.Empty;
        }

        var unzippedValue = Unzip(value);
        return JsonConvert.DeserializeObject<EntityValues>(Encoding.UTF8.GetString(unzippedValue), JsonSerializerSettings);
    }

    public static byte[] SerializeChanges(this ChangeDto[] changes)
    {
        var json = JsonConvert.SerializeObject(changes);
        return Zip(Encoding.UTF8.GetBytes(json));
    }

    /// <summary>
    /// Unlike Deserialize, this does not special-case null input; a null array reaches the
    /// MemoryStream constructor, which throws ArgumentNullException.
    /// </summary>
    public static ChangeDto[] DeserializeChanges(this byte[] value)
    {
        var unzippedValue = Unzip(value);
        return JsonConvert.DeserializeObject<ChangeDto[]>(Encoding.UTF8.GetString(unzippedValue), JsonSerializerSettings);
    }

    private static byte[] Zip(byte[] bytes)
    {
        using (var srcStream = new MemoryStream(bytes))
        using (var dstStream = new MemoryStream())
        {
            // The GZip stream must be disposed before ToArray so that it flushes its final block
            // and footer; reading dstStream any earlier gives truncated output.
            using (var zipStream = new GZipStream(dstStream, CompressionMode.Compress))
            {
                srcStream.CopyTo(zipStream);
            }

            return dstStream.ToArray();
        }
    }

    private static byte[] Unzip(byte[] bytes)
    {
        using (var srcStream = new MemoryStream(bytes))
        using (var dstStream = new MemoryStream())
        {
            // Input that is not GZip data makes decompression throw InvalidDataException.
            using (var zipStream = new GZipStream(srcStream, CompressionMode.Decompress))
            {
                zipStream.CopyTo(dstStream);
            }

            return dstStream.ToArray();
        }
    }
}
