/*
 * Shows a login window that signs the user in through AuthService and can remember the email and
 * password on disk. On construction it fills the fields from the saved credentials file, if that
 * file can be read, and shows the assembly version. A successful login saves or deletes that file
 * depending on the remember-me box, sets IsAuthenticated and closes the window, so a caller reads
 * IsAuthenticated after the window returns. The email is stored as Base64 of its UTF-8 bytes, and
 * the password is encrypted with Windows DPAPI for the current user and then Base64-encoded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

using ElviRel;
using Microsoft.Win32;

namespace ElviRel.Auth
{
    public partial class LoginWindow : Window
    {

        /// <summary>
        /// Saving, loading and deleting all use AuthService's path, so this window and AuthService
        /// work on the same file.
        /// </summary>
        private static string CredentialsPath => AuthService.CredentialsPath;

        /// <summary>
        /// Stays false unless a login succeeds, so closing the window any other way leaves it
        /// false.
        /// </summary>
        public bool IsAuthenticated { get; private set; } = false;

        public LoginWindow()
        {
            InitializeComponent();
            // Has to run after InitializeComponent because it writes into UserNameBox, PasswordBox
            // and RememberMeCheckBox.
            LoadSavedCredentials();

            var version = Assembly.GetExecutingAssembly().GetName().Version;
            // The version can be null, and then VersionRun keeps its existing text.
            if (version != null)
            {
                // Joins the four version parts with decrypted separator strings into one line of
                // text.
                VersionRun.Text = StringCipher.DecryptString(Module.btx.jbk, Module.dh.dux, Module.dg.duv) + version.Major + StringCipher.DecryptString(Module.bty.jbm, Module.dh.dux, Module.dg.duv) + version.Minor + StringCipher.DecryptString(Module.btz.jbo, Module.dh.dux, Module.dg.duv) + version.Build + StringCipher.DecryptString(Module.bua.jbq, Module.dh.dux, Module.dg.duv) + version.Revision;
            }
        }

        /// <summary>
        /// The button is disabled before the await so a second click cannot start a parallel login.
        /// It is re-enabled only on failure, because success closes the window.
        /// </summary>
        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            LoginButton.IsEnabled = false;
            LoginButton.Content = StringCipher.DecryptString(Module.DataBlock21.Bytes21, Module.dh.dux, Module.dg.duv);
            StatusText.Text = StringCipher.DecryptString(Module.DataBlock22.Bytes22, Module.dh.dux, Module.dg.duv);

            // The email is trimmed, but the password is passed exactly as typed.
            string email = UserNameBox.Text.Trim();
            string password = PasswordBox.Password;

            bool success = await AuthService.TryLoginAsync(email, password);

            if (success)
            {

                // IsChecked is a nullable bool, so an indeterminate box counts as unchecked and
                // deletes any saved file.
                if (RememberMeCheckBox.IsChecked == true)
                {
                    SaveCredentials(email, password);
                }
                else
                {
                    DeleteCredentials();
                }

                this.IsAuthenticated = true;
                this.Close();
            }
            else
            {
                // Shows AuthService's own error message when it set one, and otherwise a fixed
                // fallback message.
                StatusText.Text = string.IsNullOrEmpty(AuthService.LastLoginError) ? StringCipher.DecryptString(Module.DataBlock23.Bytes23, Module.dh.dux, Module.dg.duv) : AuthService.LastLoginError;
                LoginButton.IsEnabled = true;
                LoginButton.Content = StringCipher.DecryptString(Module.DataBlock24.Bytes24, Module.dh.dux, Module.dg.duv);
            }
        }

        /// <summary>
        /// Sends a reset request for the email in the box. The only check is that the email is not
        /// empty after trimming; its format is not checked.
        /// </summary>
        private async void BtnForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            string email = UserNameBox.Text.Trim();
            if (string.IsNullOrEmpty(email))
            {
                StatusText.Text = StringCipher.DecryptString(Module.DataBlock25.Bytes25, Module.dh.dux, Module.dg.duv);
                UserNameBox.Focus();
                return;
            }

            StatusText.Text = StringCipher.DecryptString(Module.DataBlock26.Bytes26, Module.dh.dux, Module.dg.duv);
            // The status text turns gray while the request runs and red if it fails.
            StatusText.Foreground = Brushes.Gray;

            bool success = await AuthService.RequestPasswordResetAsync(email);

            if (success)
            {
                // The message is built as a decrypted prefix, then the email, then a decrypted
                // suffix.
                MessageBox.Show(StringCipher.DecryptString(Module.DataBlock27.Bytes27, Module.dh.dux, Module.dg.duv) + email + StringCipher.DecryptString(Module.DataBlock28.Bytes28, Module.dh.dux, Module.dg.duv),
                                StringCipher.DecryptString(Module.DataBlock29.Bytes29, Module.dh.dux, Module.dg.duv),
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                StatusText.Text = StringCipher.DecryptString(Module.DataBlock30.Bytes30, Module.dh.dux, Module.dg.duv);
            }
            else
            {
                StatusText.Text = StringCipher.DecryptString(Module.DataBlock31.Bytes31, Module.dh.dux, Module.dg.duv);
                StatusText.Foreground = Brushes.Red;
            }
        }

        /// <summary>
        /// Failures are logged and swallowed, so a login still completes when the file cannot be
        /// written.
        /// </summary>
        private void SaveCredentials(string email, string password)
        {
            try
            {
                // The property names here must decrypt to the same names that LoadSavedCredentials
                // looks up, or the saved file will not load.
                var data = new Dictionary<string, string>
                {
                    [StringCipher.DecryptString(Module.bub.jbs, Module.dh.dux, Module.dg.duv)] = Convert.ToBase64String(Encoding.UTF8.GetBytes(email)),
                    [StringCipher.DecryptString(Module.buc.jbu, Module.dh.dux, Module.dg.duv)] = ProtectPassword(password)
                };

                string dir = Path.GetDirectoryName(CredentialsPath);
                Utils.Logger.Info(StringCipher.DecryptString(Module.bud.jbw, Module.dh.dux, Module.dg.duv) + CredentialsPath);
                // CreateDirectory does nothing when the folder already exists, so repeated saves
                // do not fail here.
                Directory.CreateDirectory(dir);
                File.WriteAllText(CredentialsPath, JsonSerializer.Serialize(data));
                Utils.Logger.Info(StringCipher.DecryptString(Module.bue.jby, Module.dh.dux, Module.dg.duv) + File.Exists(CredentialsPath));
            }
            catch (Exception ex)
            {
                Utils.Logger.Error(StringCipher.DecryptString(Module.buf.jca, Module.dh.dux, Module.dg.duv), ex);
            }
        }

        /// <summary>
        /// A read or decode failure, such as malformed JSON, a missing property or bad Base64, is
        /// logged and the file is deleted. Both values are decoded before any box is filled, so the
        /// boxes stay empty in that case.
        /// </summary>
        private void LoadSavedCredentials()
        {
            try
            {
                Utils.Logger.Info(StringCipher.DecryptString(Module.bug.jcc, Module.dh.dux, Module.dg.duv) + CredentialsPath);
                if (!File.Exists(CredentialsPath))
                {
                    Utils.Logger.Info(StringCipher.DecryptString(Module.buh.jce, Module.dh.dux, Module.dg.duv));
                    return;
                }

                var json = File.ReadAllText(CredentialsPath);
                // The using declaration disposes the JsonDocument at the end of the method, after
                // the strings have been copied out.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                string email = Encoding.UTF8.GetString(Convert.FromBase64String(root.GetProperty(StringCipher.DecryptString(Module.bui.jcg, Module.dh.dux, Module.dg.duv)).GetString()));
                string password = UnprotectPassword(root.GetProperty(StringCipher.DecryptString(Module.buj.jci, Module.dh.dux, Module.dg.duv)).GetString());

                UserNameBox.Text = email;
                PasswordBox.Password = password;
                // Ticking the box here means a later successful login saves the credentials again
                // unless the user unticks it.
                RememberMeCheckBox.IsChecked = true;

                Utils.Logger.Info(StringCipher.DecryptString(Module.buk.jck, Module.dh.dux, Module.dg.duv) + email);
            }
            catch (Exception ex)
            {
                Utils.Logger.Error(StringCipher.DecryptString(Module.bul.jcm, Module.dh.dux, Module.dg.duv), ex);
                DeleteCredentials();
            }
        }

        /// <summary>
        /// CurrentUser scope ties the encrypted bytes to the Windows account, so another user
        /// cannot decrypt them. No extra entropy is passed.
        /// </summary>
        private static string ProtectPassword(string password)
        {
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }

        /// <summary>
        /// Reverses ProtectPassword. The Base64 decode sits outside the try, so bad Base64 throws
        /// to LoadSavedCredentials, while bytes that DPAPI rejects are read as plain UTF-8.
        /// </summary>
        private static string UnprotectPassword(string stored)
        {
            byte[] data = Convert.FromBase64String(stored);
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));
            }
            catch (CryptographicException)
            {
                // Files written by earlier versions hold the password as plain Base64.
                return Encoding.UTF8.GetString(data);
            }
        }

        /// <summary>
        /// Failures such as a locked file are logged rather than thrown.
        /// </summary>
        private void DeleteCredentials()
        {
            try
            {
                if (File.Exists(CredentialsPath))
                {
                    File.Delete(CredentialsPath);
                    Utils.Logger.Info(StringCipher.DecryptString(Module.bum.jco, Module.dh.dux, Module.dg.duv));
                }
            }
            catch (Exception ex)
            {
                Utils.Logger.Error(StringCipher.DecryptString(Module.bun.jcq, Module.dh.dux, Module.dg.duv), ex);
            }
        }

        /// <summary>
        /// Opens the link's absolute URI through the shell, which hands it to the registered
        /// handler. The process handle is disposed at once because nothing waits on it.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                };
                Process.Start(psi)?.Dispose();
                // Handled is set only when the launch succeeded; a failure is logged as a warning
                // with the exception message.
                e.Handled = true;
            }
            catch (Exception ex)
            {
                Utils.Logger.Warn(StringCipher.DecryptString(Module.buo.jcs, Module.dh.dux, Module.dg.duv) + ex.Message);
            }
        }
    }
}
