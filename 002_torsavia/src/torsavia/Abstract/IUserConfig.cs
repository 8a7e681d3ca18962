/*
 * Read-only login state and profile fields of the user, replaced through UpdateUser with a
 * UserResult.
 */
using Calabash.Util;
using Newtonsoft.Json;

namespace torsavia.Abstract
{
    public interface IUserConfig
    {
        bool IsLogin { get; }
        string Id { get; }
        string NickName { get; }
        string FaceUrl { get; }
        string Phone { get; }
        bool UpdateUser(UserResult user);
    }
}
