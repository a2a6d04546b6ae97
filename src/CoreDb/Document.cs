/*
 * Represents a stored document row and converts it into a typed DTO chosen by its DocumentType.
 * CreateFromRow maps columns by position and parses the JSON content into an ExpandoObject or an
 * ExpandoObject array. ToDto sends that content back through JSON into the DTO type. It then
 * copies row-level columns such as Id, Key, Owner and the timestamps onto the DTO.
 */
using System;
using System.Dynamic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyveTor.Db.CoreDb
{
    public class Document
    {
        public Document(string documentType, string id, string key, string indexValue, string owner, DateTime updatedUtcTime, string timestamp, object content)
        {
            DocumentType = documentType;
            Id = id;
            Key = key;
            IndexValue = indexValue;
            Owner = owner;
            UpdatedUtcTime = updatedUtcTime;
            Timestamp = timestamp;
            Content = content;
        }

        public string DocumentType { get; }
        public string Id { get; }
        public string Key { get; }
        public string IndexValue { get; }
        public string Owner { get; }
        public DateTime UpdatedUtcTime { get; }
        public string Timestamp { get; }
        public object Content { get; }

        /// <summary>
        /// Columns are read by position: type, id, key, index value, owner, update time, timestamp,
        /// content. Column 7 must hold valid JSON.
        /// </summary>
        public static Document CreateFromRow(object[] row)
        {
            return new Document(
                row[0].AsString(),
                row[1].AsString(),
                row[2].AsString(),
                row[3].AsString(),
                row[4].AsString(),
                row[5].AsUtcDateTime(),
                row[6].AsString(),
                ParseJson(row[7].AsString()));
        }

        private static object ParseJson(string json)
        {
            JToken token = JToken.Parse(json);
            // A top-level JSON array becomes ExpandoObject[]; any other token is converted to a
            // single ExpandoObject.
            if (token is JArray)
            {
                return token.ToObject<ExpandoObject[]>();
            }

            return token.ToObject<ExpandoObject>();
        }

        public T ToDto<T>()
        {
            // The cast throws InvalidCastException if T does not match the type that DocumentType
            // selects.
            return (T)ToDto();
        }

        public object ToDto()
        {
            if (DocumentType == "Timeline")
            {
                // Content is an untyped object, so it is serialized to JSON and deserialized again
                // to get the typed DTO.
                var timelineDto = JsonConvert.DeserializeObject<TimelineDto>(JsonConvert.SerializeObject(Content));
                timelineDto.TimelineKey = Id;
                timelineDto.SingleInstanceKey = Key;
                // Convert.ToInt32 returns 0 for a null owner and throws FormatException for text
                // that is not a number.
                timelineDto.OwnerId = Convert.ToInt32(Owner);
                timelineDto.Timestamp = Timestamp;
                return timelineDto;
            }
            else if (DocumentType == "ChangeLog")
            {
                var changeLogDto = JsonConvert.DeserializeObject<ChangeLogDto>(JsonConvert.SerializeObject(Content));
                changeLogDto.ChangeLogKey = Id;
                changeLogDto.Timestamp = Timestamp;
                changeLogDto.UpdatedUtcTime = UpdatedUtcTime;
                return changeLogDto;
            }
            else if (DocumentType == "TimelineSubscription")
            {
                var subscriptionDto = JsonConvert.DeserializeObject<TimelineSubscriptionDto>(JsonConvert.SerializeObject(Content));
                subscriptionDto.SubscriptionKey = Id;
                subscriptionDto.UpdatedUtcTime = UpdatedUtcTime;
                subscriptionDto.Timestamp = Timestamp;
                return subscriptionDto;
            }
            else if (DocumentType == "ScreenshotEnvironment")
            {
                var screenshotEnvironmentDto = JsonConvert.DeserializeObject<ScreenshotDocumentDto>(JsonConvert.SerializeObject(Content));
                screenshotEnvironmentDto.UserId = Owner;
                screenshotEnvironmentDto.EnvironmentId = ScreenshotDocumentDto.GetEnvironmentIdFromComputedId(Id);
                // When the content has no StorageId, it falls back to the environment id taken
                // from the document id.
                screenshotEnvironmentDto.StorageId ??= screenshotEnvironmentDto.EnvironmentId;
                screenshotEnvironmentDto.UpdatedUtcTime = UpdatedUtcTime;
                screenshotEnvironmentDto.Timestamp = Timestamp;
                return screenshotEnvironmentDto;
            }
            else if (DocumentType == "TimelineLastUpdate")
            {
                var timelineLastUpdateDto = JsonConvert.DeserializeObject<TimelineLastUpdateDto>(JsonConvert.SerializeObject(Content));
                timelineLastUpdateDto.TimelineKey = Id;
                timelineLastUpdateDto.UpdatedUtcTime = UpdatedUtcTime;
                return timelineLastUpdateDto;
            }
            else
            {
                // Type names are compared case-sensitively, so "timeline" also ends up here.
                throw new InvalidOperationException("Unknown document type: " + DocumentType);
            }
        }
    }
}
