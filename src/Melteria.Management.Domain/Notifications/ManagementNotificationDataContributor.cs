/*
 * Fills recipient contact fields into notification data from the identity user store. CanProvide
 * names exactly the four keys that ContributeAsync writes, so the two lists must change together.
 */
using Dignite.Abp.Notifications;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Identity;
using Volo.Abp.Uow;

namespace Melteria.Management.Notifications;

/// <summary>Adds the recipient's e-mail, phone number, user name and full name to a notification's data.</summary>
public class ManagementNotificationDataContributor : INotificationDataContributor, ITransientDependency
{
    private readonly IIdentityUserRepository UserRepository;
    private readonly IUnitOfWorkManager UnitOfWorkManager;

    public ManagementNotificationDataContributor(IIdentityUserRepository userRepository, IUnitOfWorkManager unitOfWorkManager)
    {
        UserRepository = userRepository;
        UnitOfWorkManager = unitOfWorkManager;
    }

    public IEnumerable<string> CanProvide()
    {
        return ["Email", "PhoneNumber", "UserName", "UserFullName"];
    }

    public async Task ContributeAsync(NotificationData data, Guid userId)
    {
        // On the early return below, the unit of work is disposed without being completed; nothing
        // has been written at that point.
        using var uow = UnitOfWorkManager.Begin();
        var user = await UserRepository.FindAsync(userId);
        if (user == null)
        {
            // An unknown user leaves the data untouched, so none of the four keys is set.
            return;
        }

        data.Properties["Email"] = user.Email;
        data.Properties["PhoneNumber"] = user.PhoneNumber;
        data.Properties["UserName"] = user.UserName;
        // Example: Name "Ada" with a null Surname gives "Ada " and, after trimming, "Ada"; both
        // null give an empty string.
        data.Properties["UserFullName"] = $"{user.Name} {user.Surname}".Trim();
        await uow.CompleteAsync();
    }
}
