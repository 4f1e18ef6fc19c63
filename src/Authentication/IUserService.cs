/*
 * An empty interface that declares no members for implementers.
 */
namespace Bidding.Tag.API.Authentication
{
    public interface IUserService
    {
    }
}
