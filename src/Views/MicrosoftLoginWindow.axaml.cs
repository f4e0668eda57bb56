/*
 * Collects tenant, app and user details, offers saved credential sets, and checks them against
 * Microsoft 365 before returning. SignInAsync first obtains a Graph token with the client secret,
 * then looks up the target as a mailbox or a group. On success the sign-in handler saves the
 * credentials, fills Credentials, TargetMailbox and SelectedServer, and closes with Ok. On failure
 * it closes with Error and ErrorMessage; the close button gives Cancel, and callers read these
 * after ShowDialog returns.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Azure.Core;
using Azure.Identity;
using GarbeRen.Helpers;
using GarbeRen.Helpers.Enums;
using GarbeRen.Models;
using GarbeRen.Services;

namespace GarbeRen.Views
{
    public partial class MicrosoftLoginWindow : Window
    {
        /// <summary>
        /// The window creates its own settings store for saved credential sets.
        /// </summary>
        private readonly ISettingsService _settings = new SettingsService();

        public MicrosoftLoginWindow()
        {
            InitializeComponent();
            Opened += Window_Opened;
        }

        /// <summary>Set by the caller: a group address is checked as a group, anything else as a mailbox.</summary>
        public MailboxType SelectedMailboxOption { get; set; }

        public DialogResult Result { get; private set; }

        public Credentials Credentials { get; private set; } = new();

        public string SelectedServer { get; private set; }

        public string TargetMailbox { get; private set; }

        /// <summary>Why the sign-in failed (for the callers' logs).</summary>
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// Checks the app credentials against Microsoft 365: a token, then the mailbox (or group).
        /// Returns null when they are fine, else the reason.
        /// </summary>
        public static async Task<string?> SignInAsync(Credentials credentials, string targetMailbox, MailboxType mailboxType)
        {
            try
            {
                // This step only proves that the tenant, client ID and secret yield a token for
                // the Graph default scope; the username is not used here.
                var appCredential = new ClientSecretCredential(credentials.TenantId, credentials.ClientId, credentials.ClientSecret);
                var tokenRequest = new TokenRequestContext(new[] { "https://graph.microsoft.com/.default" });
                await appCredential.GetTokenAsync(tokenRequest, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // The innermost exception's message is reported, not the wrapper's.
                return "The app credentials were refused: " + ex.GetBaseException().Message;
            }

            string mailboxKind = mailboxType == MailboxType.Group ? "group" : "mailbox";
            try
            {
                using var graphClient = GraphOfficeHelper.CreateGraphClient(credentials.ClientId, credentials.TenantId, credentials.ClientSecret);
                bool valid;
                if (mailboxType == MailboxType.Group)
                {
                    // Groups and mailboxes use different Graph lookups. A false answer and an
                    // exception produce different messages.
                    valid = await GraphOfficeHelper.IsGroupAddressValid(graphClient, targetMailbox);
                }
                else
                {
                    valid = await GraphOfficeHelper.ValidateCredentialsAsync(graphClient, targetMailbox);
                }

                if (valid)
                    return null;

                return $"The {mailboxKind} '{targetMailbox}' was not found in the organisation.";
            }
            catch (Exception ex)
            {
                return $"The {mailboxKind} '{targetMailbox}' could not be checked: {ex.Message}";
            }
        }

        private async void Window_Opened(object? sender, EventArgs e)
        {
            try
            {
                // A failed load leaves the list empty, and signing in still works with typed
                // values.
                SavedCredentialsBox.ItemsSource = await _settings.GetSavedCredentialsListAsync();
            }
            catch
            {
            }
        }

        private void SavedCredentials_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (SavedCredentialsBox.SelectedItem is not Credentials saved)
                return;

            TenantIdText.Text = saved.TenantId;
            ClientIdText.Text = saved.ClientId;
            // Picking a saved set overwrites the typed fields; the target mailbox and server are
            // left as they are.
            ClientSecretText.Text = saved.ClientSecret;
            UsernameText.Text = saved.Username;
        }

        private async void SignInButton_Click(object sender, RoutedEventArgs e)
        {
            var credentials = new Credentials
            {
                TenantId = TenantIdText.Text?.Trim(),
                ClientId = ClientIdText.Text?.Trim(),
                ClientSecret = ClientSecretText.Text?.Trim(),
                Username = UsernameText.Text?.Trim()
            };
            string target = TargetMailboxText.Text?.Trim();

            // All five values are required after trimming, and a missing one keeps the window
            // open.
            if (string.IsNullOrEmpty(credentials.TenantId) ||
                string.IsNullOrEmpty(credentials.ClientId) ||
                string.IsNullOrEmpty(credentials.ClientSecret) ||
                string.IsNullOrEmpty(credentials.Username) ||
                string.IsNullOrEmpty(target))
            {
                await MessageBox.ShowAsync(this, "Please enter the tenant ID, client ID, client secret, username and target mailbox.", "Message", false, "OK");
                return;
            }

            SignInButton.IsEnabled = false;
            StatusText.Text = "Signing in...";
            // Any failure closes the window with Error, and the caller shows or logs ErrorMessage.
            ErrorMessage = await SignInAsync(credentials, target, SelectedMailboxOption);
            if (ErrorMessage != null)
            {
                Result = DialogResult.Error;
                Close();
                return;
            }

            try
            {
                // A matching saved row's Id is passed so that the save updates it, and the Id the
                // store returns is kept. Save failures are ignored and do not stop the sign-in.
                credentials.Id = FindSavedCredentialsId(credentials);
                credentials.Id = await _settings.SaveCredentialsAsync(credentials);
            }
            catch
            {
            }

            Credentials = credentials;
            TargetMailbox = target;
            // A blank server field means outlook.office365.com.
            SelectedServer = string.IsNullOrWhiteSpace(ServerText.Text) ? "outlook.office365.com" : ServerText.Text.Trim();
            Result = DialogResult.Ok;
            Close();
        }

        // The same tenant, app and user saved before: their row is updated instead of a second one added.
        private int FindSavedCredentialsId(Credentials credentials)
        {
            // Returns 0 when nothing was loaded or the list is not of credentials.
            if (SavedCredentialsBox.ItemsSource is not IEnumerable<Credentials> savedList)
                return 0;

            foreach (var saved in savedList)
            {
                // The secret is not compared, so a new secret for the same tenant, app and user
                // matches the old row.
                if (saved.TenantId == credentials.TenantId &&
                    saved.ClientId == credentials.ClientId &&
                    saved.Username == credentials.Username)
                {
                    return saved.Id;
                }
            }

            return 0;
        }

        private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Result = DialogResult.Cancel;
            Close();
        }
    }
}
