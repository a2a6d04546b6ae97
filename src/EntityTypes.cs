/// <summary>
/// String constants naming the entity types activity, group, groupList and folder.
/// </summary>
public static class EntityTypes
{
    public const string Activity = "activity";
    public const string Group = "group";
    public const string GroupList = "groupList";
    public const string Folder = "folder";
}
