/*
 * A Sites row holds only the key and timestamps inherited from Entity.
 */
namespace Bidding.Tag.API.Database.Model
{
    public class Site : Entity
    {
    }
}
