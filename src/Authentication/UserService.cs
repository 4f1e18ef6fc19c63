/*
 * Implements IUserService, which has no members, so the class is empty.
 */
namespace Bidding.Tag.API.Authentication
{
    public class UserService : IUserService
    {
    }
}
