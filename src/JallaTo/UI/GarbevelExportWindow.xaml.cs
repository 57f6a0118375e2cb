/*
 * Runs the export dialog: the user signs in, picks a project, then exports the open Revit document
 * locally and optionally uploads the result. On load, a saved session id from the incoming
 * settings is restored by asking the server for the project list; sign-in does the same after a
 * login call. The signed-in flag, the session id and the selected project together decide whether
 * Export is enabled, and ClearSession resets all three at once. On Export the window checks the
 * session, replaces Settings with a fresh object and saves it, runs the export pipeline, then
 * optionally uploads. It closes with a true DialogResult unless the export itself fails or throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using JallaTo.Services;

namespace JallaTo.UI
{
    public partial class GarbevelExportWindow : Window
    {
        private readonly Document _document;
        private readonly string _platformUrl;
        /// <summary>
        /// Online export needs both _signedIn and a non-blank _sessionId; ClearSession resets them
        /// together with the project list.
        /// </summary>
        private bool _signedIn;
        /// <summary>
        /// This guard stops the two password controls from echoing each other's change events back
        /// and forth while one copies into the other.
        /// </summary>
        private bool _syncingPassword;
        /// <summary>
        /// The public getter exposes the final choices. OnExport replaces the whole object rather
        /// than editing it.
        /// </summary>
        public GarbevelExportSettings Settings { get; private set; }
        private string _sessionId = "";

        /// <summary>
        /// Reads whichever password control is currently shown. The null check covers calls made
        /// before the checkbox exists.
        /// </summary>
        private string CurrentPassword =>
            ChkShowPassword != null && ChkShowPassword.IsChecked == true
                ? TxtPasswordVisible.Text
                : TxtPassword.Password;

        public GarbevelExportWindow(UIApplication uiApp, Document document, GarbevelExportSettings settings)
        {
            WpfBootstrap.EnsureApplication();
            InitializeComponent();
            _document = document;
            Settings = settings ?? new GarbevelExportSettings();
            // The address is normalized once here and reused for every server call. A blank
            // setting falls back to ResolvePlatformUrl.
            _platformUrl = GarbevelApiConfig.NormalizePlatformUrl(string.IsNullOrWhiteSpace(Settings.PlatformUrl)
                ? GarbevelApiConfig.ResolvePlatformUrl()
                : Settings.PlatformUrl.Trim());

            TxtEmail.Text = Settings.UserEmail ?? "";
            TxtExportDir.Text = Settings.ExportDirectory ?? "";
            ChkUpload.IsChecked = Settings.UploadAfterExport;
            _sessionId = Settings.SessionId ?? "";

            // Export availability is recomputed whenever the project or the publish choice
            // changes, and once right away so the button starts in the correct state.
            CmbProject.SelectionChanged += (_, __) => UpdateExportButtonState();
            ChkUpload.Checked += (_, __) => UpdateExportButtonState();
            ChkUpload.Unchecked += (_, __) => UpdateExportButtonState();
            UpdateExportButtonState();
        }

        private void UpdateExportButtonState()
        {
            // Local-only export is always allowed. Online export needs sign-in, a project with a
            // positive Id and a non-blank session id. For example, being signed in with project Id
            // 7 but an empty session id leaves Export disabled.
            var publishOnline = ChkUpload.IsChecked == true;
            var project = CmbProject.SelectedItem as GarbevelProjectOption;
            var hasProject = project != null && project.Id > 0;
            BtnExport.IsEnabled = publishOnline
                ? (_signedIn && hasProject && !string.IsNullOrWhiteSpace(_sessionId))
                : true;
        }

        private void ClearSession(bool persist = true)
        {
            _signedIn = false;
            _sessionId = "";
            CmbProject.IsEnabled = false;
            CmbProject.ItemsSource = null;
            CmbProject.SelectedItem = null;
            // Also resets GarbevelPlatformSession, which RestoreSessionAsync and OnExport fill
            // through ApplySession.
            GarbevelPlatformSession.Reset();
            // With persist set, the blank session id is written to the config store, so the next
            // window opens signed out.
            if (persist)
            {
                Settings.SessionId = "";
                GarbevelConfigStore.Save(Settings);
            }
            UpdateExportButtonState();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // With no saved session the window stays signed out, and local export remains usable.
            if (string.IsNullOrWhiteSpace(_sessionId))
            {
                SetStatus("Sign in to publish online. You can still export locally if you turn off “Publish to Melnomex”.");
                UpdateExportButtonState();
                return;
            }

            SetStatus("Restoring your session…");
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the control
            // updates in RestoreSessionAsync require.
            await RestoreSessionAsync().ConfigureAwait(true);
        }

        public void SetStatus(string text)
        {
            // Calls from other threads are marshalled synchronously to the dispatcher, so this
            // method works from any thread, including as a progress callback.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => SetStatus(text));
                return;
            }

            TxtStatus.Text = text ?? "";
        }

        private async Task RestoreSessionAsync()
        {
            // The saved id is applied to a freshly reset session, and loading projects doubles as
            // the check that the id is still valid. Any failure clears the session and persists
            // the empty id.
            GarbevelPlatformSession.Reset();
            GarbevelPlatformSession.ApplySession(_platformUrl, _sessionId);

            var loaded = await GarbevelPlatformClient.LoadProjectsWithFallbackAsync(_platformUrl).ConfigureAwait(true);
            if (!loaded.Success)
            {
                ClearSession(persist: true);
                SetStatus(loaded.Message);
                return;
            }

            _signedIn = true;
            // Reselects the last project, using ProjectId if it is positive and PresentationId
            // otherwise. With ProjectId 0 and PresentationId 12, project 12 is selected if it is
            // listed, and the first project if not.
            var selectedId = Settings.ProjectId > 0 ? Settings.ProjectId : Settings.PresentationId;
            ApplyProjects(loaded.Projects, selectedId);
            SetStatus("Signed in as " + (Settings.UserEmail != "" ? Settings.UserEmail : "your account") + ". " + loaded.Message);
            UpdateExportButtonState();
        }

        private void ApplyProjects(IList<GarbevelProjectOption> items, int selectedId)
        {
            // A null list is treated as empty. With no projects the combo stays disabled and
            // online export stays blocked.
            var list = items ?? new List<GarbevelProjectOption>();
            CmbProject.ItemsSource = list;
            CmbProject.IsEnabled = list.Count > 0;

            if (list.Count == 0)
            {
                CmbProject.SelectedItem = null;
                UpdateExportButtonState();
                return;
            }

            // Falls back to the first project when no Id matches. Sign-in passes 0, so it gets the
            // first project unless some project has Id 0.
            var match = list.FirstOrDefault(p => p.Id == selectedId) ?? list[0];
            CmbProject.SelectedItem = match;
            UpdateExportButtonState();
        }

        private async void OnSignIn(object sender, RoutedEventArgs e)
        {
            // The button stays disabled during the server round trips to block a second sign-in.
            // The finally block re-enables it on every path and refreshes the Export state.
            BtnSignIn.IsEnabled = false;
            SetStatus("Signing in to " + _platformUrl + "…");

            try
            {
                var login = await GarbevelPlatformClient.LoginAsync(
                    _platformUrl,
                    TxtEmail.Text?.Trim(),
                    CurrentPassword).ConfigureAwait(true);

                if (!login.Success)
                {
                    ClearSession(persist: true);
                    SetStatus("Sign-in failed: " + login.Message);
                    return;
                }

                _signedIn = true;
                // If the login result carries no session id, the id is read back from the shared
                // session for this address.
                _sessionId = login.SessionId ?? GarbevelPlatformSession.CaptureSessionId(_platformUrl);
                Settings.UserEmail = login.UserEmail ?? TxtEmail.Text?.Trim();
                Settings.SessionId = _sessionId;

                SetStatus("Loading your projects…");
                var loaded = await GarbevelPlatformClient.LoadProjectsWithFallbackAsync(_platformUrl).ConfigureAwait(true);
                // A successful login still counts as a failure if the projects cannot load. The
                // session is then cleared so Export cannot use it.
                if (!loaded.Success)
                {
                    ClearSession(persist: true);
                    SetStatus("Signed in, but projects could not load: " + loaded.Message);
                    return;
                }

                ApplyProjects(loaded.Projects, 0);
                var who = login.UserName != "" ? login.UserName : login.UserEmail;
                SetStatus("Signed in as " + who + ". " + loaded.Message);
                // Settings, including the new session id, are saved only after both the login and
                // the project load succeed.
                GarbevelConfigStore.Save(Settings);
            }
            finally
            {
                BtnSignIn.IsEnabled = true;
                UpdateExportButtonState();
            }
        }

        private void OnToggleShowPassword(object sender, RoutedEventArgs e)
        {
            if (TxtPassword == null || TxtPasswordVisible == null)
            {
                return;
            }

            // Copies the value from the control being hidden into the one being shown. The flag
            // makes the change handlers ignore these writes.
            _syncingPassword = true;
            try
            {
                if (ChkShowPassword.IsChecked == true)
                {
                    TxtPasswordVisible.Text = TxtPassword.Password;
                    TxtPassword.Visibility = Visibility.Collapsed;
                    TxtPasswordVisible.Visibility = Visibility.Visible;
                    return;
                }

                TxtPassword.Password = TxtPasswordVisible.Text;
                TxtPasswordVisible.Visibility = Visibility.Collapsed;
                TxtPassword.Visibility = Visibility.Visible;
            }
            finally
            {
                _syncingPassword = false;
            }
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            // Skips echoes from the other control, as well as events raised before the visible
            // text box exists.
            if (_syncingPassword || TxtPasswordVisible == null)
            {
                return;
            }

            _syncingPassword = true;
            TxtPasswordVisible.Text = TxtPassword.Password;
            _syncingPassword = false;
        }

        private void OnPasswordVisibleChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_syncingPassword || TxtPassword == null)
            {
                return;
            }

            _syncingPassword = true;
            TxtPassword.Password = TxtPasswordVisible.Text;
            _syncingPassword = false;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private async void OnExport(object sender, RoutedEventArgs e)
        {
            var selected = CmbProject.SelectedItem as GarbevelProjectOption;
            var publishOnline = ChkUpload.IsChecked == true;

            // All online checks run before any state changes, so each warning returns with the
            // form untouched.
            if (publishOnline)
            {
                if (!_signedIn || string.IsNullOrWhiteSpace(_sessionId))
                {
                    GarbevelMessageWindow.Show(this, "Sign in required", "Sign in and choose a project before publishing online.", GarbevelMessageKind.Warning);
                    return;
                }

                if (selected == null || selected.Id <= 0)
                {
                    GarbevelMessageWindow.Show(this, "Choose a project", "No project selected. Ask an administrator to assign you in GARBEVEL Studio → Projects or Team.", GarbevelMessageKind.Warning);
                    return;
                }

                // The session is applied before validation. If the check fails, the session is
                // cleared and the empty id is persisted.
                GarbevelPlatformSession.ApplySession(_platformUrl, _sessionId);
                SetStatus("Checking your session…");
                var tokenOk = await GarbevelPlatformClient.ValidateSessionAsync(_platformUrl).ConfigureAwait(true);
                if (!tokenOk)
                {
                    ClearSession(persist: true);
                    GarbevelMessageWindow.Show(this, "Session expired", "Your Melnomex session expired. Sign in again before publishing online.", GarbevelMessageKind.Warning);
                    return;
                }
            }

            // Inside this initializer, Settings still refers to the previous object, so the old
            // ids and titles carry over when no project is selected. ProjectId and PresentationId
            // both receive the selected Id. A local-only export keeps the previously stored
            // session id rather than the current one.
            Settings = new GarbevelExportSettings
            {
                PlatformUrl = _platformUrl,
                ProjectId = selected != null ? selected.Id : Settings.ProjectId,
                ProjectTitle = selected != null ? selected.Label : Settings.ProjectTitle,
                PresentationId = selected != null ? selected.Id : Settings.PresentationId,
                PresentationTitle = selected != null ? selected.Label : Settings.PresentationTitle,
                ExportDirectory = TxtExportDir.Text?.Trim(),
                UploadAfterExport = publishOnline,
                UserEmail = TxtEmail.Text?.Trim(),
                SessionId = publishOnline ? _sessionId : (Settings.SessionId ?? "")
            };

            if (publishOnline)
            {
                GarbevelPlatformSession.ApplySession(Settings.PlatformUrl, Settings.SessionId);
            }

            // Every input is locked for the export. ResetForm undoes this on the failure paths,
            // while the success path closes the window.
            BtnExport.IsEnabled = false;
            BtnCancel.IsEnabled = false;
            BtnSignIn.IsEnabled = false;
            TxtEmail.IsEnabled = false;
            TxtPassword.IsEnabled = false;
            TxtPasswordVisible.IsEnabled = false;
            ChkShowPassword.IsEnabled = false;
            CmbProject.IsEnabled = false;
            TxtExportDir.IsEnabled = false;
            ChkUpload.IsEnabled = false;

            try
            {
                // Settings are saved before the export starts, so the choices persist even if the
                // export or the upload fails.
                GarbevelConfigStore.Save(Settings);
                var progress = new Progress<string>(SetStatus);

                // The pipeline runs synchronously on the UI thread and reports status through
                // progress. A failure result keeps the window open and unlocks the form.
                var export = GarbevelExportPipeline.Run(_document, Settings, progress);

                if (!export.Success)
                {
                    GarbevelMessageWindow.Show(this, "Could not prepare your model", export.ErrorMessage ?? "Please try again. If the problem continues, contact your Melnomex support.", GarbevelMessageKind.Warning);
                    ResetForm();
                    return;
                }

                if (Settings.UploadAfterExport)
                {
                    SetStatus("Publishing to Melnomex…");
                    // GetResult blocks the UI thread until the upload ends. Starting the async
                    // upload through Task.Run keeps its continuations off the blocked UI context.
                    var upload = Task.Run(() => GarbevelUploadClient.UploadExportAsync(export, Settings))
                        .GetAwaiter().GetResult();

                    if (!upload.Success)
                    {
                        GarbevelMessageWindow.Show(this,
                            "Saved on your computer",
                            "Your model was saved locally, but the online upload did not finish.\n\n" +
                            upload.Message +
                            "\n\nSign in again or verify that you still have access to this project.",
                            GarbevelMessageKind.Warning);
                        // A failed upload still closes the window with a true result, because the
                        // local files were written.
                        DialogResult = true;
                        Close();
                        return;
                    }
                }

                var headline = Settings.UploadAfterExport ? "Your model is on Melnomex" : "Your model is saved";
                var body = Settings.UploadAfterExport
                    ? "Everything uploaded successfully to project \"" + Settings.ProjectTitle + "\"."
                    : "The 3D files were saved on your computer. You can upload them to Melnomex later.";
                body += "\n\nItems in the 3D view: " + export.ElementCount.ToString();
                body += "\n\nSaved to:\n" + export.ExportDirectory;
                GarbevelMessageWindow.Show(this, headline, body, GarbevelMessageKind.Success);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // An exception from saving, exporting or uploading shows its message and unlocks
                // the form instead of closing it.
                GarbevelMessageWindow.Show(this, "Something went wrong", ex.Message, GarbevelMessageKind.Error);
                ResetForm();
            }
        }

        private void ResetForm()
        {
            BtnCancel.IsEnabled = true;
            BtnSignIn.IsEnabled = true;
            TxtEmail.IsEnabled = true;
            TxtPassword.IsEnabled = true;
            TxtPasswordVisible.IsEnabled = true;
            ChkShowPassword.IsEnabled = true;
            // The project list is re-enabled only when the user is signed in and projects are
            // loaded. Export is then recomputed by the same rule used everywhere else.
            CmbProject.IsEnabled = _signedIn && CmbProject.Items.Count > 0;
            TxtExportDir.IsEnabled = true;
            ChkUpload.IsEnabled = true;
            UpdateExportButtonState();
        }
    }
}
