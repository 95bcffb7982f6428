using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using ScrumFactory.Services.AuthProviders;

namespace ScrumFactory.Login
{
    /// <summary>
    /// Interaction logic for OAuthWindow.xaml
    /// </summary>
    public partial class OAuthWindow : Window
    {
        private IOAuthProvider provider = null;

        public OAuthWindow()
        {
            InitializeComponent();
            webView.ContextMenu = null;
            webView.LoadCompleted += new LoadCompletedEventHandler(webView_LoadCompleted);
        }

        public void ShowDialog(IOAuthProvider provider)
        {
            // Without a provider the dialog is never shown.
            if (provider == null) return;
            this.provider = provider;
            // Navigation starts first because ShowDialog blocks until the window closes.
            webView.Navigate(provider.LoginUrl);
            this.Owner = Application.Current.MainWindow;
            base.ShowDialog();
        }

        void webView_LoadCompleted(object sender, NavigationEventArgs e)
        {
            // Caso o provider tenha sido modificado durante a execução do processo de autenticação.
            // Pode acontecer por alguma interção do usuário, mas seria a primeira oportunidade de ocorrer.
            if (provider == null) return;

            // Document is a COM object, so Title is read through the dynamic binder.
            dynamic doc = webView.Document;
            if (doc == null) return;
            try
            {
                // A false result means this page holds no token yet; the dialog stays open until a
                // later page load yields one.
                if (!provider.GetAuthorizationToken(e.Uri, doc.Title))
                    return;
            }
            catch (Exception) { /*provider.GetAuthorizationToken dispara exceçao se a janela for fechada antes da validação*/ return; }

            provider.GetAccesToken();
            this.Close();
        }
    }
}
