using System;

namespace ScrumFactory.Services.AuthProviders
{
    /// <summary>
    /// An authentication provider that the login dialogs sign in through; their caller hands it in.
    /// </summary>
    public interface IOAuthProvider
    {
        string ProviderName { get; }

        string LoginUrl { get; }

        /// <summary>
        /// Reads the token from a page that the login window loaded; false while the page holds none.
        /// </summary>
        bool GetAuthorizationToken(Uri uri, string pageTitle);

        /// <summary>
        /// Validates a user and password typed into the client side dialog.
        /// </summary>
        bool GetAuthorizationToken(string user, string password);

        void GetAccesToken();
    }
}
