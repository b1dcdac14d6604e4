/*
 * Backs a WPF credentials control whose Url, Username, Password and UseDefaultCredentials are
 * dependency properties, so XAML can bind to them. The password box pushes its text into Password
 * through PasswordChanged, because a PasswordBox exposes no bindable password property.
 * GetCredentials builds a NetworkCredential, while GetCredentialData copies the URL, user name and
 * password into a plain CredentialData object that is not tied to the control's dispatcher thread.
 */
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MigrateSharePointToWordPress.Controls
{
    /// <summary>
    /// Plain holder for the values read from the control; SharePointConnection's constructor takes
    /// one and reads its Url.
    /// </summary>
    public class CredentialData
    {
        public string Url { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public partial class Credentials
    {
        /// <summary>
        /// The string properties default to null and UseDefaultCredentials to false, so an
        /// untouched control has no URL or user and expects explicit credentials.
        /// </summary>
        public static readonly DependencyProperty UrlProperty = DependencyProperty.Register("Url", typeof(string), typeof(Credentials), new PropertyMetadata(null));
        public static readonly DependencyProperty UsernameProperty = DependencyProperty.Register("Username", typeof(string), typeof(Credentials), new PropertyMetadata(null));
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register("Password", typeof(string), typeof(Credentials), new PropertyMetadata(null));
        public static readonly DependencyProperty UseDefaultCredentialsProperty = DependencyProperty.Register("UseDefaultCredentials", typeof(bool), typeof(Credentials), new PropertyMetadata(false));

        public string Url
        {
            get => (string)GetValue(UrlProperty);
            set => SetValue(UrlProperty, value);
        }

        public string Username
        {
            get => (string)GetValue(UsernameProperty);
            set => SetValue(UsernameProperty, value);
        }

        /// <summary>
        /// The PasswordBox cannot be bound, so PasswordChanged copies its password here.
        /// </summary>
        public string Password
        {
            get => (string)GetValue(PasswordProperty);
            set => SetValue(PasswordProperty, value);
        }

        public bool UseDefaultCredentials
        {
            get => (bool)GetValue(UseDefaultCredentialsProperty);
            set => SetValue(UseDefaultCredentialsProperty, value);
        }

        public Color UsernameBorderColor { get; set; }
        public Color PasswordBorderColor { get; set; }
        public bool IsValid { get; set; }

        public Credentials()
        {
            InitializeComponent();
        }

        /// <summary>
        /// When UseDefaultCredentials is true, the current security context's credentials are
        /// returned and the input boxes are ignored. Otherwise the credential is built from the
        /// input controls directly, not from the Username and Password properties.
        /// </summary>
        public NetworkCredential GetCredentials()
        {
            if (UseDefaultCredentials)
                return CredentialCache.DefaultNetworkCredentials;
            else
                return new NetworkCredential(UsernameInput.Text, PasswordInput.Password);
        }

        private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
        {
            Password = PasswordInput.Password;
        }

        /// <summary>
        /// Checks the inputs only when explicit credentials are in use; a null or empty Username or
        /// Password sets IsValid to false. With default credentials chosen, IsValid keeps its
        /// previous value.
        /// </summary>
        private void ValidateControl(object sender, RoutedEventArgs e)
        {
            if (!UseDefaultCredentials)
            {
                if (string.IsNullOrEmpty(Username))
                    IsValid = false;

                if (string.IsNullOrEmpty(Password))
                    IsValid = false;
            }
        }

        /// <summary>
        /// Copies the three values in one call, so the caller gets a snapshot that later edits in
        /// the control do not change.
        /// </summary>
        public CredentialData GetCredentialData()
        {
            return new CredentialData()
            {
                Url = Url,
                Username = Username,
                Password = Password
            };
        }
    }
}
