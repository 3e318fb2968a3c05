namespace Melteria.Management.NotificationConfiguration;

/// <summary>Which user of a notification's data a configuration sends to.</summary>
public enum UserReferenceType
{
    ConnectedDoctor = 0,
    Role = 1
}

/// <summary>The property of the notification data that holds the user id of each user reference type.</summary>
public static class UserReferenceTypeMapping
{
    public static string GetPropertyName(UserReferenceType userReferenceType)
    {
        return userReferenceType switch
        {
            UserReferenceType.ConnectedDoctor => "ConnectedDoctorId",
            UserReferenceType.Role => "RoleUserId",
            _ => null
        };
    }
}
