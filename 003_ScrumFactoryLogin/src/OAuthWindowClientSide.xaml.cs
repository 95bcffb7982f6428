/*
 * Shows a modal user name and password window for one auth provider and records the typed user
 * name as MemberUId once the provider accepts the credentials. ShowDialog(provider) must run
 * first, because the button handler uses the provider it stores.
 */
using ScrumFactory.Services.AuthProviders;
using ScrumFactory.Login.Properties;
using System.Windows;
using System.Windows.Controls;

namespace ScrumFactory.Login
{
    public partial class OAuthWindowClientSide : Window
    {
        IOAuthProvider provider;

        public OAuthWindowClientSide()
        {
            InitializeComponent();
        }

        public string MemberUId
        {
            get;
            private set;
        }

        /// <summary>
        /// A null provider returns without showing the window, leaving MemberUId unset.
        /// </summary>
        public void ShowDialog(IOAuthProvider provider)
        {
            if (provider == null)
                return;
            this.provider = provider;
            this.Title = provider.ProviderName;
            this.badLogin.Text = string.Format(Properties.Resources.Factory_could_not_validate_credentials, provider.ProviderName);
            this.badLogin.Visibility = Visibility.Hidden;
            this.ShowDialog();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Hides the error from an earlier failed attempt while the new credentials are
            // checked.
            this.badLogin.Visibility = Visibility.Hidden; 
            bool valid = this.provider.GetAuthorizationToken(this.user.Text, this.pass.Password);
            if (valid)
            {
                // MemberUId is assigned only here, so it stays null if the window closes without a
                // successful login.
                this.MemberUId = this.user.Text;
                this.Close();
            }
            else
                this.badLogin.Visibility = Visibility.Visible; 
        }
    }
}
