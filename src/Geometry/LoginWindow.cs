/*
 * Builds a fixed-size modal dialog entirely in code that shows the state held by SessionManager
 * and lets the user sign in, re-check the session, confirm a password or sign out. The constructor
 * builds two panels: a signed-in panel and a password panel. RefreshView shows exactly one of them
 * based on SessionManager.HasAccount and fills their text fields. RefreshView runs once during
 * construction and again whenever SessionManager.Mudou fires; the window subscribes in the
 * constructor and unsubscribes on Closed. Handlers call SessionManager's async methods and report
 * every outcome through one shared status line, and the first automatic check waits for Loaded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Catalog;
using Strings = Resources.Strings;

namespace Geometry
{
    /// <summary>
    /// The constructor is private, so Show is the only way to open this window, and it always opens
    /// modally.
    /// </summary>
    internal class LoginWindow : Window
    {
        /// <summary>
        /// These brushes are static and shared by every instance; AccentBrush colours the header
        /// band and every primary button.
        /// </summary>
        private static readonly SolidColorBrush AccentBrush = new SolidColorBrush(Color.FromRgb(0x1F, 0x4E, 0x79));
        private static readonly SolidColorBrush WarningBrush = new SolidColorBrush(Color.FromRgb(0xA0, 0x78, 0x0A));
        private static readonly SolidColorBrush AlertBrush = new SolidColorBrush(Color.FromRgb(0xB0, 0x40, 0x20));

        /// <summary>
        /// RefreshView keeps exactly one of these two panels visible and collapses the other.
        /// </summary>
        private StackPanel signedInPanel, passwordPanel;
        /// <summary>
        /// The first four blocks are the value cells returned by AddField and rewritten on each
        /// RefreshView; statusText is the single status line shared by all operations.
        /// </summary>
        private TextBlock apiUrlText, accountText, sessionText, deviceText, noticeText, statusText;
        private TextBox serverBox, userBox;
        private PasswordBox passwordBox;
        private Button retryButton;

        public static void Show(IntPtr owner)
        {
            var window = new LoginWindow();
            // A zero handle falls back to the process main window handle, which is itself zero
            // when the process has no visible main window; in that case no owner is set at all.
            if (owner == IntPtr.Zero)
                owner = Process.GetCurrentProcess().MainWindowHandle;
            if (owner != IntPtr.Zero)
                new WindowInteropHelper(window).Owner = owner;
            // ShowDialog blocks the caller until the window closes.
            window.ShowDialog();
        }

        private LoginWindow()
        {
            // With SizeToContent.Height the width stays at 400 while the height follows the
            // content, so collapsing either panel shrinks the window.
            Title = Strings.CMH(); Width = 400; SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new FontFamily(Strings.cT()); FontSize = 12; Background = Brushes.White;

            var fw = new StackPanel();

            // Faixa de título (logo + títulos)
            var band = new Border { Background = AccentBrush, Padding = new Thickness(12, 10, 12, 10) };
            var head = new DockPanel();
            // LoadLogo can return null; the image then draws nothing but still keeps its 40-pixel
            // slot.
            var logo = new Image { Width = 40, Height = 40, Margin = new Thickness(0, 0, 10, 0), Source = LoadLogo() };
            DockPanel.SetDock(logo, Dock.Left);
            head.Children.Add(logo);
            var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titles.Children.Add(new TextBlock { Text = Strings.t(), Foreground = Brushes.White, FontSize = 15, FontWeight = FontWeights.SemiBold });
            titles.Children.Add(new TextBlock { Text = Strings.CMh(), Foreground = new SolidColorBrush(Color.FromRgb(0xC8, 0xDC, 0xF0)), FontSize = 11 });
            // As the last child of the DockPanel, the titles stack fills the width left over after
            // the logo.
            head.Children.Add(titles);
            band.Child = head;
            fw.Children.Add(band);

            var pn = new StackPanel { Margin = new Thickness(14, 12, 14, 6) };

            // Caixa do servidor (antes da área logada)
            serverBox = new TextBox { Text = SessionManager.ApiEnvironment, Padding = new Thickness(3), Margin = new Thickness(0, 2, 0, 10) };

            // ---------- SESSÃO ATIVA ----------
            signedInPanel = new StackPanel();
            // AddField adds a caption and value row and returns only the value block, which
            // RefreshView writes later.
            apiUrlText = AddField(signedInPanel, Strings.V());
            accountText = AddField(signedInPanel, Strings.CMI());
            sessionText = AddField(signedInPanel, Strings.CMi());
            deviceText = AddField(signedInPanel, Strings.CMJ());

            noticeText = new TextBlock { Foreground = AlertBrush, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
            signedInPanel.Children.Add(noticeText);

            retryButton = CreateButton(Strings.aGy(), true);
            retryButton.HorizontalAlignment = HorizontalAlignment.Left;
            retryButton.Margin = new Thickness(0, 2, 0, 4);
            // The retry button starts collapsed; RefreshView shows it only when there is an
            // account and SessionManager.IsLocked is true.
            retryButton.Visibility = Visibility.Collapsed;
            retryButton.Click += new RoutedEventHandler(this.OnRetryClick);
            signedInPanel.Children.Add(retryButton);

            var btns = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            var verify = CreateButton(Strings.CMj(), true); verify.Margin = new Thickness(0, 0, 8, 6); verify.Click += new RoutedEventHandler(this.OnVerifyClick);
            var voltar = CreateButton(Strings.CMK(), false); voltar.Margin = new Thickness(0, 0, 8, 6); voltar.Click += new RoutedEventHandler(this.OnBackClick);
            var entrarLink = CreateButton(Strings.BgE(), false); entrarLink.Margin = new Thickness(0, 0, 0, 6); entrarLink.Click += new RoutedEventHandler(this.OnSignOutClick);
            btns.Children.Add(verify); btns.Children.Add(voltar); btns.Children.Add(entrarLink);
            signedInPanel.Children.Add(btns);
            pn.Children.Add(signedInPanel);

            // ---------- LOGIN COM SENHA ----------
            passwordPanel = new StackPanel();
            passwordPanel.Children.Add(new TextBlock { Text = Strings.CMk() });
            // The trimmed text of this box is passed as the first argument of LoginAsync.
            userBox = new TextBox { Text = SessionManager.ApiBaseUrl, Padding = new Thickness(3), Margin = new Thickness(0, 2, 0, 8) };
            passwordPanel.Children.Add(userBox);
            passwordPanel.Children.Add(new TextBlock { Text = Strings.CML() });
            passwordBox = new PasswordBox { Padding = new Thickness(3), Margin = new Thickness(0, 2, 0, 10) };
            // Enter in the password box runs the same sign-in as the button.
            passwordBox.KeyDown += new System.Windows.Input.KeyEventHandler(this.OnPasswordKeyDown);
            passwordPanel.Children.Add(passwordBox);
            var entrar = CreateButton(Strings.CMl(), true);
            entrar.HorizontalAlignment = HorizontalAlignment.Left;
            entrar.MinWidth = 90;
            entrar.Click += new RoutedEventHandler(this.OnSignInClick);
            passwordPanel.Children.Add(entrar);
            pn.Children.Add(passwordPanel);

            // Every handler writes to this line, so the latest message replaces any earlier one.
            statusText = new TextBlock { Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), FontSize = 11 };
            pn.Children.Add(statusText);

            // ---------- Rodapé ----------
            pn.Children.Add(new Separator { Margin = new Thickness(0, 10, 0, 6) });
            pn.Children.Add(new TextBlock { Text = Strings.CMM() + SessionManager.AppVersion, Foreground = Brushes.DimGray, FontSize = 11 });
            var osite = new TextBlock { Foreground = Brushes.DimGray, FontSize = 11 };
            osite.Inlines.Add(new Run(Strings.CMm()));
            var link = new Hyperlink(new Run(SessionManager.DeviceName));
            // A malformed string leaves NavigateUri unset instead of failing the constructor.
            try { link.NavigateUri = new Uri(Strings.CMN()); } catch { }
            // The shell opens the address, any failure is swallowed, and the event is marked
            // handled.
            link.RequestNavigate += (sender, e) => { try { Process.Start(new ProcessStartInfo(Strings.CMN()) { UseShellExecute = true }); } catch { } e.Handled = true; };
            osite.Inlines.Add(link);
            pn.Children.Add(osite);

            var bottom = new DockPanel { Margin = new Thickness(0, 10, 0, 4) };
            var sair = CreateButton(Strings.Dx(), false);
            // IsCancel lets Escape click this button, and the handler then closes the window.
            sair.IsCancel = true;
            sair.Click += new RoutedEventHandler(this.OnCloseClick);
            // The button is docked right and added first, so the warning text fills the remaining
            // space to its left.
            DockPanel.SetDock(sair, Dock.Right);
            bottom.Children.Add(sair);
            bottom.Children.Add(new TextBlock { Text = Strings.CMn(), Foreground = WarningBrush, VerticalAlignment = VerticalAlignment.Center });
            pn.Children.Add(bottom);

            fw.Children.Add(pn);
            Content = fw;
            // Mudou is a static event; without the matching removal in OnClosed it would keep this
            // window referenced and keep refreshing it after close.
            SessionManager.Mudou += new Action(this.RefreshView);
            Closed += new EventHandler(this.OnClosed);
            // The first render happens here so the correct panel is in place before the window is
            // shown.
            RefreshView();
            // Verifica a sessão só depois que a janela carregou.
            Loaded += new RoutedEventHandler(this.OnLoaded);
        }

        private static TextBlock AddField(StackPanel panel, string label)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            // The caption is fixed at 90 pixels and docked left, so value cells line up in a
            // column and wrap within the remaining width.
            var caption = new TextBlock { Text = label, Width = 90, Foreground = Brushes.DimGray };
            DockPanel.SetDock(caption, Dock.Left);
            row.Children.Add(caption);
            var value = new TextBlock { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            row.Children.Add(value);
            panel.Children.Add(row);
            return value;
        }

        private static Button CreateButton(string text, bool primary)
        {
            // Primary buttons get the accent background and white text; the others keep the
            // default style.
            var button = new Button { Content = text, Padding = new Thickness(10, 3, 10, 3) };
            if (primary)
            {
                button.Background = AccentBrush;
                button.Foreground = Brushes.White;
                button.BorderBrush = AccentBrush;
            }
            return button;
        }

        // Status (texto plano).
        private void SetStatus(string text)
        {
            // A null text is replaced by Strings.q(), so the block is never assigned null.
            statusText.Text = text ?? Strings.q();
        }

        // Status seguido do aviso da sessão, se houver.
        private void SetStatusWithNotice(string text)
        {
            // The Strings.Lz() separator and the notice are appended only when Notice is
            // non-empty; a null text concatenates as nothing, so the notice can appear alone.
            statusText.Text = text + (!string.IsNullOrEmpty(SessionManager.Notice) ? Strings.Lz() + SessionManager.Notice : Strings.q());
        }

        private async System.Threading.Tasks.Task SignInAsync()
        {
            // Entrar com usuário e senha.
            try
            {
                SessionManager.LegacySetting = this.serverBox.Text;
                this.SetStatus(Strings.cOU());
                // Awaiting on the UI thread resumes there, so the control updates that follow run
                // on the dispatcher thread.
                await SessionManager.LoginAsync(this.userBox.Text.Trim(), this.passwordBox.Password);
                // The password is cleared only after LoginAsync returns; when it throws, the box
                // keeps what was typed.
                this.passwordBox.Clear();
                // A non-null ErrorMessage takes priority over the success text.
                this.SetStatusWithNotice(SessionManager.ErrorMessage ?? Strings.cOu());
            }
            catch (CodedException p)
            {
                this.SetStatus(p.Message);
            }
            catch (Exception ex)
            {
                // HttpRequestException and TaskCanceledException count as connection problems. For
                // example, an HttpRequestException shows Strings.Bgf(), then ApiEnvironment, then
                // Strings.BgG(), then DescribeException(ex); any other exception shows just its
                // Message.
                bool conexao = ex is System.Net.Http.HttpRequestException || ex is System.Threading.Tasks.TaskCanceledException;
                this.SetStatus(conexao ? Strings.Bgf() + SessionManager.ApiEnvironment + Strings.BgG() + SessionManager.DescribeException(ex) : ex.Message);
            }
        }

        private async System.Threading.Tasks.Task ConfirmPasswordAsync(string title, string message)
        {
            // Pede a senha numa janela própria e valida a sessão com ela.
            var password = this.PromptPassword(title, message);
            // A null result means the prompt was cancelled, so the status line stays unchanged and
            // nothing is sent.
            if (password == null)
            {
                return;
            }
            this.SetStatus(Strings.cOV());
            try
            {
                var valid = await SessionManager.IsSessionValidAsync(password);
                // ErrorMessage wins over the valid or invalid text, just as it does after login.
                this.SetStatusWithNotice(SessionManager.ErrorMessage ?? (valid ? Strings.cOW() : Strings.cOv()));
            }
            catch (Exception ex)
            {
                this.SetStatus(ex.Message);
            }
        }

        /// <summary>
        /// Builds a small modal owned by this window. It returns the typed password when confirmed
        /// and null otherwise; an empty box still returns a non-null string, so the caller goes on
        /// to validate it.
        /// </summary>
        private string PromptPassword(string title, string message)
        {
            string result = null;
            var window = new Window
            {
                Title = title, Width = 340, SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this, FontFamily = this.FontFamily, FontSize = 12, Background = Brushes.White
            };
            var pn = new StackPanel { Margin = new Thickness(14) };
            pn.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
            pn.Children.Add(new TextBlock { Text = Strings.CML() });
            var pwd = new PasswordBox { Padding = new Thickness(3), Margin = new Thickness(0, 2, 0, 10) };
            pn.Children.Add(pwd);
            var pnBtns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var entrar = CreateButton(Strings.CMO(), true);
            var cancelar = CreateButton(Strings.Lk(), false);
            cancelar.Margin = new Thickness(8, 0, 0, 0);
            // Setting DialogResult closes the prompt and makes ShowDialog return true.
            entrar.Click += delegate { result = pwd.Password; window.DialogResult = true; };
            cancelar.Click += delegate { window.DialogResult = false; };
            // Enter confirms exactly like the OK button.
            pwd.KeyDown += delegate (object sender, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Enter) { result = pwd.Password; window.DialogResult = true; } };
            pnBtns.Children.Add(entrar); pnBtns.Children.Add(cancelar); pn.Children.Add(pnBtns);
            window.Content = pn;
            // Focus is set after Loaded so typing goes straight into the box.
            window.Loaded += delegate { pwd.Focus(); };
            // Closing through the title bar or Cancel gives false, and comparing with true also
            // covers a null result, so both cases return null.
            return window.ShowDialog() == true ? result : null;
        }

        // Reflete o estado da sessão na tela.
        private void RefreshView()
        {
            // Mudou may be raised off the UI thread; the call is queued with BeginInvoke and the
            // current call returns without touching any control.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(this.RefreshView)); return; }
            bool hasAccount = SessionManager.HasAccount;
            signedInPanel.Visibility = hasAccount ? Visibility.Visible : Visibility.Collapsed;
            passwordPanel.Visibility = hasAccount ? Visibility.Collapsed : Visibility.Visible;

            apiUrlText.Text = SessionManager.ApiBaseUrl;
            accountText.Text = SessionManager.IsGuest ? Strings.CMo() : (SessionManager.AccessToken ?? Strings.pw());
            // When there is a RefreshToken, a day suffix is appended only for a non-negative
            // ExpiryDays. For example, 3 gives the token, Strings.oQ(), 3 and Strings.CMP(), while
            // -1 or null gives the token followed by Strings.q().
            sessionText.Text = (SessionManager.RefreshToken != null) ? SessionManager.RefreshToken + (SessionManager.ExpiryDays != null && SessionManager.ExpiryDays >= 0 ? Strings.oQ() + SessionManager.ExpiryDays + Strings.CMP() : Strings.q()) : Strings.pw();
            // An empty RedirectUrl shows Strings.CMQ() plus DeviceId; otherwise RedirectUrl is
            // shown, with Strings.CMp() added when it matches DeviceId ignoring case.
            deviceText.Text = string.IsNullOrEmpty(SessionManager.RedirectUrl) ? Strings.CMQ() + SessionManager.DeviceId : SessionManager.RedirectUrl + (string.Equals(SessionManager.RedirectUrl, SessionManager.DeviceId, StringComparison.OrdinalIgnoreCase) ? Strings.CMp() : Strings.q());

            retryButton.Visibility = (hasAccount && SessionManager.IsLocked) ? Visibility.Visible : Visibility.Collapsed;
            // With no account the notice is reset and the rest is skipped, because the signed-in
            // panel is hidden.
            if (!hasAccount) { noticeText.Text = Strings.q(); return; }
            // The checks run in priority order: refreshing, expired guest, guest, no refresh
            // token, not expired, and finally expired. In the expired-guest text, ExpiryDays of 1
            // appends Strings.q() in both suffix slots and any other value appends Strings.no(); a
            // null count prints 0.
            if (SessionManager.IsRefreshing) noticeText.Text = Strings.CMq();
            else if (SessionManager.IsGuest && SessionManager.IsExpired) noticeText.Text = Strings.CMR() + SessionManager.ExpiryDays.GetValueOrDefault() + Strings.CMr() + ((SessionManager.ExpiryDays == 1) ? Strings.q() : Strings.no()) + Strings.CMS() + ((SessionManager.ExpiryDays == 1) ? Strings.q() : Strings.no());
            else if (SessionManager.IsGuest) noticeText.Text = Strings.CMs();
            else if (SessionManager.RefreshToken == null) noticeText.Text = Strings.q();
            else if (!SessionManager.IsExpired) noticeText.Text = Strings.CMT();
            else noticeText.Text = (SessionManager.ExpiryDays != null && SessionManager.ExpiryDays <= 15) ? (Strings.CMt() + SessionManager.ExpiryDays + Strings.CMU()) : Strings.q();
        }

        // Logo embutida no assembly.
        private static ImageSource LoadLogo()
        {
            try
            {
                // The resource name comes from Strings.CMu(); a missing resource yields a null
                // stream and no logo.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Strings.CMu()))
                {
                    if (stream == null) return null;
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.StreamSource = stream;
                    // OnLoad decodes the whole image during EndInit, so the stream can be disposed
                    // when the using block ends.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    // Freezing makes the bitmap read-only and usable from any thread.
                    bmp.Freeze();
                    return bmp;
                }
            }
            catch { return null; }
        }

        private async void OnRetryClick(object sender, RoutedEventArgs e)
        {
            // Each async void handler catches everything, because an exception escaping it would
            // be rethrown on the dispatcher.
            try { await ConfirmPasswordAsync(Strings.aGy(), Strings.cOr()); }
            catch (Exception ex) { this.SetStatus(ex.Message); }
        }

        // "Verificar conexão": atualiza a sessão e reflete o resultado na tela.
        private async void OnVerifyClick(object sender, RoutedEventArgs e)
        {
            SessionManager.LegacySetting = this.serverBox.Text;   // usa o servidor digitado na caixa
            this.SetStatus(Strings.cOS());
            try
            {
                // After the await the status line shows the result; the view itself changes only
                // if SessionManager raises Mudou.
                await SessionManager.RefreshSessionAsync();
                this.SetStatusWithNotice(SessionManager.ErrorMessage ?? Strings.cOs());
            }
            catch (Exception ex)
            {
                this.SetStatus(ex.Message);
            }
        }

        private async void OnBackClick(object sender, RoutedEventArgs e)
        {
            // Follows the same prompt-and-validate flow as retry, with a different title and
            // message.
            try { await ConfirmPasswordAsync(Strings.CMK(), Strings.cOT()); }
            catch (Exception ex) { this.SetStatus(ex.Message); }
        }

        // Sai da sessão atual.
        private void OnSignOutClick(object sender, RoutedEventArgs e)
        {
            // The window does not call RefreshView here, so the panels switch only if SignOut
            // leads SessionManager to raise Mudou.
            SessionManager.SignOut();
            this.SetStatus(Strings.CMV());
        }

        private async void OnPasswordKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Enter starts a sign-in; every other key passes through untouched.
            if (e.Key == System.Windows.Input.Key.Enter) { try { await this.SignInAsync(); } catch (Exception ex) { this.SetStatus(ex.Message); } }
        }

        private async void OnSignInClick(object sender, RoutedEventArgs e)
        {
            try { await this.SignInAsync(); } catch (Exception ex) { this.SetStatus(ex.Message); }
        }

        /// <summary>
        /// Close raises Closed, which runs OnClosed.
        /// </summary>
        private void OnCloseClick(object sender, RoutedEventArgs e) { Close(); }

        /// <summary>
        /// A new delegate over the same method and target compares equal, so this removes the
        /// handler added in the constructor.
        /// </summary>
        private void OnClosed(object s, EventArgs e) { SessionManager.Mudou -= new Action(this.RefreshView); }

        // Checa a sessão ao abrir, depois que o conteúdo da janela está montado.
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The automatic refresh runs only when an account exists without a RefreshToken;
                // in every other case opening the window sends nothing.
                if (SessionManager.HasAccount && SessionManager.RefreshToken == null)
                {
                    this.SetStatus(Strings.cOt());
                    await SessionManager.RefreshSessionAsync();
                    // ErrorMessage may be null here, which leaves only the notice, if any, in the
                    // status line.
                    this.SetStatusWithNotice(SessionManager.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                this.SetStatus(ex.Message);
            }
        }
    }
}
