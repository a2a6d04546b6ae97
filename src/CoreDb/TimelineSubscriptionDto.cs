/*
 * Stores a named subscription's position on a timeline. Its key is built as "name/publishKey" from
 * the subscription name and the timeline publish key.
 */
namespace CyveTor.Db.CoreDb;

public class TimelineSubscriptionDto
{
    public string SubscriptionKey { get; set; }
    public string SubscriptionName { get; set; }
    public string TimelineKey { get; set; }
    public string TimelinePublishKey { get; set; }
    public string SubscriptionPosition { get; set; }
    public DateTime UpdatedUtcTime { get; set; }
    public string Timestamp { get; set; }

    public string GetKey()
    {
        return GetKey(SubscriptionName, TimelinePublishKey);
    }

    /// <summary>
    /// Plain concatenation turns a null part into an empty one, so name "s" with a null key gives
    /// "s/".
    /// </summary>
    public static string GetKey(string subscriptionName, string timelinePublishKey)
    {
        return subscriptionName + "/" + timelinePublishKey;
    }
}
