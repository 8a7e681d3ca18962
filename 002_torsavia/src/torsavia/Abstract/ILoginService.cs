/*
 * Phone login flow in the order the parameters require: get a session, request an image code for
 * it, request a message code with the session, phone number and image code, exchange the phone
 * number and message code for a token, then fetch the user. RefreshToken returns a new token
 * through new_token and reports success as a bool.
 */
using System;
using System.Collections.Generic;

namespace torsavia.Abstract
{


    public interface ILoginService
    {
        /// <summary>
        /// IsReady and Ready let a caller act now or wait until the service is available, for
        /// example before reading Countries.
        /// </summary>
        bool IsReady { get; }
        event EventHandler Ready;
        IEnumerable<Country> Countries { get; }
        string AccessToken { get; }
        void UserLogin(string token);
        void UserLogout();

        IEnumerable<Country> RequestCountries();
        string RequestSession();
        /// <summary>
        /// The image code is returned as object, so its concrete type is left to the
        /// implementation.
        /// </summary>
        object RequestImageCode(string session);
        string RequestMessageCode(string session, string phoneNumber, string imageCode);

        string RequestToken(string phoneNmuber, string messageCode);

        UserResult RequestUser(string accessToken);

        //用refreshToken换取新的token
        bool RefreshToken(string refreshToken, out string new_token);
    }
}
