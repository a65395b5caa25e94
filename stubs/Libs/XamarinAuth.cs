// Stands in for Xamarin.Auth: a plain sign-in that signs in the one local account at once, handing back fresh tokens.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Auth
{
    public delegate Task<string> GetUsernameAsyncFunc(IDictionary<string, string> accountProperties);

    public class Account
    {
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
    }

    public class AuthenticatorCompletedEventArgs : EventArgs
    {
        public AuthenticatorCompletedEventArgs(Account account) { Account = account; }
        public Account Account { get; }
        public bool IsAuthenticated => Account != null;
    }

    public class AuthenticatorErrorEventArgs : EventArgs
    {
        public AuthenticatorErrorEventArgs(string message) { Message = message; }
        public string Message { get; }
    }

    public abstract class Authenticator
    {
        public event EventHandler<AuthenticatorCompletedEventArgs> Completed;
#pragma warning disable CS0067 // the local sign-in does not fail
        public event EventHandler<AuthenticatorErrorEventArgs> Error;
#pragma warning restore CS0067
        internal abstract Account SignIn();
        internal void Run() => Completed?.Invoke(this, new AuthenticatorCompletedEventArgs(SignIn()));
    }

    public class OAuth2Authenticator : Authenticator
    {
        readonly string scope;
        /// <summary>
        /// Keeps only the scope; the client id, secret, URLs and username callback are ignored, and
        /// Login raises Completed before it returns, where the library shows a login page and
        /// completes after the user answers.
        /// </summary>
        public OAuth2Authenticator(string clientId, string clientSecret, string scope, Uri authorizeUrl, Uri redirectUrl, Uri accessTokenUrl, GetUsernameAsyncFunc getUsernameAsync = null, bool isUsingNativeUI = false)
        {
            this.scope = scope;
        }

        // The local account consents at once: a new access token (one hour) and refresh token.
        internal override Account SignIn()
        {
            var account = new Account();
            account.Properties["access_token"] = Guid.NewGuid().ToString("N");
            account.Properties["expires_in"] = "3600";
            account.Properties["refresh_token"] = Guid.NewGuid().ToString("N");
            account.Properties["scope"] = scope;
            account.Properties["token_type"] = "Bearer";
            return account;
        }
    }
}

namespace Xamarin.Auth.Presenters
{
    public class OAuthLoginPresenter
    {
        public void Login(Authenticator authenticator) => authenticator.Run();
    }
}
