/*
 * Creates a user lockout manager; the call takes no arguments.
 */
namespace APIConnectorWeb.Interfaces
{
    public interface IUserLockoutManagerfactory
    {
        IUserLockoutManager Create();
    }
}
