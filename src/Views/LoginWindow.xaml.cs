/*
 * Runs the sign-in dialog. It checks the typed credentials, opens a session, confirms company
 * access, writes an audit entry and stores or clears a remembered username in a per-user local
 * file. On load the saved name is filled in. Enter in the username box moves to the password box,
 * and Enter there or the button runs TryLogin. If any step after SignIn throws, the session is
 * signed out again, so a failed check never leaves a user signed in while the dialog stays open.
 */
using System;
using System.IO;
using System.Windows;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views
{
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
            Loaded += (_, _) =>
            {
                UsernameBox.Text = LoadRememberedUsername();
                // With a remembered name the cursor starts in the password box, so the user only
                // has to type the password.
                if (UsernameBox.Text.Length > 0) PasswordBox.Focus(); else UsernameBox.Focus();
            };
        }

        /// <summary>
        /// The path is rebuilt on every access and points under the user's local application data
        /// folder.
        /// </summary>
        private static string PreferencePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IxvoLor",
            "remembered-username.txt");

        private static string LoadRememberedUsername()
        {
            // A missing or unreadable file gives an empty name. Surrounding whitespace is trimmed,
            // so a trailing newline never reaches the box.
            try { return File.Exists(PreferencePath) ? File.ReadAllText(PreferencePath).Trim() : ""; }
            catch (IOException) { return ""; }
            catch (UnauthorizedAccessException) { return ""; }
        }

        private static void SaveRememberedUsername(string name)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PreferencePath)!);
                // A blank name deletes the file instead of writing an empty one, which is how an
                // unchecked box forgets the stored username.
                if (string.IsNullOrWhiteSpace(name))
                {
                    if (File.Exists(PreferencePath)) File.Delete(PreferencePath);
                }
                else File.WriteAllText(PreferencePath, name.Trim());
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private void Login_Click(object sender, RoutedEventArgs e) => TryLogin();

        private void PasswordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter) TryLogin();
        }


        private void UsernameBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter) PasswordBox.Focus();
        }

        private void TryLogin()
        {
            var result = UserSecurityService.Authenticate(UsernameBox.Text, PasswordBox.Password);
            // A failed result, or a success with no user, shows the service message and clears
            // only the password, so the username can be reused.
            if (!result.Success || result.User == null)
            {
                StatusText.Text = result.Message;
                StatusText.Visibility = Visibility.Visible;
                PasswordBox.Clear();
                PasswordBox.Focus();
                return;
            }

            SessionService.SignIn(result.User);
            try
            {
                // These steps run after SignIn, and any exception from them is handled by the
                // catch below, which signs the user out.
                PermissionService.EnsureActiveCompanyAccess();
                AuditService.Log("LOGIN", "Security", result.User.Username, $"Signed in as {result.User.Role}");
                // Saves the username the service returned rather than the typed text. An unchecked
                // box passes "", which deletes the file.
                SaveRememberedUsername(RememberUsernameBox.IsChecked == true ? result.User.Username : "");
                // Setting DialogResult closes the modal window and returns true to the caller.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                SessionService.SignOut();
                StatusText.Text = ex.Message;
                StatusText.Visibility = Visibility.Visible;
            }
        }
    }
}
