/*
 * Holds the signed-in user's profile for the whole app as a singleton and updates it either from a
 * raw JSON response or from a UserResult. Each update either fills Id, NickName, FaceUrl and Phone
 * and sets IsLogin, or, on null, empty, unsuccessful or unparsable input, falls back to ResetUser
 * so no half-filled profile remains. A successful update also publishes UserUpdateSuccess on the
 * message bus ten seconds later from a background task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Calabash.Common;
using torsavia.Abstract;
using torsavia.Common;

namespace torsavia.Service
{
    [Inject(LifetimeType.Singleton)]
    public class UserConfig : IUserConfig
    {
        private readonly ILogger logger;
        private readonly IMessageBus messageBus;

        public UserConfig(ILoggerProvider loggerProvider, IMessageBus messageBus)
        {
            logger = loggerProvider.GetLogger(GetType().Name);
            this.messageBus = messageBus;
            // Starting from the reset state means every profile string is empty rather than null
            // and IsLogin stays false until an update succeeds.
            ResetUser();
        }

        void ResetUser()
        {
            IsLogin = false;
            Id = string.Empty;
            NickName = string.Empty;
            FaceUrl = string.Empty;
            Phone = string.Empty;
        }

        public bool UpdateUser(string json)
        {
            if(string.IsNullOrEmpty(json))
            {
                ResetUser();
                return false;
            }

            try
            {
                var response = JObject.Parse(json);
                // Expects an envelope with a boolean success flag and, on success, a data object
                // whose fields are looked up by name ignoring case.
                bool isSuccess = response["success"].Value<bool>();
                if (isSuccess)
                {
                    var jUser = response["data"].Value<JObject>();
                    var id = jUser.GetValue("id",StringComparison.OrdinalIgnoreCase).Value<string>();
                    string username = jUser.GetValue("username", StringComparison.OrdinalIgnoreCase).Value<string>();
                    Id = id; 
                    var nickname = jUser.GetValue("nickname", StringComparison.OrdinalIgnoreCase).Value<string>();
                    FaceUrl = jUser.GetValue("faceurl", StringComparison.OrdinalIgnoreCase).Value<string>();
                    Phone = jUser.GetValue("phone", StringComparison.OrdinalIgnoreCase).Value<string>();
                    if (!string.IsNullOrEmpty(nickname))
                    {
                        NickName = nickname;
                    }
                    else
                    {
                        // Without a nickname the phone is masked by keeping its first three
                        // characters and everything from index 7, e.g. 13812345678 gives
                        // 138****5678; a phone shorter than seven characters makes Substring
                        // throw, which the catch turns into a reset.
                        var p1 = Phone.Substring(0, 3);
                        var p3 = Phone.Substring(0 + 7);
                        var name = p1 + "****" + p3;
                        NickName = name;
                    }
                    IsLogin = true;

                    // 通知登录成功，延迟10秒，交给业务后再确认
                    Task.Run(() =>
                    {
                        Thread.Sleep(10*1000);
                        messageBus.Publish<UserUpdateSuccess>(new UserUpdateSuccess());
                    });
                    return true;
                }
                else
                {
                    ResetUser();
                    // The error text goes to the console, not to the logger used by the other
                    // overload.
                    Console.WriteLine(response["errors"].Value<string>());
                    return false;
                }
            }
            catch (Exception ex)
            {
                ResetUser();
                Console.WriteLine(ex.Message);
                return false;
            }
        }

        public bool UpdateUser(UserResult user)
        {
            if(user == null)
            {
                ResetUser();
                return false;
            }

            try
            {
                Id = user.Id;
                FaceUrl = user.FaceUrl;
                Phone = user.Phone;
                if (!string.IsNullOrEmpty(user.NickName))
                {
                    NickName = user.NickName;
                }
                else
                {
                    //把Number和区号分离
                    var p1 = Phone.Substring(0, Phone.Length - 8);
                    // Keeps all but the last eight characters, hides the next four and keeps the
                    // last four, e.g. 8613812345678 gives 86138****5678; a phone under eight
                    // characters makes Substring throw and the catch resets the user.
                    var p3 = Phone.Substring(p1.Length+4);
                    var name = p1 + "****" + p3;
                    NickName = name;
                }
                IsLogin = true;

                // 通知登录成功，延迟10秒，交给业务后再确认
                Task.Run(() =>
                {
                    Thread.Sleep(10*1000);
                    messageBus.Publish<UserUpdateSuccess>(new UserUpdateSuccess());
                });
                return true;
            }
            catch (Exception ex)
            {
                ResetUser();
                logger.Error("UpdateUser Exception:" + ex.Message);
                return false;
            }
        }

        public bool IsLogin { get;private set; }
        public string Id { get; private set; }
        public string NickName { get; private set; }
        public string FaceUrl { get; private set; }
        public string Phone { get; private set; }
    }
}
