/*
 * Defines the level a user holds on one subscription, the row keyed by that user and subscription
 * pair, and the shapes used to grant and list it.
 */
namespace Models;

public enum AccessLevel
{
    /// <summary>
    /// The defined values run from 1 to 5, but an enum property still accepts any integer, such as
    /// 9, so these names alone do not bound it.
    /// </summary>
    Level1 = 1,
    Level2 = 2,
    Level3 = 3,
    Level4 = 4,
    Level5 = 5
}

public class UserAccess
{
    public Guid IdUser { get; set; }
    public Guid IdSubscription { get; set; }
    public AccessLevel AccessLevel { get; set; }
}

public class SaveUserAccessRequest
{
    public Guid IdUser { get; set; }
    public AccessLevel AccessLevel { get; set; }
}

public class UserAccessListItemResponse
{
    public Guid IdUser { get; set; }
    public Guid IdSubscription { get; set; }
    public AccessLevel AccessLevel { get; set; }

    public static UserAccessListItemResponse FromEntity(UserAccess access)
    {
        return new UserAccessListItemResponse
        {
            IdUser = access.IdUser,
            IdSubscription = access.IdSubscription,
            AccessLevel = access.AccessLevel
        };
    }
}

public class UserSubscriptionAccessListItemResponse
{
    public AccessLevel AccessLevel { get; set; }
    public SubscriptionResponse? Subscription { get; set; }
}
