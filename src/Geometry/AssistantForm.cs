/*
 * Provides the assistant's chat window in two modes: ModoIA.Pro talks to a cloud provider chosen
 * in a list and needs an API key, while ModoIA.Gratis always uses Provedor.Ollama against a local
 * server whose models are probed. ShowForm keeps at most one window, tracked in the static current
 * field, and runs it on its own STA thread with its own message loop. Messages are kept in the
 * messages list and rendered as HTML into an embedded WebBrowser, queued in pendingHtml until the
 * document has loaded. SendMessage builds or reuses a RequestOptions session, runs the request on
 * the thread pool and brings the outcome back through RunOnUi, with the busy flag disabling
 * controls and turning the send button into a cancel button. Settings changes go straight into one
 * ProviderSettings2 object that SaveSettings writes out, and the updatingFields flag stops
 * handlers from reacting to changes the code makes itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Analysis;
using Charting;
using ALVARIX.Norralin.Assistente;

namespace Geometry
{
    /// <summary>
    /// ShowForm builds the window through the private constructor. Controls are laid out by hand on
    /// a 780-pixel-wide design, and anchors keep them in place when the window is resized.
    /// </summary>
    internal sealed class AssistantForm : Form
    {
        /// <summary>
        /// Win32 memory query, used only by GetTotalMemoryGb, which treats a false return as zero
        /// memory.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx p);

        /// <summary>
        /// 15728640 bytes is 15 × 1024 × 1024. AttachFile checks it against the file size before
        /// reading the file, and PasteAttachment checks it against the length of the PNG-encoded
        /// clipboard image.
        /// </summary>
        private const int MaxAttachmentBytes = 15728640;
        /// <summary>
        /// Shared width so that in Gratis mode the endpoint box takes exactly the slot of the
        /// hidden provider box (see UpdateConfigLayout).
        /// </summary>
        public const int ProviderBoxWidth = 170;

        /// <summary>
        /// Written on the window's own GUI thread and read by static methods called from other
        /// threads, hence volatile. Readers copy it into a local first, so the null check and the
        /// later use see the same instance.
        /// </summary>
        private static volatile AssistantForm current;
        /// <summary>
        /// Loaded once in the constructor. Every handler changes this same object, and SaveSettings
        /// writes it to settingsPath.
        /// </summary>
        private readonly ProviderSettings2 settings;             // configurações do modo
        private readonly ModoIA mode;                            // modo desta janela
        /// <summary>
        /// Null in Pro mode, so Load and Save receive null there.
        /// </summary>
        private readonly string settingsPath;                    // arquivo de configurações
        /// <summary>
        /// Stays null until the first RefreshModels finishes. SendMessage and UpdateOllamaStatus
        /// read null as not checked yet.
        /// </summary>
        private ModelCatalog catalog;                            // resultado do test/list (Gratis)
        /// <summary>
        /// Blocks a second RefreshModels while one is running. It also keeps both refresh buttons
        /// disabled in SetBusy.
        /// </summary>
        private bool loadingModels;                              // test/list em andamento
        /// <summary>
        /// In Gratis mode the constructor replaces this with a value based on total physical
        /// memory.
        /// </summary>
        private string recommendedModel = Resources.Strings.CRG(); // modelo recomendado para o hardware
        /// <summary>
        /// Reused across sends while provider, model and endpoint stay the same. ClearConversation
        /// sets it to null, so the next send builds a new one.
        /// </summary>
        private RequestOptions chatSession;                         // sessão corrente
        /// <summary>
        /// Sticky for one session: once SupportsImages returns true it stays true until SendMessage
        /// builds a new RequestOptions.
        /// </summary>
        private bool sessionExtended;
        /// <summary>
        /// A new source is made for each send, and SetBusy(false) disposes it and sets the field to
        /// null. Esc, the send button while busy and closing the window all cancel through this
        /// field.
        /// </summary>
        private CancellationTokenSource requestCancel;           // cancela a requisição em curso
        /// <summary>
        /// True from SetBusy(true) until the reply, cancellation or error has been shown. It
        /// disables most controls, makes AppendHtml re-add the pending indicator and turns a send
        /// click into a cancel.
        /// </summary>
        private bool busy;                                       // processando
        /// <summary>
        /// Handlers that check this flag return at once, so values written by code (loading
        /// settings, reverting a selection, filling the model list) are not saved back or treated
        /// as user edits.
        /// </summary>
        private bool updatingFields;                             // trocando campos programaticamente
        /// <summary>
        /// Set by the first DocumentCompleted only. Until then AppendHtml queues its HTML in
        /// pendingHtml.
        /// </summary>
        private bool documentReady;
        /// <summary>
        /// Each message's position in this list is embedded in its rendered HTML and read back by
        /// HandleAction for copy actions.
        /// </summary>
        private readonly List<ChatMessage> messages = new List<ChatMessage>();
        private readonly List<string> pendingHtml = new List<string>();
        private readonly ComboBox providerBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// DropDown rather than DropDownList, so a model name that is not in the list can be typed.
        /// </summary>
        private readonly ComboBox modelBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown };
        private readonly TextBox apiKeyBox = new TextBox { UseSystemPasswordChar = true };
        private readonly Button saveKeyButton = new Button { Text = Resources.Strings.CRg() };
        private readonly Button removeKeyButton = new Button { Text = Resources.Strings.CRH() };
        private readonly Label configStatusLabel = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
        private readonly CheckBox lockedCheckBox = new CheckBox { Text = Resources.Strings.CRh(), AutoSize = true, ForeColor = Theme.TextColor };
        private readonly Label providerLabel = new Label { Text = Resources.Strings.CRI(), AutoSize = true, ForeColor = Theme.MutedTextColor };
        private readonly Label modelLabel = new Label { Text = Resources.Strings.aHN(), AutoSize = true, ForeColor = Theme.MutedTextColor };
        private readonly Label apiKeyLabel = new Label { Text = Resources.Strings.CRi(), AutoSize = true, ForeColor = Theme.MutedTextColor };
        private readonly Label languageLabel = new Label { Text = Resources.Strings.CRJ(), AutoSize = true, ForeColor = Theme.MutedTextColor };
        private readonly Label cultureLabel = new Label { Text = Resources.Strings.CRj(), AutoSize = true, ForeColor = Theme.MutedTextColor };
        private readonly TextBox languageBox = new TextBox();
        private readonly TextBox cultureBox = new TextBox();
        private readonly TextBox endpointBox = new TextBox();
        private readonly Button refreshModelsButton = new Button { Text = Resources.Strings.CRK() };
        private readonly TextBox recommendedModelBox = new TextBox { ReadOnly = true, BorderStyle = BorderStyle.FixedSingle, Font = new Font(Resources.Strings.NA(), 9.5f), BackColor = Color.FromArgb(241, 243, 246) };
        private readonly Button copyRecommendedButton = new Button { Text = Resources.Strings.CRk() };
        private readonly LinkLabel consentLink = new LinkLabel { Text = Resources.Strings.CRL(), AutoSize = true, LinkColor = Theme.PrimaryColor, ActiveLinkColor = Theme.PrimaryDarkColor, LinkBehavior = LinkBehavior.HoverUnderline };
        /// <summary>
        /// Shown and hidden only by UpdateOllamaStatus (through ShowSetupPanel), so in practice it
        /// appears only in Gratis mode.
        /// </summary>
        private readonly Panel setupPanel = new BottomBorderPanel { Dock = DockStyle.Top, Height = 196, BackColor = Color.FromArgb(255, 248, 231), Visible = false };
        private readonly Label setupTitleLabel = new Label { AutoSize = true, Font = new Font(Resources.Strings.la(), 10.5f), ForeColor = Theme.TextColor };
        private readonly Label setupTextLabel = new Label { AutoSize = false, ForeColor = Theme.TextColor };
        private readonly TextBox setupModelBox = new TextBox { ReadOnly = true, BorderStyle = BorderStyle.FixedSingle, Font = new Font(Resources.Strings.NA(), 10f), BackColor = Color.White };
        private readonly Button setupCopyButton = new Button { Text = Resources.Strings.CRk() };
        private readonly Button setupRefreshButton = new Button { Text = Resources.Strings.CRK() };
        /// <summary>
        /// Drag-and-drop and the context menu are disabled here. The constructor's Navigating and
        /// NewWindow handlers limit navigation.
        /// </summary>
        private readonly WebBrowser chatBrowser = new WebBrowser { AllowWebBrowserDrop = false, IsWebBrowserContextMenuEnabled = false, WebBrowserShortcutsEnabled = true, ScriptErrorsSuppressed = true, Dock = DockStyle.Fill };
        /// <summary>
        /// Input is capped at 8000 characters. Enter sends and Shift+Enter inserts a line break
        /// (see the KeyDown handlers in the constructor).
        /// </summary>
        private readonly PlaceholderTextBox inputBox = new PlaceholderTextBox { Multiline = true, ScrollBars = ScrollBars.None, BorderStyle = BorderStyle.None, Font = new Font(Resources.Strings.cT(), 10f), MaxLength = 8000, Placeholder = Resources.Strings.CRl(), ForeColor = Theme.TextColor };
        /// <summary>
        /// Also acts as the cancel control while a request runs. SetBusy switches it with
        /// SetExpanded.
        /// </summary>
        private readonly ExpandToggle sendButton = new ExpandToggle();
        private readonly LinkLabel newChatLink = CreateLink(Resources.Strings.CRM());
        private readonly LinkLabel copyChatLink = CreateLink(Resources.Strings.CRm());
        private readonly LinkLabel openLogLink = CreateLink(Resources.Strings.CRN());
        private readonly LinkLabel attachLink = CreateLink(Resources.Strings.CRn());
        /// <summary>
        /// Visible only while pendingAttachment is set. Clicking it discards the attachment.
        /// </summary>
        private readonly LinkLabel attachmentLink = CreateLink(Resources.Strings.q());
        /// <summary>
        /// Read and cleared by SendMessage. AttachFile and PasteAttachment replace it, and
        /// ClearConversation or the attachment link discard it.
        /// </summary>
        private ResponseSnapshot pendingAttachment;
        private readonly Label statusLabel = new Label { AutoSize = false, AutoEllipsis = true, ForeColor = Theme.MutedTextColor, TextAlign = ContentAlignment.MiddleRight, Font = new Font(Resources.Strings.cT(), 8.25f) };
        private readonly Label usageLabel = new Label { AutoSize = false, AutoEllipsis = true, ForeColor = Theme.MutedTextColor, TextAlign = ContentAlignment.TopRight, Font = new Font(Resources.Strings.cT(), 8.25f) };
        private readonly Label disclaimerLabel = new Label { AutoSize = false, ForeColor = Color.FromArgb(229, 115, 115), Font = new Font(Resources.Strings.cT(), 8f) };
        /// <summary>
        /// Assigned in the constructor. The null check in LayoutBottomPanel covers any call made
        /// before that.
        /// </summary>
        private Panel bottomPanel;
        private FlowLayoutPanel linksPanel;
        /// <summary>
        /// Re-entry guard: LayoutBottomPanel changes bottomPanel.Height, which fires Resize, which
        /// calls LayoutBottomPanel again.
        /// </summary>
        private bool layingOut;
        private readonly FlowLayoutPanel suggestionsPanel = new FlowLayoutPanel { WrapContents = true, AutoScroll = false, BackColor = Theme.SurfaceColor };  // linha das sugestões rápidas
        private readonly BottomBorderPanel configPanel = new BottomBorderPanel { Dock = DockStyle.Top, Height = 122, BackColor = Color.FromArgb(251, 252, 254), Visible = false };  // painel recolhível da configuração da IA
        private readonly FlatButton providerChip = new FlatButton(Resources.Strings.q(), new Font(Resources.Strings.cT(), 8.25f)) { NormalBackColor = Theme.PrimaryLightColor, BorderColor = Color.FromArgb(211, 227, 248), TextColor = Theme.PrimaryDarkColor, CornerRadius = 11 };  // chip no topo que mostra o provedor/modelo atual
        private readonly FlatButton configButton = new FlatButton(Resources.Strings.CRO(), new Font(Resources.Strings.CRo(), 9f)) { TextColor = Theme.MutedTextColor, BorderColor = Theme.BorderColor, NormalBackColor = Color.White };
        private readonly FlatButton optionsButton = new FlatButton(Resources.Strings.Ke(), new Font(Resources.Strings.la(), 9f)) { TextColor = Theme.MutedTextColor, BorderColor = Theme.BorderColor, NormalBackColor = Color.White };
        private readonly ToolTip toolTip = new ToolTip();      // barra de ajuda ao passar o mouse

        private static readonly Color AccentColor = Theme.PrimaryColor;

        // Sugestões rápidas exibidas logo acima da caixa de texto: { rótulo do chip , pedido enviado }.
        private static readonly string[,] Suggestions =
        {
            { Resources.Strings.BgL(), Resources.Strings.CSk() },
            { Resources.Strings.CSL(), Resources.Strings.CSl() },
            { Resources.Strings.CSM(), Resources.Strings.CSm() },
            { Resources.Strings.CSN(), Resources.Strings.CSn() },
            { Resources.Strings.CSO(), Resources.Strings.CSo() },
            { Resources.Strings.GT(), Resources.Strings.CSP() },
            { Resources.Strings.kV(), Resources.Strings.CSp() },
            { Resources.Strings.CSQ(), Resources.Strings.CSq() },
            { Resources.Strings.CSR(), Resources.Strings.CSr() }
        };

        /// <summary>
        /// Each entry is compared with Path.GetExtension output after lowercasing, so entries must
        /// be lowercase and include the leading dot to match.
        /// </summary>
        private static readonly string[] ImageExtensions =
        {
            Resources.Strings.T(), Resources.Strings.CSS(), Resources.Strings.CSs(), Resources.Strings.CST(),
            Resources.Strings.CSt(), Resources.Strings.CSU(), Resources.Strings.CSu(), Resources.Strings.CSV()
        };

        /// <summary>Indica se há uma janela do assistente aberta.</summary>
        public static bool IsOpen() { var q = current; return q != null && !q.IsDisposed; }

        /// <summary>Modo da janela aberta (Pro quando não há janela).</summary>
        public static ModoIA CurrentMode() { var q = current; return q == null ? ModoIA.Pro : q.mode; }

        /// <summary>Apresenta (ou traz à frente) a janela do assistente, numa thread de interface própria.</summary>
        public static void ShowForm(IntPtr ownerHandle, ModoIA formMode)
        {
            // Read once into a local, so a concurrent close that sets current to null cannot cause
            // a null dereference between the check and the use.
            AssistantForm q = current;
            if (q != null && !q.IsDisposed)
            {
                // The restore and activate run on the window's own thread. If the handle is
                // already gone, for example during closing, the exception is ignored and no new
                // window is created on this call.
                try { q.BeginInvoke(new Action(() => { if (q.WindowState == FormWindowState.Minimized) q.WindowState = FormWindowState.Normal; q.Activate(); })); } catch { }
                return;
            }
            Exception err = null;
            // Set after Show succeeds or in the finally block, so the caller wakes up on success
            // as well as on failure.
            var aberta = new ManualResetEventSlim(false);
            var gui = new Thread(() =>
            {
                AssistantForm w = null;
                try
                {
                    // Unhandled exceptions on this UI thread are logged through
                    // AssistantSession.WriteLog.
                    Application.ThreadException += (s, e) => AssistantSession.WriteLog(Resources.Strings.cqR() + e.Exception.GetType().Name + Resources.Strings.eg() + e.Exception.Message);
                    w = new AssistantForm(formMode);
                    // Set before Show, so IsOpen and CurrentMode see the window as soon as it
                    // exists.
                    current = w;
                    w.Show();
                    aberta.Set();
                    // Blocks this thread in the window's message loop until the form closes. The
                    // finally block then runs.
                    Application.Run(w);
                }
                catch (Exception ex)
                {
                    err = ex;
                    AssistantSession.WriteLog(Resources.Strings.cqR() + ex.GetType().Name + Resources.Strings.eg() + ex.Message);
                    // If construction or Show failed partway, the partly built form is disposed.
                    // The error is kept in err so the waiting caller can rethrow it.
                    try { if (w != null && !w.IsDisposed) w.Dispose(); } catch { }
                }
                finally
                {
                    // Whether the loop ends normally or with an error, the static reference is
                    // cleared and AssistantSession.Stop is called.
                    current = null;
                    aberta.Set();
                    AssistantSession.Stop();
                }
            });
            // Windows Forms, the WebBrowser control, the clipboard and drag-and-drop all need a
            // single-threaded apartment.
            gui.SetApartmentState(ApartmentState.STA);
            // A background thread, so an open assistant window does not keep the process alive on
            // its own.
            gui.IsBackground = true;
            gui.Name = Resources.Strings.CRf();
            gui.Start();
            // The caller blocks for at most 15 seconds. If the thread failed within that time, err
            // holds the exception and it is rethrown on the caller's thread. If the wait times
            // out, ShowForm returns without an error.
            aberta.Wait(15000);
            if (err != null) throw err;
        }

        /// <summary>Fecha a janela aberta, se houver.</summary>
        public static void CloseForm()
        {
            AssistantForm q = current;
            // Close is posted to the window's own thread and the call does not wait for it. With
            // no open window nothing happens.
            try { if (q != null && !q.IsDisposed) q.BeginInvoke(new Action(() => q.Close())); } catch { }
        }

        private static LinkLabel CreateLink(string text)
        {
            // Shared style for the footer links. The 14-pixel right margin spaces them inside the
            // FlowLayoutPanel.
            return new LinkLabel { Text = text, AutoSize = true, LinkBehavior = LinkBehavior.HoverUnderline, LinkColor = Theme.MutedTextColor, ActiveLinkColor = Theme.PrimaryColor, DisabledLinkColor = Color.FromArgb(176, 184, 196), Font = new Font(Resources.Strings.cT(), 8.75f), Margin = new Padding(0, 0, 14, 0) };
        }

        private AssistantForm(ModoIA formMode)
        {
            mode = formMode;
            // Only Gratis mode gets a settings file path. Pro mode passes null to
            // ProviderSettings2.Load and Save.
            settingsPath = formMode == ModoIA.Gratis ? ProviderSettings2.GetSettingsPath() : null;
            Text = ServiceUrls.GetModeName(formMode);
            Font = new Font(Resources.Strings.cT(), 9f);
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.SurfaceColor;
            ClientSize = new Size(780, 720);
            MinimumSize = new Size(620, 520);
            KeyPreview = true;
            // If the icon cannot be loaded, the form keeps its default icon.
            try { Icon = LoadIcon(); } catch { }

            // Cabeçalho: logotipo, título, chip do provedor e botões.
            var header = new BottomBorderPanel { Dock = DockStyle.Top, Width = 780, Height = 54, BackColor = Color.White };
            var logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(14, 11, 32, 32), BackColor = Color.White };
            try { logo.Image = LoadImage(Resources.Strings.CRP()); } catch { }
            var title = new Label { Text = ServiceUrls.GetModeName(formMode), AutoSize = true, Font = new Font(Resources.Strings.la(), 12f), ForeColor = Theme.TextColor, Location = new Point(54, 14), BackColor = Color.White };
            header.Controls.Add(logo);
            header.Controls.Add(title);
            // The chip is placed 8 pixels after the measured width of the title text, so it
            // follows the length of the mode name. A title measuring 120 pixels puts the chip at x
            // = 54 + 120 + 8 = 182.
            providerChip.Location = new Point(54 + TextRenderer.MeasureText(title.Text, title.Font).Width + 8, 16);
            header.Controls.Add(providerChip);
            // 766 is the 780-pixel design width minus a 14-pixel margin. The right anchor keeps
            // the button at that distance from the right edge when the window widens.
            configButton.Location = new Point(766 - configButton.Width, 15);
            configButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            header.Controls.Add(configButton);
            optionsButton.Location = new Point(configButton.Left - 6 - optionsButton.Width, 15);
            optionsButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            header.Controls.Add(optionsButton);
            toolTip.SetToolTip(optionsButton, Resources.Strings.CRp());
            toolTip.SetToolTip(providerChip, Resources.Strings.CRQ());
            toolTip.SetToolTip(configButton, formMode == ModoIA.Gratis ? Resources.Strings.CRR() : Resources.Strings.CRq());

            // Painel de configuração.
            configPanel.Width = 780;
            providerLabel.Location = new Point(16, 14);
            configPanel.Controls.Add(providerLabel);
            // Only Pro mode fills the provider list. In Gratis mode UpdateConfigLayout hides the
            // box.
            if (formMode == ModoIA.Pro) providerBox.Items.AddRange(ProviderSettings.FallbackModelNames);
            providerBox.SetBounds(100, 10, ProviderBoxWidth, 23);
            configPanel.Controls.Add(providerBox);
            modelLabel.Location = new Point(286, 14);
            configPanel.Controls.Add(modelLabel);
            modelBox.SetBounds(358, 10, 202, 23);
            configPanel.Controls.Add(modelBox);
            apiKeyLabel.Location = new Point(16, 44);
            configPanel.Controls.Add(apiKeyLabel);
            apiKeyBox.SetBounds(100, 40, 250, 23);
            configPanel.Controls.Add(apiKeyBox);
            saveKeyButton.SetBounds(358, 39, 98, 25);
            configPanel.Controls.Add(saveKeyButton);
            removeKeyButton.SetBounds(462, 39, 98, 25);
            configPanel.Controls.Add(removeKeyButton);
            // Both key buttons get the same flat look. The save button is then recolored with the
            // accent color.
            foreach (Button button in new[] { saveKeyButton, removeKeyButton })
            {
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderColor = Theme.BorderColor;
                button.BackColor = Color.White;
                button.ForeColor = Theme.TextColor;
            }
            saveKeyButton.BackColor = AccentColor;
            saveKeyButton.ForeColor = Color.White;
            saveKeyButton.FlatAppearance.BorderColor = AccentColor;
            configStatusLabel.SetBounds(100, 68, 664, 22);
            configStatusLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            configPanel.Controls.Add(configStatusLabel);
            lockedCheckBox.Location = new Point(100, 94);
            configPanel.Controls.Add(lockedCheckBox);
            toolTip.SetToolTip(lockedCheckBox, Resources.Strings.CRr());
            // Adds the Azure and Gratis fields to configPanel and builds setupPanel.
            // UpdateConfigLayout later decides which of them are visible.
            BuildSetupPanel(780);

            // Rodapé: sugestões, caixa de texto, links e status.
            var bottom = new Panel { Dock = DockStyle.Bottom, Width = 780, Height = 220, BackColor = Theme.SurfaceColor };
            bottomPanel = bottom;
            suggestionsPanel.SetBounds(12, 6, 756, 60);
            suggestionsPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // One chip per row of Suggestions. Column 0 is the chip label, and column 1 is the
            // request text, shown as the tooltip and sent on click.
            for (int i = 0; i < Suggestions.GetLength(0); i++)
            {
                // Copied into a local for each row, so every click handler sends its own row's
                // text.
                string request = Suggestions[i, 1];
                var chip = new FlatButton(Suggestions[i, 0], new Font(Resources.Strings.cT(), 8.75f));
                toolTip.SetToolTip(chip, request);
                chip.Click += (s, e) =>
                {
                    // Ignored while busy. Otherwise SendMessage would treat the click as a request
                    // to cancel the running send.
                    if (busy) return;
                    inputBox.Text = request;
                    SendMessage();
                };
                suggestionsPanel.Controls.Add(chip);
            }
            var inputFrame = new RoundedPanel { Bounds = new Rectangle(12, 70, 756, 78), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            // The box leaves 62 pixels on the right for the send button: 756 − 14 − 62 = 680
            // pixels wide.
            inputBox.SetBounds(14, 11, inputFrame.Width - 14 - 62, 56);
            inputBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // 756 − 52 = 704, so the send button sits inside the frame's right margin left free by
            // the input box.
            sendButton.Location = new Point(inputFrame.Width - 52, 19);
            sendButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            inputFrame.Controls.Add(inputBox);
            inputFrame.Controls.Add(sendButton);
            // Clicking the rounded frame's padding outside the text still gives the input box
            // focus.
            inputFrame.Click += (s, e) => inputBox.Focus();
            toolTip.SetToolTip(sendButton, Resources.Strings.CRS());
            // These bounds are only a start. LayoutBottomPanel recomputes the width from the
            // links' preferred size.
            linksPanel = new FlowLayoutPanel { Bounds = new Rectangle(14, 154, 420, 22), WrapContents = false, BackColor = Theme.SurfaceColor };
            linksPanel.Controls.AddRange(new Control[] { newChatLink, copyChatLink, openLogLink, attachLink, attachmentLink });
            attachmentLink.Visible = false;
            attachmentLink.LinkColor = Theme.PrimaryColor;
            toolTip.SetToolTip(attachLink, Resources.Strings.CRs());
            toolTip.SetToolTip(attachmentLink, Resources.Strings.CRT());
            disclaimerLabel.Text = Resources.Strings.CRt();
            bottom.Controls.AddRange(new Control[] { suggestionsPanel, inputFrame, linksPanel, statusLabel, usageLabel, disclaimerLabel });
            // Resizing the footer lays it out again. LayoutBottomPanel also sets the footer's own
            // height, and layingOut stops the Resize that follows from looping.
            bottom.Resize += (s, e) => LayoutBottomPanel();
            LayoutBottomPanel();

            var chatPanel = new Panel { Dock = DockStyle.Fill, Width = 780, BackColor = Theme.SurfaceColor, Padding = new Padding(0, 0, 0, 0) };
            chatPanel.Controls.Add(chatBrowser);
            // Docking is applied in reverse order of addition. The header, added last, takes the
            // top, configPanel and setupPanel stack below it, the footer docks at the bottom, and
            // the chat panel fills what is left.
            Controls.Add(chatPanel);
            Controls.Add(bottom);
            Controls.Add(setupPanel);
            Controls.Add(configPanel);
            Controls.Add(header);

            chatBrowser.Navigating += (s, e) =>
            {
                // Only a navigation whose URL equals one resource string (compared without regard
                // to case) is allowed. Every other navigation, such as clicking a link inside the
                // chat, is cancelled.
                if (e.Url == null || !string.Equals(e.Url.ToString(), Resources.Strings.cqr(), StringComparison.OrdinalIgnoreCase)) e.Cancel = true;
            };
            // Blocks any attempt by the page to open a new window.
            chatBrowser.NewWindow += (s, e) => e.Cancel = true;
            chatBrowser.DocumentCompleted += (s, e) => OnDocumentReady();
            // Assigning DocumentText starts an asynchronous load. Its DocumentCompleted event
            // calls OnDocumentReady, which flushes anything AddMessage queued in the meantime.
            chatBrowser.DocumentText = ChatHtmlRenderer.EmptyOutput();

            settings = ProviderSettings2.Load(settingsPath);
            // Held true while the fields are filled from settings, so handlers that check it
            // ignore these writes.
            updatingFields = true;
            if (formMode == ModoIA.Gratis)
            {
                // Gratis mode forces the Ollama provider regardless of the stored value.
                settings.Provider = Provedor.Ollama;
                // Total physical memory in GB from GetTotalMemoryGb selects the recommended model.
                // When the memory query fails, the value passed is 0.
                recommendedModel = ServiceUrls.GetPerformanceTier(GetTotalMemoryGb());
            }
            else providerBox.SelectedIndex = ProviderSettings.IndexOfProvider(settings.Provider);
            // Both the config panel box and the setup panel box show the same BuildApiUrl result
            // for the recommended model.
            recommendedModelBox.Text = setupModelBox.Text = ServiceUrls.BuildApiUrl(recommendedModel);
            endpointBox.Text = settings.Endpoint;
            ChatState.olq = formMode == ModoIA.Gratis ? Resources.Strings.CRU() : null;
            LoadProviderFields();
            lockedCheckBox.Checked = settings.Locked;
            // The checkbox and ChatState.A both take the stored lock value. OnLockChanged later
            // keeps them in step.
            ChatState.A = settings.Locked;
            updatingFields = false;

            lockedCheckBox.CheckedChanged += (s, e) => OnLockChanged();
            // && binds tighter than ||: in Pro mode the panel opens when the current provider has
            // no stored key, or when it is Azure and GetAzureError reports a problem. In Gratis
            // mode it always starts collapsed.
            configPanel.Visible = formMode == ModoIA.Pro && (!settings.HasProviderOverride(CurrentProvider()) || CurrentProvider() == Provedor.Azure && GetAzureError() != null);
            configButton.SetSelected(configPanel.Visible);
            configButton.Click += (s, e) => ToggleConfigPanel();
            providerChip.Click += (s, e) => ToggleConfigPanel();
            providerBox.SelectedIndexChanged += (s, e) => OnProviderChanged();
            // The model is committed when the box loses focus or an item is picked, not on every
            // keystroke. SendMessage also calls OnModelChanged so typed text is committed before
            // sending.
            modelBox.Leave += (s, e) => OnModelChanged();
            modelBox.SelectedIndexChanged += (s, e) => OnModelChanged();
            saveKeyButton.Click += (s, e) => SaveApiKey();
            removeKeyButton.Click += (s, e) => RemoveApiKey();
            // Enter in the key box saves. SuppressKeyPress stops the beep and keeps the key from
            // reaching the text box.
            apiKeyBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; SaveApiKey(); } };
            languageBox.Leave += (s, e) => OnAzureFieldsChanged();
            cultureBox.Leave += (s, e) => OnAzureFieldsChanged();
            // Enter in the endpoint box probes the local server with the typed address.
            endpointBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; RefreshModels(); } };
            refreshModelsButton.Click += (s, e) => RefreshModels();
            setupRefreshButton.Click += (s, e) => RefreshModels();
            copyRecommendedButton.Click += (s, e) => CopyToClipboard(recommendedModelBox.Text, Resources.Strings.CSv());
            setupCopyButton.Click += (s, e) => CopyToClipboard(setupModelBox.Text, Resources.Strings.CSv());
            consentLink.LinkClicked += (s, e) => ShowConsentDialog();
            optionsButton.Click += (s, e) => ShowConsentDialog();
            sendButton.Click += (s, e) => SendMessage();
            attachLink.LinkClicked += (s, e) => BrowseAttachment();
            attachmentLink.LinkClicked += (s, e) => { pendingAttachment = null; UpdateAttachmentLink(); };
            inputBox.KeyDown += (s, e) =>
            {
                // Ctrl+V is taken over only when PasteAttachment handled an image. Otherwise the
                // ordinary text paste runs.
                if (e.Control && e.KeyCode == Keys.V && PasteAttachment()) { e.SuppressKeyPress = true; e.Handled = true; }
            };
            AllowDrop = true;
            inputBox.AllowDrop = true;
            // Copy is offered only when the dragged data holds a file with a supported image
            // extension.
            DragEventHandler dragEnter = (s, e) => e.Effect = GetDroppedImage(e.Data) != null ? DragDropEffects.Copy : DragDropEffects.None;
            DragEventHandler dragDrop = (s, e) =>
            {
                string file = GetDroppedImage(e.Data);
                if (file != null) AttachFile(file);
            };
            DragEnter += dragEnter;
            DragDrop += dragDrop;
            // The text box gets its own drag events, so the same handlers are attached to it as
            // well as to the form.
            inputBox.DragEnter += dragEnter;
            inputBox.DragDrop += dragDrop;
            inputBox.KeyDown += (s, e) =>
            {
                // Plain Enter sends. Shift+Enter falls through and inserts a line break in the
                // multiline box.
                if (e.KeyCode == Keys.Enter && !e.Shift) { e.SuppressKeyPress = true; SendMessage(); }
            };
            newChatLink.Click += (s, e) => ClearConversation(true);
            copyChatLink.Click += (s, e) => CopyConversation();
            openLogLink.Click += (s, e) => OpenLogFile();
            // Cancels any request in flight. The pending continuation then sees IsDisposed and
            // does nothing.
            FormClosing += (s, e) => { try { requestCancel?.Cancel(); } catch { } };
            FormClosed += (s, e) =>
            {
                // Cleared only while current still points to this window, so a window opened later
                // by ShowForm is not forgotten.
                if (current == this) current = null;
                AssistantSession.Stop();
            };
            AddMessage(Resources.Strings.azI(), Resources.Strings.CRu());
            // If loading the settings reported an error, it is shown as the second message after
            // the greeting.
            if (settings.ErrorMessage != null) AddMessage(Resources.Strings.sr(), settings.ErrorMessage);
            UpdateStatus();
            Shown += (s, e) =>
            {
                // On first show, Gratis mode probes the local server right away. Pro mode focuses
                // the key box only when the current provider has no stored key.
                if (mode == ModoIA.Gratis) { inputBox.Focus(); RefreshModels(); return; }
                if (settings.HasProviderOverride(CurrentProvider())) { inputBox.Focus(); return; }
                apiKeyBox.Focus();
            };
        }

        // Abre/recolhe o painel de configuração da IA. Expandindo (ou voltando ao assistente),
        // já deixa o cursor no campo certo para digitar.
        private void ToggleConfigPanel()
        {
            // Toggles the config panel. When the provider still needs a key, focus goes to the key
            // box; otherwise it goes to the model box. Collapsing the panel returns focus to the
            // input box.
            configPanel.Visible = !configPanel.Visible;
            configButton.SetSelected(configPanel.Visible);
            if (configPanel.Visible) { if (mode == ModoIA.Gratis || settings.HasProviderOverride(CurrentProvider())) modelBox.Focus(); else apiKeyBox.Focus(); }
            else inputBox.Focus();
        }

        // Atualiza o chip do topo com o provedor e o modelo ativos.
        private void UpdateProviderChip()
        {
            // Chip text is the provider's name from AllModelNames (indexed by the enum value) plus
            // a separator and the stored model. Any exception leaves the previous text in place.
            try { providerChip.Text = ProviderSettings.AllModelNames[(int)CurrentProvider()] + Resources.Strings.EJ() + settings.GetProviderValue(CurrentProvider()); toolTip.SetToolTip(providerChip, Resources.Strings.CRQ()); } catch { }
        }

        /// <summary>
        /// Math.Max(0, …) maps no selection (index −1) to the first provider. In Gratis mode the
        /// list is ignored and the result is always Ollama.
        /// </summary>
        private Provedor CurrentProvider()   // provedor efetivo do modo corrente
        { return mode == ModoIA.Gratis ? Provedor.Ollama : ProviderSettings.GetProviderAt(Math.Max(0, providerBox.SelectedIndex)); }

        // Ícone do modo (do recurso embutido no assembly)
        private Icon LoadIcon()
        {
            // Returns null when the embedded resource is missing. The icon is made from the
            // bitmap's HICON.
            using (var le = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resources.Strings.CRV()))
            {
                if (le == null) return null;
                using (var bmp = new Bitmap(le)) return Icon.FromHandle(bmp.GetHicon());
            }
        }

        private static Image LoadImage(string name)
        {
            // The loaded bitmap is copied into a new Bitmap because a bitmap read from a stream
            // needs that stream kept open. The copy stays valid after the using blocks dispose
            // both.
            using (var le = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resources.Strings.Cj() + name))
                if (le == null) return null;
                else
                    using (var bmp = new Bitmap(le)) return new Bitmap(bmp);
        }

        // Bloqueia os atalhos de navegação do navegador embutido; Esc interrompe o envio em curso.
        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, Keys keyData)
        {
            // Splits the key code from the Control modifier, so Ctrl+R and the others are matched
            // whatever other modifiers are held.
            Keys k = keyData & Keys.KeyCode; bool ctrl = (keyData & Keys.Control) != 0;
            // Refresh, back, forward and the browser's Ctrl shortcuts are swallowed by returning
            // true, so the embedded browser never sees them and cannot reload or leave the chat
            // page.
            if (k == Keys.F5 || k == Keys.BrowserRefresh || k == Keys.BrowserBack || k == Keys.BrowserForward
                || (ctrl && (k == Keys.R || k == Keys.N || k == Keys.O || k == Keys.P || k == Keys.L || k == Keys.F5))
                || keyData == (Keys.Alt | Keys.Left) || keyData == (Keys.Alt | Keys.Right))
                return true;
            if (keyData == Keys.Escape && busy)                      // Esc interrompe o envio em curso
            { try { requestCancel?.Cancel(); } catch { } return true; }
            // Esc while idle and every other key go through normal processing.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // Documento carregado: descarrega o HTML que aguardava.
        private void OnDocumentReady()
        {
            // Only the first DocumentCompleted counts. Later events, such as those from frames,
            // are ignored.
            if (documentReady) return;
            documentReady = true;
            try { chatBrowser.Document.Click += OnDocumentClick; } catch { }
            // Queued HTML is appended in the order it was queued.
            foreach (string html in pendingHtml) AppendHtml(html);
            pendingHtml.Clear();
        }

        private void AppendHtml(string html)
        {
            // Before the document has loaded, the HTML is only queued. OnDocumentReady appends it
            // later.
            if (!documentReady) { pendingHtml.Add(html); return; }
            try
            {
                HtmlDocument doc = chatBrowser.Document;
                HtmlElement body = doc?.Body;
                // With no body yet, the HTML goes back into the queue instead of being lost.
                if (body == null) { pendingHtml.Add(html); return; }
                HtmlElement pending = doc.GetElementById(Resources.Strings.CRv());
                // The existing pending indicator, found by its element id, has its outer HTML
                // replaced before the new block goes in.
                if (pending != null) pending.OuterHtml = Resources.Strings.q();
                // Each piece of HTML is wrapped in a new element appended at the end of the body,
                // so messages appear in call order.
                HtmlElement block = doc.CreateElement(Resources.Strings.CRW());
                block.InnerHtml = html;
                body.AppendChild(block);
                // While a request runs, a new indicator is appended after the block, so the
                // indicator stays last even when tool messages arrive mid-request.
                if (busy)
                {
                    HtmlElement indicator = doc.CreateElement(Resources.Strings.CRW());
                    indicator.InnerHtml = ChatHtmlRenderer.BuildPendingIndicator();
                    body.AppendChild(indicator);
                }
                // Every append scrolls to the bottom so the newest message is visible.
                ScrollToBottom();
            }
            catch (Exception ex) { AssistantSession.WriteLog(Resources.Strings.CRw() + ex.Message); }
        }

        private void ShowPendingIndicator(bool show)
        {
            // Unlike AppendHtml, nothing is queued: before the document loads, the call is simply
            // dropped.
            if (!documentReady) return;
            try
            {
                HtmlDocument doc = chatBrowser.Document;
                HtmlElement pending = doc?.GetElementById(Resources.Strings.CRv());
                if (!show)
                {
                    if (pending != null) pending.OuterHtml = Resources.Strings.q();
                    return;
                }
                // An indicator is added only when none is present, so repeated show calls never
                // duplicate it.
                if (pending == null && doc?.Body != null)
                {
                    HtmlElement indicator = doc.CreateElement(Resources.Strings.CRW());
                    indicator.InnerHtml = ChatHtmlRenderer.BuildPendingIndicator();
                    doc.Body.AppendChild(indicator);
                    ScrollToBottom();
                }
            }
            catch { }
        }

        private void ScrollToBottom()
        {
            try
            {
                HtmlDocument doc = chatBrowser.Document;
                // Scrolls well past the content height and lets the browser clamp to the real
                // bottom. A body 2400 pixels tall gives ScrollTo(0, 102400).
                int height = Math.Max(doc.Body.ScrollRectangle.Height, doc.Body.OffsetRectangle.Height);
                doc.Window.ScrollTo(0, height + 100000);
            }
            catch { }
        }

        // Clique na conversa: procura a ação no elemento ou em até 3 ancestrais.
        private void OnDocumentClick(object sender, HtmlElementEventArgs e)
        {
            try
            {
                // The element under the click point is looked up from the mouse position, not
                // taken from the event source.
                HtmlElement element = chatBrowser.Document.GetElementFromPoint(e.ClientMousePosition);
                for (int depth = 0; element != null && depth < 4; depth++, element = element.Parent)
                {
                    string action = element.GetAttribute(Resources.Strings.CRX());
                    if (!string.IsNullOrEmpty(action)) { HandleAction(action); return; }
                }
            }
            catch { }
        }

        private void HandleAction(string action)
        {
            // Action strings are split on ':'. Forms with a page prefix are handled first, and
            // other forms carry a message index and sometimes a table index.
            string[] parts = action.Split(':');
            // An action starting with the page prefix goes whole to OpenPage, which extracts the
            // number itself.
            if (action.StartsWith(Resources.Strings.CRx(), StringComparison.Ordinal)) { OpenPage(action); return; }
            int index;
            // Two-part form "<prefix>:index": copies that message's text without markup. An index
            // outside the list, for example after ClearConversation, is ignored.
            if (parts.Length >= 2 && parts[0] == Resources.Strings.CRY() && int.TryParse(parts[1], out index) && index >= 0 && index < messages.Count)
            {
                CopyToClipboard(TextUtils.RemoveMarkup(messages[index].Text), Resources.Strings.CRy());
                return;
            }
            int table;
            // Three-part form "<prefix>:message:table": "<prefix>:2:0" copies the first table of
            // the third message as text, and only when both indexes are in range.
            if (parts.Length >= 3 && parts[0] == Resources.Strings.ID() && int.TryParse(parts[1], out index) && int.TryParse(parts[2], out table)
                && index >= 0 && index < messages.Count && table >= 0 && table < messages[index].Attachments.Count)
                CopyToClipboard(ChatHtmlRenderer.TableToText(messages[index].Attachments[table]), Resources.Strings.CRZ());
        }

        private void OpenPage(string action)
        {
            long pageId;
            // An action whose number cannot be parsed is ignored with no status change.
            if (!TextUtils.TryParseTaggedNumber(action, out pageId)) return;
            // Refused while a request runs, with a status message naming the page id.
            if (busy) { statusLabel.Text = Resources.Strings.CRz() + pageId.ToString() + Resources.Strings.F(); return; }
            statusLabel.Text = Resources.Strings.CrA() + pageId.ToString() + Resources.Strings.qv();
            // The query runs on the thread pool and its text result goes into the status label on
            // the UI thread. t.Result is read only when the task did not fault.
            Task.Run(() => AssistantSession.RunElementQuery(pageId)).ContinueWith(t => RunOnUi(() =>
            {
                if (!IsDisposed) statusLabel.Text = t.IsFaulted ? Resources.Strings.cqs() : t.Result;
            }));
        }

        private void OnLockChanged()
        {
            // Ignores the constructor's initial write of the stored value.
            if (updatingFields) return;
            // One chained assignment sets both the saved setting and ChatState.A from the
            // checkbox.
            settings.Locked = ChatState.A = lockedCheckBox.Checked;
            SaveSettings();
            AssistantSession.WriteLog(Resources.Strings.Cra() + (lockedCheckBox.Checked ? Resources.Strings.CrB() : Resources.Strings.BcL()) + Resources.Strings.Crb());
            statusLabel.Text = lockedCheckBox.Checked ? Resources.Strings.Crc() : Resources.Strings.CrC();
        }

        private void CopyToClipboard(string text, string doneMessage)
        {
            // Null or empty text leaves the clipboard and the status label untouched.
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                // SetText can throw when another process holds the clipboard. The error text then
                // goes into the status label instead of propagating.
                Clipboard.SetText(text);
                statusLabel.Text = doneMessage;
            }
            catch (Exception ex) { statusLabel.Text = Resources.Strings.oS() + ex.Message; }
        }

        // Copia a conversa inteira como texto.
        private void CopyConversation()
        {
            // Builds one block per message: a role-specific header (with the time, formatted by a
            // resource format string, for two of the roles), then the text without markup and
            // right-trimmed. An unknown role is written out by name.
            var sb = new StringBuilder();
            foreach (var t in messages)
            {
                if (t.Role == Resources.Strings.CrD()) sb.Append('[').Append(t.Timestamp.ToString(Resources.Strings.Crd())).Append(Resources.Strings.CrE());
                else if (t.Role == Resources.Strings.Bty()) sb.Append('[').Append(t.Timestamp.ToString(Resources.Strings.Crd())).Append(Resources.Strings.Cre());
                else if (t.Role == Resources.Strings.CrF()) sb.Append(Resources.Strings.Crf());
                else if (t.Role == Resources.Strings.sr()) sb.Append(Resources.Strings.CrG());
                else sb.Append(Resources.Strings.wL()).Append(t.Role).Append(Resources.Strings.Cqa());
                // The two Replace calls run in this order on the markup-free text. Trailing
                // whitespace is trimmed before the separator is appended.
                sb.Append(TextUtils.RemoveMarkup(t.Text ?? Resources.Strings.q())
                    .Replace(Resources.Strings.Kc(), Resources.Strings.Lz()).Replace(Resources.Strings.Lz(), Resources.Strings.Kc())
                    .TrimEnd()).Append(Resources.Strings.Crg());
            }
            // The final TrimEnd drops trailing whitespace left after the last message's separator.
            CopyToClipboard(sb.ToString().TrimEnd(), Resources.Strings.CrH());
        }

        private void AddMessage(string role, string text)
        {
            // Late callbacks after the window is disposed, such as from RunOnUi, are dropped.
            if (IsDisposed) return;
            // One role name is treated as an alias and stored and rendered as the assistant role.
            if (role == Resources.Strings.Crh()) role = Resources.Strings.Bty();
            var message = new ChatMessage { Role = role, Text = text ?? Resources.Strings.q(), Timestamp = DateTime.Now };
            // Taken before Add, so it equals the message's position in messages. The renderer
            // embeds it and HandleAction later parses it back.
            int index = messages.Count;
            messages.Add(message);
            string html;
            if (role == Resources.Strings.CrD()) html = ChatHtmlRenderer.BuildMessageBubble(index, message.Text, message.Timestamp);
            else if (role == Resources.Strings.Bty()) html = ChatHtmlRenderer.BuildMessageWithTable(index, message.Text, message.Timestamp, message.Attachments);
            else if (role == Resources.Strings.CrF())
            {
                string body = message.Text;
                // Tool messages split at the first space into chip name and details: "search foo
                // bar" becomes "search" and "foo bar". With no space, or a space at position 0,
                // the whole text becomes the name.
                int space = body.IndexOf(' ');
                html = ChatHtmlRenderer.BuildToolChip(space > 0 ? body.Substring(0, space) : body, space > 0 ? body.Substring(space + 1) : Resources.Strings.q(), message.Timestamp);
            }
            else if (role == Resources.Strings.sr()) html = ChatHtmlRenderer.BuildToolLine(message.Text);
            else if (role == Resources.Strings.BJs()) html = ChatHtmlRenderer.BuildTimestampLine(message.Text, message.Timestamp);
            else html = ChatHtmlRenderer.BuildSystemNotice(message.Text);
            // AppendHtml queues the HTML if the page is not loaded yet. UpdateStatus then
            // refreshes the usage text.
            AppendHtml(html);
            UpdateStatus();
        }

        private void LoadProviderFields()
        {
            // Reloads the model list and stored model for the current provider. The key box is
            // overwritten, not filled from settings, so a stored key is never shown back.
            Provedor provider = CurrentProvider();
            modelBox.Items.Clear();
            modelBox.Items.AddRange(ProviderSettings.GetSupportedModels(provider));
            modelBox.Text = settings.GetProviderValue(provider);
            apiKeyBox.Text = Resources.Strings.q();
            // The layout is updated first so the right fields are visible, then the status line
            // and the chip.
            UpdateConfigLayout();
            UpdateConfigStatus();
            UpdateProviderChip();
        }

        private void UpdateConfigStatus()
        {
            Provedor provider = CurrentProvider();
            // Gratis mode has its own status logic based on the last model catalog.
            if (mode == ModoIA.Gratis) { UpdateOllamaStatus(); return; }
            string azureError = provider == Provedor.Azure ? GetAzureError() : null;
            // For Azure with a stored key but an invalid endpoint setup, the endpoint error wins
            // over the success text. Without a key, the missing-key message below takes priority.
            if (azureError != null && settings.HasProviderOverride(provider))
            {
                configStatusLabel.ForeColor = Color.Firebrick;
                configStatusLabel.Text = azureError;
                return;
            }
            if (settings.HasProviderOverride(provider))
            {
                configStatusLabel.ForeColor = Color.DarkGreen;
                configStatusLabel.Text = Resources.Strings.CrI();
                return;
            }
            configStatusLabel.ForeColor = Color.Firebrick;
            // Missing-key message naming the provider and its display name.
            configStatusLabel.Text = Resources.Strings.Cri() + ProviderSettings.AllModelNames[(int)provider] + Resources.Strings.CrJ() + ProviderSettings.GetDisplayName(provider) + Resources.Strings.Crj();
        }

        private void OnProviderChanged()
        {
            if (updatingFields) return;
            // A provider change during a request is undone: the old index is restored under
            // updatingFields, so this handler returns at once when it fires again.
            if (busy)
            {
                updatingFields = true;
                providerBox.SelectedIndex = ProviderSettings.IndexOfProvider(settings.Provider);
                updatingFields = false;
                return;
            }
            // Switching provider with session history (chatSession.oga non-empty) clears the
            // conversation without asking and adds a notice.
            if (chatSession != null && chatSession.oga.Count > 0)
            {
                ClearConversation(false);
                AddMessage(Resources.Strings.azI(), Resources.Strings.CrK());
            }
            // The new provider is stored, the fields are reloaded for it and the settings are
            // saved.
            settings.Provider = CurrentProvider();
            LoadProviderFields();
            SaveSettings();
        }

        private void OnModelChanged()
        {
            if (updatingFields) return;
            string model = modelBox.Text.Trim();
            string[] models = ProviderSettings.GetSupportedModels(CurrentProvider());
            // In Pro mode an empty model box falls back to the provider's first supported model.
            // In Gratis mode an empty value is kept.
            if (model.Length == 0 && models.Length != 0 && mode == ModoIA.Pro)
            {
                modelBox.Text = models[0];
                model = modelBox.Text;
            }
            // When nothing changed, nothing is saved. Gratis mode still refreshes its status,
            // since the catalog may have changed.
            if (model == settings.GetProviderValue(CurrentProvider()))
            {
                if (mode == ModoIA.Gratis) UpdateOllamaStatus();
                return;
            }
            settings.SetProviderValue(CurrentProvider(), model);
            SaveSettings();
            UpdateProviderChip();
            // Only Gratis and Azure show a status that depends on the model, so only they refresh
            // it here.
            if (mode == ModoIA.Gratis || CurrentProvider() == Provedor.Azure) UpdateConfigStatus();
        }

        private void SaveApiKey()
        {
            string key = (apiKeyBox.Text ?? Resources.Strings.q()).Trim();
            // ValidateApiKey returns an error text or null. On error nothing is stored and a
            // warning box is shown.
            string error = ProviderSettings2.ValidateApiKey(key);
            if (error != null)
            {
                MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The key is set in memory before saving, so it stays in effect for this window even
            // when SaveSettings fails.
            settings.SetProviderOverride(CurrentProvider(), key);
            apiKeyBox.Text = Resources.Strings.q();
            if (SaveSettings())
            {
                UpdateConfigStatus();
                AssistantSession.WriteLog(Resources.Strings.Crk() + ProviderSettings.AllModelNames[(int)CurrentProvider()]);
                // On a successful save the panel collapses and focus returns to the input box,
                // ready to chat.
                configPanel.Visible = false;
                configButton.SetSelected(false);
                inputBox.Focus();
            }
        }

        private void RemoveApiKey()
        {
            // Does nothing when the current provider has no stored key.
            if (!settings.HasProviderOverride(CurrentProvider())) return;
            // The confirmation defaults to the second button, so pressing Enter does not remove
            // the key.
            if (MessageBox.Show(this, Resources.Strings.CrL() + ProviderSettings.AllModelNames[(int)CurrentProvider()] + Resources.Strings.Ke(), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            settings.SetProviderOverride(CurrentProvider(), null);
            if (SaveSettings())
            {
                UpdateConfigStatus();
                AssistantSession.WriteLog(Resources.Strings.Crl() + ProviderSettings.AllModelNames[(int)CurrentProvider()]);
            }
        }

        /// <summary>
        /// Writes this window's settings object to settingsPath. Returns false after showing an
        /// error box, and callers skip their success steps then.
        /// </summary>
        private bool SaveSettings()
        {
            try
            {
                settings.Save(settingsPath);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Resources.Strings.CrM() + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        // Limpa a conversa (pergunta antes quando há histórico enviado).
        private void ClearConversation(bool ask)
        {
            // Ignored while a request runs. With ask true it asks first when the session has
            // history and adds a notice; with ask false it clears silently.
            if (busy) return;
            // The question is asked only when ask is true and chatSession.oga is non-empty. Any
            // answer but Yes leaves everything unchanged.
            if (ask && chatSession != null && chatSession.oga.Count > 0
                && MessageBox.Show(this, Resources.Strings.Crm(), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Dropping the session makes the next SendMessage build a new RequestOptions.
            chatSession = null;
            ChatState.olr = null;
            pendingAttachment = null;
            UpdateAttachmentLink();
            messages.Clear();
            // Queued HTML is dropped too, so old messages are not appended once the document
            // finishes loading.
            pendingHtml.Clear();
            try
            {
                // The page body is replaced only when the document is loaded and has a body.
                // Failures are ignored.
                if (documentReady && chatBrowser.Document?.Body != null)
                    chatBrowser.Document.Body.InnerHtml = Resources.Strings.q();
            }
            catch { }
            if (ask) AddMessage(Resources.Strings.azI(), Resources.Strings.CrN());
            UpdateStatus();
        }

        // Enviar (ou cancelar o envio em curso)
        private async void SendMessage()
        {
            // While busy, a send (click, Enter or suggestion) only requests cancellation of the
            // running request.
            if (busy)
            {
                try { requestCancel?.Cancel(); } catch { }
                // Disabled until SetBusy(false) re-enables it, so repeated clicks do nothing while
                // the cancellation is in progress.
                sendButton.Enabled = false;
                statusLabel.Text = Resources.Strings.cqw();
                return;
            }
            string userText = (inputBox.Text ?? Resources.Strings.q()).Trim();
            // Captured now. pendingAttachment is cleared only once sending gets past image
            // encoding.
            ResponseSnapshot attachment = pendingAttachment;   // anexo consumido ao enviar
            // An attachment with no text is sent with a fixed resource text as the message.
            if (userText.Length == 0 && attachment != null) userText = Resources.Strings.cqX();
            // Empty input with no attachment is ignored silently.
            if (userText.Length == 0) return;
            if (!AssistantSession.IsActive())
            {
                AddMessage(Resources.Strings.sr(), Resources.Strings.cqx() + ServiceUrls.GetModeName(mode) + Resources.Strings.F());
                return;
            }
            Provedor provider = CurrentProvider();
            string endpoint = null;
            // Commits whatever is typed in the model box before the stored model is read.
            OnModelChanged();
            string model = settings.GetProviderValue(provider);
            string apiKey;
            if (mode == ModoIA.Gratis)
            {
                ModelCatalog result = catalog;
                // Gratis mode runs a chain of checks before any request: catalog available, model
                // known, model installed, endpoint valid. Each failure adds one error message and
                // stops.
                if (result == null || !result.IsAvailable)
                {
                    AddMessage(Resources.Strings.sr(), loadingModels ? Resources.Strings.cqy() : (result?.ActiveModel ?? Resources.Strings.cqY()));
                    // When the server was not reachable and no probe is running, a new probe
                    // starts so a later send can succeed.
                    if (!loadingModels) RefreshModels(); // tenta de novo assim que o servidor local responder
                    return;
                }
                ModelDescriptor found = OllamaHelpers.FindModel(result.Models, model);
                if (found == null) { AddMessage(Resources.Strings.sr(), Resources.Strings.BxM() + model + Resources.Strings.cgZ() + ServiceUrls.BuildApiUrl(recommendedModel) + Resources.Strings.cqZ()); return; }
                if (found.IsInstalled == false) { AddMessage(Resources.Strings.sr(), OllamaHelpers.BuildUrl(model, recommendedModel)); return; }
                // ValidateLocalUrl returns an error or null and gives back the normalized base
                // address, to which a fixed path suffix is appended.
                if (ServiceUrls.ValidateLocalUrl(settings.Endpoint, out string baseUrl) != null) { AddMessage(Resources.Strings.sr(), Resources.Strings.cqz()); return; }
                endpoint = baseUrl + Resources.Strings.BoK();
                apiKey = Resources.Strings.q();
            }
            else
            {
                // Pro mode needs a stored key for the provider. Without one, the config panel
                // opens with focus on the key box.
                apiKey = settings.GetProviderOverride(provider);
                if (string.IsNullOrEmpty(apiKey))
                {
                    AddMessage(Resources.Strings.sr(), Resources.Strings.cRA() + ProviderSettings.AllModelNames[(int)provider] + Resources.Strings.cRa());
                    configPanel.Visible = true;
                    configButton.SetSelected(true);
                    apiKeyBox.Focus();
                    return;
                }
                if (provider == Provedor.Azure)
                {
                    // For Azure the endpoint is built from settings.Language, the model and
                    // settings.Culture. Other Pro providers keep a null endpoint.
                    endpoint = ServiceUrls.BuildChatEndpoint(settings.Language, model, settings.Culture, out string azureError);
                    if (endpoint == null)
                    {
                        AddMessage(Resources.Strings.sr(), azureError + Resources.Strings.cRB());
                        configPanel.Visible = true;
                        configButton.SetSelected(true);
                        return;
                    }
                }
            }
            // A new session is built when there is none or when the provider, model or endpoint
            // changed since it was built. Otherwise the history continues.
            if (chatSession == null || chatSession.ofu != provider || chatSession.ofv != model || chatSession.ofy != endpoint)
            {
                // Tells the user that earlier history is not carried into the new session.
                if (chatSession != null && chatSession.oga.Count > 0) AddMessage(Resources.Strings.azI(), Resources.Strings.cRb());
                chatSession = new RequestOptions
                {
                    ofu = provider,
                    ofv = model,
                    ofy = endpoint,
                    ofx = Resources.Strings.cqT(),
                    ofz = AssistantSession.GetOpenRequests(),
                    ogh = AssistantSession.InvokeTool
                };
                // A new session starts without the extended setting.
                sessionExtended = false;
                // Messages from the session are routed through RunOnUi, so they can be raised from
                // any thread and still reach AddMessage on the UI thread.
                chatSession.ogi = (kind, text) => RunOnUi(() => AddMessage(kind, text));
                AssistantSession.WriteLog(Resources.Strings.cRC() + ServiceUrls.GetModeName(mode) + Resources.Strings.gL() + ProviderSettings.AllModelNames[(int)provider] + Resources.Strings.gL() + model);
            }
            // The key is assigned on every send, so a key saved since the session was built takes
            // effect on a reused session.
            chatSession.ofw = apiKey;
            if (!string.IsNullOrEmpty(apiKey)) AssistantSession.SetMaskedText(apiKey);
            string continuationId = null;
            string continuationToken = null;
            string prompt = userText;                               // o que vai no pedido
            if (attachment != null)
            {
                ChatState.olr = attachment;
                // Only an explicit false skips image encoding. Null (unknown) or true tries to
                // encode, so continuationId stays null only when encoding is skipped.
                bool? capability = AssistantService.DetectModelCapability(provider, model);
                try
                {
                    if (capability != false) continuationId = AssistantService.ResizeImageToBase64(attachment.Data, out continuationToken, out _);
                }
                catch (Exception ex)
                {
                    // Encoding failure ends the send before pendingAttachment is cleared, so the
                    // attachment stays attached for another try.
                    AddMessage(Resources.Strings.sr(), Resources.Strings.cRc() + ex.Message);
                    return;
                }
                // The prompt gets the attachment title plus one of two notes, depending on whether
                // image data goes with it.
                prompt = userText + Resources.Strings.cRD() + attachment.Title + (continuationId == null ? Resources.Strings.cRE() : Resources.Strings.cRd()) + Resources.Strings.ss();
                if (continuationId == null) AddMessage(Resources.Strings.azI(), AssistantService.BuildRequestLabel(provider, model) + Resources.Strings.cRe());
                pendingAttachment = null;
                UpdateAttachmentLink();
            }
            // The displayed user message adds the attachment title to the text typed by the user.
            AddMessage(Resources.Strings.CrD(), attachment != null ? userText + Resources.Strings.cRF() + attachment.Title : userText);
            inputBox.Clear();                                       // limpa o campo de entrada
            // The log records the text length, the text cut to 200 characters and the attachment
            // size in whole KiB: 307200 bytes logs as 300.
            AssistantSession.WriteLog(Resources.Strings.cRf() + userText.Length.ToString() + Resources.Strings.cRG() + AssistantSession.Truncate(userText, 200)
                + (attachment != null ? Resources.Strings.cRg() + (attachment.Data.Length / 1024).ToString() + Resources.Strings.BHd() + (continuationId == null ? Resources.Strings.cRH() : Resources.Strings.q()) + Resources.Strings.ss() : Resources.Strings.q()));
            // The worker and the continuation use this local, not the field.
            RequestOptions session = chatSession;
            // Once SupportsImages reports true for a send, the session stays extended for its
            // remaining sends.
            sessionExtended |= AssistantService.SupportsImages(provider, model, userText, attachment != null);
            AssistantService.ConfigureRequestOptions(session, sessionExtended, (text, count) => RunOnUi(() =>
            {
                // Progress callbacks update the status only while the window is alive and still
                // busy, so a late callback cannot overwrite the final status.
                if (!IsDisposed && busy) statusLabel.Text = AssistantService.BuildStatusMessage(text, count);
            }));
            if (sessionExtended) AssistantSession.WriteLog(Resources.Strings.cRh() + (session.ogt != null ? Resources.Strings.cRI() + session.ogt : Resources.Strings.q()));
            // The worker captures this local source. The field is what Esc, closing and the send
            // button cancel, and SetBusy(false) disposes it.
            CancellationTokenSource cancelSource = requestCancel = new CancellationTokenSource();
            SetBusy(true);
            Stopwatch timer = Stopwatch.StartNew();
            string responseText = null, errorText = null;
            bool canceled = false;
            // Computed on the UI thread before the worker starts, from chatSession.oga being
            // empty.
            bool freshSession = session.oga.Count == 0;
            try
            {
                responseText = await Task.Run(() =>                 // HTTP fora da UI thread
                {
                    if (freshSession)
                    {
                        session.ofx = Resources.Strings.cqT();
                        session.ogz = AssistantSession.ReadSessionResult();
                    }
                    // Without image data, a single text-only call is made. Its async result is
                    // waited on synchronously inside the worker.
                    if (continuationId == null) return session.A(prompt, cancelSource.Token).GetAwaiter().GetResult();
                    try
                    {
                        return session.A(prompt, continuationId, continuationToken, cancelSource.Token).GetAwaiter().GetResult();
                    }
                    catch (ConfigException ex) when (AssistantService.IsReasoningModel(ex.Message))
                    {
                        // o modelo recusou a imagem: repete uma vez só com o texto
                        session.b();
                        // This runs on the worker thread, so the notice goes through RunOnUi.
                        RunOnUi(() => AddMessage(Resources.Strings.azI(), AssistantService.BuildRequestLabel(provider, model)));
                        // The retry sends the user text with the attachment title. Any exception
                        // from the retry reaches the outer catches below.
                        return session.A(userText + Resources.Strings.cqt() + attachment?.Title + Resources.Strings.cqU(), cancelSource.Token).GetAwaiter().GetResult();
                    }
                });
            }
            catch (OperationCanceledException) { canceled = true; }
            catch (ConfigException ex) { errorText = ex.Message; }
            catch (Exception ex) { errorText = Resources.Strings.BNw() + ex.GetType().Name + Resources.Strings.eg() + ex.Message; }
            // After the await the code is normally back on the UI thread, so RunOnUi runs the
            // action directly.
            RunOnUi(() =>
            {
                if (IsDisposed) return;
                // busy is cleared before the reply is added, so AppendHtml does not re-add a
                // pending indicator after it.
                busy = false;
                ShowPendingIndicator(false);
                if (responseText != null)
                {
                    AddMessage(Resources.Strings.Bty(), responseText);
                    // The log records the reply length, the elapsed milliseconds and the session's
                    // ogc and ogd values.
                    AssistantSession.WriteLog(Resources.Strings.cqu() + responseText.Length.ToString() + Resources.Strings.CqZ() + timer.ElapsedMilliseconds.ToString() + Resources.Strings.cqV() + session.ogc.ToString() + Resources.Strings.hM() + session.ogd.ToString() + Resources.Strings.cqv());
                }
                else if (canceled)
                {
                    AddMessage(Resources.Strings.azI(), Resources.Strings.BNI());
                    AssistantSession.WriteLog(Resources.Strings.cqW());
                }
                else
                {
                    AddMessage(Resources.Strings.sr(), errorText);
                    AssistantSession.WriteLog(Resources.Strings.BLs() + AssistantSession.Truncate(errorText, 400));
                }
                // Runs only on the cancel and error paths, after the message for that outcome has
                // been added.
                if (responseText == null) session.b();
                SetBusy(false);
            });
        }

        /// <summary>
        /// Switches the window between idle and busy. The send button stays enabled in both states,
        /// because while busy it is the cancel control.
        /// </summary>
        private void SetBusy(bool processing)
        {
            busy = processing;
            sendButton.Enabled = true;
            sendButton.SetExpanded(processing);
            // Controls that could change provider, model, key or conversation mid-request are
            // disabled for its whole duration.
            providerBox.Enabled = modelBox.Enabled = newChatLink.Enabled = saveKeyButton.Enabled = removeKeyButton.Enabled = suggestionsPanel.Enabled = lockedCheckBox.Enabled = !processing;
            languageBox.Enabled = cultureBox.Enabled = endpointBox.Enabled = !processing;
            // The refresh buttons also stay disabled while a model probe is running.
            refreshModelsButton.Enabled = setupRefreshButton.Enabled = !processing && !loadingModels;
            ShowPendingIndicator(processing);
            if (!processing)
            {
                // A finished request's token source is disposed and dropped, and input focus
                // returns to the text box.
                try { requestCancel?.Dispose(); } catch { }
                requestCancel = null;
                inputBox.Focus();
            }
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            // Status text reflects busy. Error and copy messages set elsewhere are overwritten on
            // the next call.
            statusLabel.Text = busy ? Resources.Strings.CrO() : Resources.Strings.Crn();
            // Usage values fall back to 0 when there is no session.
            long used = chatSession?.ogc ?? 0;
            long limit = chatSession?.ogd ?? 0;
            string usage = TextFormatter.FormatSizeRange(used, limit);
            // The footer is laid out again only when the usage text changes, because an empty text
            // hides the usage label and changes the footer height.
            if (usage != usageLabel.Text)
            {
                usageLabel.Text = usage;
                toolTip.SetToolTip(usageLabel, usage.Length == 0 ? null : TextFormatter.FormatProgress(used, limit));
                LayoutBottomPanel();
            }
        }

        // Posiciona links, status, uso e aviso no rodapé.
        private void LayoutBottomPanel()
        {
            // Skipped before the footer exists and while a layout is already running.
            if (bottomPanel == null || layingOut) return;
            layingOut = true;
            try
            {
                int width = bottomPanel.ClientSize.Width;
                // At width 780 the links get at most max(120, 780 − 28 − 150) = 602 pixels. With a
                // preferred width of 380, the status label starts at 14 + 380 + 8 = 402 and is 780
                // − 14 − 402 = 364 wide.
                int linksWidth = Math.Min(linksPanel.GetPreferredSize(Size.Empty).Width, Math.Max(120, width - 28 - 150));
                linksPanel.SetBounds(14, 154, linksWidth, 22);
                int statusLeft = 14 + linksWidth + 8;
                statusLabel.SetBounds(statusLeft, 154, Math.Max(40, width - 14 - statusLeft), 20);
                bool showUsage = usageLabel.Text.Length > 0;
                usageLabel.Visible = showUsage;
                // The usage label is 170 pixels wide and right-aligned: at width 780 it starts at
                // x = 596.
                if (showUsage) usageLabel.SetBounds(width - 14 - 170, 179, 170, 18);
                int noteWidth = Math.Max(120, width - 28 - (showUsage ? 180 : 0));
                // The disclaimer height comes from measuring its wrapped text at the available
                // width: 780 − 28 − 180 = 572 pixels when usage is shown.
                int noteHeight = TextRenderer.MeasureText(disclaimerLabel.Text, disclaimerLabel.Font, new Size(noteWidth, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height;
                disclaimerLabel.SetBounds(14, 180, noteWidth, noteHeight + 2);
                // The footer ends 6 pixels below the disclaimer, and below y = 197 when usage is
                // shown.
                int height = Math.Max(disclaimerLabel.Bottom, showUsage ? 197 : 0) + 6;
                // Set only when different. The Resize it fires is stopped by layingOut.
                if (bottomPanel.Height != height) bottomPanel.Height = height;
            }
            catch { }
            finally { layingOut = false; }
        }

        private void RunOnUi(Action action)
        {
            // Does nothing after dispose. From another thread the action is posted without
            // waiting, and on the UI thread it runs at once.
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                // BeginInvoke throws when the handle is already gone during closing. That
                // exception is ignored.
                try { BeginInvoke(action); } catch { }
            }
            else action();
        }

        /// <summary>Abre o arquivo de log.</summary>
        private void OpenLogFile()
        {
            try
            {
                string path = AssistantSession.GetLogPath();
                // Starts the program named by a resource string with the log path as its argument.
                // A missing file shows a message with the expected path.
                if (File.Exists(path)) Process.Start(Resources.Strings.Cro(), Resources.Strings.aMC() + path + Resources.Strings.aMC());
                else MessageBox.Show(this, Resources.Strings.CrP() + path, Text);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); }
        }

        // Campos do modo Gratis e painel de instalação do servidor local.
        private void BuildSetupPanel(int width)
        {
            // All four Gratis buttons get the flat style. The two refresh buttons are then
            // recolored with the accent color.
            foreach (Button button in new[] { refreshModelsButton, copyRecommendedButton, setupCopyButton, setupRefreshButton })
            {
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderColor = Theme.BorderColor;
                button.BackColor = Color.White;
                button.ForeColor = Theme.TextColor;
            }
            foreach (Button button in new[] { refreshModelsButton, setupRefreshButton })
            {
                button.BackColor = AccentColor;
                button.ForeColor = Color.White;
                button.FlatAppearance.BorderColor = AccentColor;
            }
            // These fields are always added to configPanel. UpdateConfigLayout controls their
            // visibility per mode and provider.
            configPanel.Controls.Add(languageLabel);
            configPanel.Controls.Add(languageBox);
            configPanel.Controls.Add(cultureLabel);
            configPanel.Controls.Add(cultureBox);
            configPanel.Controls.Add(endpointBox);
            configPanel.Controls.Add(refreshModelsButton);
            configPanel.Controls.Add(recommendedModelBox);
            configPanel.Controls.Add(copyRecommendedButton);
            configPanel.Controls.Add(consentLink);
            toolTip.SetToolTip(languageBox, Resources.Strings.Crp());
            toolTip.SetToolTip(cultureBox, Resources.Strings.CrQ());
            toolTip.SetToolTip(endpointBox, Resources.Strings.Crq());
            toolTip.SetToolTip(recommendedModelBox, Resources.Strings.CrR());

            // Setup panel rows: title at y 10, text at 34, and numbered steps at 70, 92, 114 and
            // 142, with a small note at 172.
            setupPanel.Width = width;
            int left = 20, top = 10;
            setupTitleLabel.Location = new Point(left, top);
            setupPanel.Controls.Add(setupTitleLabel);
            setupTextLabel.SetBounds(left, top + 24, width - 2 * left, 34);
            setupTextLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            setupPanel.Controls.Add(setupTextLabel);
            top += 60;
            setupPanel.Controls.Add(CreateStepLabel(Resources.Strings.Crr(), Resources.Strings.CrS(), left, top));
            var downloadLink = new LinkLabel { Text = Resources.Strings.Crs(), AutoSize = true, LinkColor = Theme.PrimaryColor, ActiveLinkColor = Theme.PrimaryDarkColor, Location = new Point(left + 140, top) };
            downloadLink.LinkClicked += (s, e) =>
            {
                // Opens a resource-named target through the shell. Failures are ignored.
                try { Process.Start(new ProcessStartInfo(Resources.Strings.cqS()) { UseShellExecute = true }); } catch { }
            };
            setupPanel.Controls.Add(downloadLink);
            setupPanel.Controls.Add(CreateStepLabel(Resources.Strings.CrT(), Resources.Strings.Crt(), left, top + 22));
            setupPanel.Controls.Add(CreateStepLabel(Resources.Strings.CrU(), Resources.Strings.Cru(), left, top + 44));
            // The model name box and copy button sit on the third step's row, 41 pixels below the
            // first step.
            setupModelBox.SetBounds(left + 240, top + 41, 200, 23);
            setupPanel.Controls.Add(setupModelBox);
            setupCopyButton.SetBounds(left + 446, top + 40, 80, 25);
            setupPanel.Controls.Add(setupCopyButton);
            setupPanel.Controls.Add(CreateStepLabel(Resources.Strings.CrV(), Resources.Strings.Crv(), left, top + 72));
            setupRefreshButton.SetBounds(left + 162, top + 68, 150, 26);
            setupPanel.Controls.Add(setupRefreshButton);
            setupPanel.Controls.Add(new Label { AutoSize = true, ForeColor = Theme.MutedTextColor, Location = new Point(left, top + 102), Font = new Font(Resources.Strings.cT(), 8.25f), Text = Resources.Strings.CrW() });
        }

        private static Label CreateStepLabel(string step, string text, int x, int y)
        {
            // The 2-pixel offset lines the label text up with the buttons and boxes placed on the
            // same row.
            return new Label { Text = step + Resources.Strings.Eu() + text, AutoSize = true, ForeColor = Theme.TextColor, Location = new Point(x, y + 2) };
        }

        // Mostra os campos do modo/provedor corrente.
        private void UpdateConfigLayout()
        {
            // Sets visibility, labels and bounds of the config fields for the current mode and
            // provider, and sizes the panel to fit.
            bool local = mode == ModoIA.Gratis;
            bool azure = !local && CurrentProvider() == Provedor.Azure;
            providerLabel.Text = local ? Resources.Strings.Crw() : Resources.Strings.CRI();
            providerBox.Visible = !local;
            endpointBox.Visible = local;
            // In Gratis mode the endpoint box takes the hidden provider box's place and size.
            if (local) endpointBox.SetBounds(100, 10, ProviderBoxWidth, 23);
            modelLabel.Text = azure ? Resources.Strings.CrX() : Resources.Strings.aHN();
            modelBox.DropDownStyle = ComboBoxStyle.DropDown;
            // The key controls are hidden in Gratis mode, but the key label is then shown again
            // below with another text, as the caption of the refresh row.
            apiKeyLabel.Visible = apiKeyBox.Visible = saveKeyButton.Visible = removeKeyButton.Visible = !local;
            refreshModelsButton.Visible = recommendedModelBox.Visible = copyRecommendedButton.Visible = local;
            if (local)
            {
                apiKeyLabel.Visible = true;
                apiKeyLabel.Text = Resources.Strings.Crx();
                refreshModelsButton.SetBounds(100, 39, 140, 25);
                recommendedModelBox.SetBounds(250, 40, 200, 23);
                copyRecommendedButton.SetBounds(456, 39, 80, 25);
            }
            languageLabel.Visible = languageBox.Visible = cultureLabel.Visible = cultureBox.Visible = azure;
            // The lock row sits at y 94, or at 124 when the Azure row is shown. The panel height
            // becomes 124 or 154.
            int top = 94;
            if (azure)
            {
                languageLabel.Location = new Point(16, 98);
                languageBox.SetBounds(100, 94, 300, 23);
                cultureLabel.Location = new Point(412, 98);
                cultureBox.SetBounds(486, 94, 74, 23);
                languageBox.Text = settings.Language ?? Resources.Strings.q();
                // An empty culture setting shows a default text from resources.
                cultureBox.Text = settings.Culture ?? Resources.Strings.CrY();
                top = 124;
            }
            lockedCheckBox.Location = new Point(100, top);
            consentLink.Location = new Point(400, top + 2);
            configPanel.Height = top + 30;
        }

        private string GetAzureError()
        {
            string error;
            // Builds the endpoint only to get its error text. Returns null when the Azure settings
            // produce a valid endpoint.
            ServiceUrls.BuildChatEndpoint(settings.Language, settings.GetProviderValue(Provedor.Azure), settings.Culture, out error);
            return error;
        }

        private void OnAzureFieldsChanged()
        {
            // Acts only in Pro mode with Azure selected, and not during updates made by the code
            // itself.
            if (updatingFields || mode != ModoIA.Pro || CurrentProvider() != Provedor.Azure) return;
            string resource = (languageBox.Text ?? Resources.Strings.q()).Trim();
            string version = (cultureBox.Text ?? Resources.Strings.q()).Trim();
            // An empty resource gives no error and is stored empty. A non-empty one is checked by
            // ValidateCloudUrl.
            string error = resource.Length == 0 ? null : ServiceUrls.ValidateCloudUrl(resource, out _);
            // NormalizeModelId returns null for an unusable version, which is reported below.
            string versionId = ServiceUrls.NormalizeModelId(version);
            if (error != null)
            {
                configStatusLabel.ForeColor = Color.Firebrick;
                configStatusLabel.Text = error;
                return;
            }
            if (versionId == null)
            {
                configStatusLabel.ForeColor = Color.Firebrick;
                configStatusLabel.Text = Resources.Strings.Cry();
                return;
            }
            if (resource.Length > 0)
            {
                // Called again only for its cleaned output, because the first call discarded it.
                ServiceUrls.ValidateCloudUrl(resource, out string cleaned);
                resource = cleaned;
            }
            // Settings are saved only when the cleaned resource or the normalized version differs
            // from the stored value. The boxes then show the normalized forms.
            if (resource != (settings.Language ?? Resources.Strings.q()) || versionId != (settings.Culture ?? Resources.Strings.q()))
            {
                settings.Language = resource;
                settings.Culture = versionId;
                languageBox.Text = resource;
                cultureBox.Text = versionId;
                SaveSettings();
            }
            UpdateConfigStatus();
        }

        // Modo Gratis: consulta os modelos instalados no servidor local.
        private async void RefreshModels()
        {
            // Runs only in Gratis mode, on a live window, and not while another probe is running.
            if (loadingModels || IsDisposed || mode != ModoIA.Gratis) return;
            // An invalid address becomes a catalog carrying only the error text, so the status and
            // setup panel show it as an unreachable server.
            string error = ServiceUrls.ValidateLocalUrl(endpointBox.Text, out string ollamaUrl);
            if (error != null)
            {
                ApplyCatalog(new ModelCatalog { ActiveModel = error });
                return;
            }
            // The normalized address is written back to the box and saved when it differs from the
            // stored endpoint.
            endpointBox.Text = ollamaUrl;
            if (ollamaUrl != settings.Endpoint)
            {
                settings.Endpoint = ollamaUrl;
                SaveSettings();
            }
            loadingModels = true;
            refreshModelsButton.Enabled = setupRefreshButton.Enabled = false;
            configStatusLabel.ForeColor = Theme.MutedTextColor;
            configStatusLabel.Text = Resources.Strings.cRi() + ollamaUrl + Resources.Strings.qv();
            ModelCatalog result;
            try
            {
                // Task.Run unwraps the async probe's task. CancellationToken.None means closing
                // the window does not stop the probe, so IsDisposed is checked after it.
                result = await Task.Run(() => OllamaHelpers.ProbeModelAsync(ollamaUrl, RequestOptions.A, CancellationToken.None));
            }
            catch
            {
                // Any exception from the probe becomes a catalog carrying a fixed message.
                result = new ModelCatalog { ActiveModel = Resources.Strings.cqY() };
            }
            loadingModels = false;
            if (IsDisposed) return;
            // After the probe, the refresh buttons are enabled again only when no chat request is
            // running.
            refreshModelsButton.Enabled = setupRefreshButton.Enabled = !busy;
            // Logs the model count and, when SelectedIndex is above zero, that value too;
            // otherwise it logs the unavailable text.
            AssistantSession.WriteLog(Resources.Strings.cRJ() + (result.IsAvailable
                ? Resources.Strings.cRj() + result.Models.Count.ToString() + Resources.Strings.cRK() + (result.SelectedIndex > 0 ? Resources.Strings.dr() + result.SelectedIndex.ToString() + Resources.Strings.cRk() : Resources.Strings.q())
                : Resources.Strings.CpG()));
            ApplyCatalog(result);
        }

        private void ApplyCatalog(ModelCatalog result)
        {
            // Stores the catalog, refills the model list and picks a model under updatingFields,
            // so OnModelChanged ignores these writes.
            catalog = result;
            updatingFields = true;
            modelBox.Items.Clear();
            string chosen = null;
            if (result.IsAvailable)
            {
                foreach (ModelDescriptor model in result.Models) modelBox.Items.Add(model.Name);
                // ChooseModel picks among the listed models using the stored model and the
                // recommended one.
                chosen = OllamaHelpers.ChooseModel(result.Models, settings.GetProviderValue(Provedor.Ollama), recommendedModel);
            }
            // With nothing chosen or the server unavailable, the box keeps the stored model name.
            modelBox.Text = chosen ?? settings.GetProviderValue(Provedor.Ollama);
            updatingFields = false;
            // The pick is saved only when it differs from the stored model.
            if (chosen != null && chosen != settings.GetProviderValue(Provedor.Ollama))
            {
                settings.SetProviderValue(Provedor.Ollama, chosen);
                SaveSettings();
            }
            UpdateOllamaStatus();
            UpdateProviderChip();
        }

        private void ShowSetupPanel(bool show, string title = null, string text = null)
        {
            // Title and text change only when showing. Hiding keeps the last texts.
            if (show)
            {
                setupTitleLabel.Text = title;
                setupTextLabel.Text = text;
            }
            setupPanel.Visible = show;
        }

        private void UpdateOllamaStatus()
        {
            // Sets the status line and setup panel in Gratis mode from the last catalog and the
            // typed model name. Pro mode returns at once.
            if (mode != ModoIA.Gratis) return;
            ModelCatalog result = catalog;
            string model = (modelBox.Text ?? Resources.Strings.q()).Trim();
            // No catalog yet means no probe has finished. A neutral message is shown and
            // ChatState.olq is left as it is.
            if (result == null)
            {
                configStatusLabel.ForeColor = Theme.MutedTextColor;
                configStatusLabel.Text = Resources.Strings.CrZ();
                return;
            }
            ModelDescriptor found = null;
            if (!result.IsAvailable)
            {
                configStatusLabel.ForeColor = Color.Firebrick;
                configStatusLabel.Text = Resources.Strings.Crz();
                // Unreachable server: the setup panel opens with the error text carried in
                // ActiveModel.
                ShowSetupPanel(true, Resources.Strings.CSA(), result.ActiveModel);
            }
            else if (result.Models.Count == 0)
            {
                configStatusLabel.ForeColor = Color.Firebrick;
                configStatusLabel.Text = Resources.Strings.CSa();
                // A reachable server with no models opens the setup panel, with an extra note when
                // SelectedIndex is above zero.
                ShowSetupPanel(true, Resources.Strings.CSB(), Resources.Strings.CSb() + (result.SelectedIndex > 0 ? Resources.Strings.CSC() : Resources.Strings.q()));
            }
            else
            {
                found = OllamaHelpers.FindModel(result.Models, model);
                if (found == null)
                {
                    configStatusLabel.ForeColor = Color.Firebrick;
                    // An unknown model hides the setup panel and names the model, with BuildApiUrl
                    // for the typed name, or for the recommended one when the box is empty.
                    configStatusLabel.Text = Resources.Strings.BxM() + model + Resources.Strings.CSc() + ServiceUrls.BuildApiUrl(model.Length > 0 ? model : recommendedModel);
                    ShowSetupPanel(false);
                }
                else if (found.IsInstalled == false)
                {
                    configStatusLabel.ForeColor = Color.Firebrick;
                    configStatusLabel.Text = OllamaHelpers.Describe(found);
                    // A known but uninstalled model opens the setup panel for that model.
                    ShowSetupPanel(true, Resources.Strings.BxM() + found.Name + Resources.Strings.CSD(), Resources.Strings.CSd());
                }
                else
                {
                    configStatusLabel.ForeColor = Color.DarkGreen;
                    configStatusLabel.Text = Resources.Strings.CSE() + OllamaHelpers.Describe(found);
                    ShowSetupPanel(false);
                }
            }
            // ChatState.olq becomes null only for a found model whose IsSelected is true.
            // Otherwise it gets BuildShowUrl for the typed model or a default name.
            ChatState.olq = found != null && found.IsSelected.GetValueOrDefault() ? null : OllamaHelpers.BuildShowUrl(model.Length > 0 ? model : Resources.Strings.BoP());
            // The tooltip repeats the status, since long texts can be cut off in the label.
            toolTip.SetToolTip(configStatusLabel, configStatusLabel.Text);
        }

        private void ShowConsentDialog()
        {
            // Pro mode edits this window's settings. Gratis mode loads a separate object with
            // Load(null) and saves it with Save(null).
            ProviderSettings2 target = mode == ModoIA.Pro ? settings : ProviderSettings2.Load(null);
            using (var dialog = new ConsentDialog(true, target.Verbose))
            {
                dialog.ShowDialog(this);
                // When the option is unchanged after the dialog closes, nothing is saved.
                if (dialog.IsOptionChecked() == target.Verbose) return;
                target.Verbose = dialog.IsOptionChecked();
                if (mode == ModoIA.Pro)
                {
                    SaveSettings();
                    return;
                }
                try
                {
                    target.Save(null);
                }
                catch (Exception ex)
                {
                    // Gratis save errors go to the status label, while Pro mode's SaveSettings
                    // shows a message box.
                    statusLabel.Text = Resources.Strings.CSe() + ex.Message;
                }
            }
        }

        /// <summary>
        /// Field layout for GlobalMemoryStatusEx. Length must hold the struct size before the call,
        /// as the constructor in GetTotalMemoryGb does.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct MemoryStatusEx
        {
            public uint Length, MemoryLoad; public ulong TotalPhysical, AvailablePhysical, TotalPageFile, AvailablePageFile, TotalVirtual, AvailableVirtual, AvailableExtendedVirtual;
        }

        /// <summary>
        /// Total physical memory in GB, with 0 on any failure. 17179869184 bytes divided by
        /// 1073741824 gives 16.0.
        /// </summary>
        internal static double GetTotalMemoryGb()
        {
            try
            {
                var p = new MemoryStatusEx { Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx)) };
                return GlobalMemoryStatusEx(ref p) ? p.TotalPhysical / 1073741824.0 : 0;
            }
            catch { return 0; }
        }

        // Primeiro arquivo de imagem suportado entre os dados arrastados (ou null).
        private static string GetDroppedImage(IDataObject data)
        {
            try
            {
                // Returns null when the data holds no file list or when reading it throws.
                if (data == null || !data.GetDataPresent(DataFormats.FileDrop)) return null;
                // The first dropped file whose lowercased extension is in ImageExtensions wins, so
                // "Photo.JPG" and "photo.jpg" match the same entry.
                return !(data.GetData(DataFormats.FileDrop) is string[] files) ? null : files.FirstOrDefault(c => ImageExtensions.Contains(Path.GetExtension(c).ToLowerInvariant()));
            }
            catch { return null; }
        }

        // Anexar imagem ao próximo envio.
        private void BrowseAttachment()
        {
            // A file picked in the dialog goes through AttachFile, with its size check and format
            // check.
            using (var sl = new OpenFileDialog { Title = Resources.Strings.CSF(), Filter = Resources.Strings.CSf() })
                if (sl.ShowDialog(this) == DialogResult.OK) AttachFile(sl.FileName);
        }

        // Guarda a imagem (lida uma única vez) para anexar no próximo envio.
        private void AttachFile(string path)
        {
            try
            {
                // The size is checked from file metadata before reading, so files over 15 MiB are
                // never loaded into memory.
                var fi = new FileInfo(path);
                if (fi.Length > MaxAttachmentBytes) { AddMessage(Resources.Strings.sr(), Resources.Strings.CSG()); return; }
                var data = File.ReadAllBytes(path);
                // Decoding the bytes as an image rejects non-image files. The exception is
                // reported and the previous attachment is kept.
                using (var ms = new MemoryStream(data)) using (Image.FromStream(ms)) { } // valida o formato
                // The bytes are read once and kept, so later edits to the file do not change what
                // is sent. The content type is a resource prefix plus the lowercased extension
                // without its dot: "a.JPG" gives the prefix plus "jpg".
                pendingAttachment = new ResponseSnapshot { Data = data, Title = Path.GetFileName(path), ContentType = Resources.Strings.CSg() + Path.GetExtension(path).TrimStart('.').ToLowerInvariant() };
                UpdateAttachmentLink();
            }
            catch (Exception ex) { AddMessage(Resources.Strings.sr(), Resources.Strings.CSH() + ex.Message); }
        }

        // Colar imagem/arquivo da área de transferência.
        private bool PasteAttachment()
        {
            try
            {
                if (Clipboard.ContainsImage())
                {
                    using (var im = Clipboard.GetImage())
                    using (var ms = new MemoryStream())
                    {
                        // Returns false when the clipboard holds no readable image, so the normal
                        // text paste goes ahead.
                        if (im == null) return false;
                        im.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        // Oversized images return true after the error message, so Ctrl+V still
                        // does not paste anything into the text box.
                        if (ms.Length > MaxAttachmentBytes) { AddMessage(Resources.Strings.sr(), Resources.Strings.CSh()); return true; }
                        // Clipboard images are always re-encoded as PNG and named from a resource
                        // prefix plus the current time, formatted by a resource format string.
                        pendingAttachment = new ResponseSnapshot { Data = ms.ToArray(), Title = Resources.Strings.CSI() + DateTime.Now.ToString(Resources.Strings.CSi()) + Resources.Strings.T(), ContentType = Resources.Strings.CSJ() };
                        UpdateAttachmentLink();
                        return true;
                    }
                }
                if (Clipboard.ContainsFileDropList())
                {
                    // For a copied file list, the first file with a supported image extension is
                    // attached. Other files are ignored.
                    string a = Clipboard.GetFileDropList().Cast<string>().FirstOrDefault(c => ImageExtensions.Contains(Path.GetExtension(c).ToLowerInvariant()));
                    if (a != null) { AttachFile(a); return true; }
                }
            }
            catch { }
            // Reached when nothing was handled or an exception occurred. Ctrl+V then pastes as
            // usual.
            return false;
        }

        // Atualiza o chip de anexo.
        private void UpdateAttachmentLink()
        {
            // Shows the attachment chip with the title and size. Titles over 28 characters are cut
            // to 25 plus a suffix, and the size is in KiB with a minimum of 1, so 500 bytes shows
            // 1 and 204800 shows 200.
            var q = pendingAttachment;
            attachmentLink.Visible = q != null;
            attachmentLink.Text = q == null ? Resources.Strings.q() : Resources.Strings.CSj() + (q.Title.Length > 28 ? q.Title.Substring(0, 25) + Resources.Strings.abg() : q.Title) + Resources.Strings.eF() + Math.Max(1, q.Data.Length / 1024).ToString() + Resources.Strings.CSK();
            // The links panel only ever grows here, so a longer chip text is not cut off before
            // the next layout pass.
            linksPanel.Width = Math.Max(linksPanel.Width, linksPanel.PreferredSize.Width); // evita corte ao quebrar linha
        }

        /// <summary>
        /// One chat entry as kept in messages. Role selects the renderer in AddMessage and the
        /// header in CopyConversation.
        /// </summary>
        private sealed class ChatMessage
        {
            public string Role;
            public string Text;
            public DateTime Timestamp;
            /// <summary>
            /// Tables attached to a message, each a list of rows of cell strings. HandleAction
            /// copies one of them through ChatHtmlRenderer.TableToText.
            /// </summary>
            public List<List<string[]>> Attachments = new List<List<string[]>>();
        }
    }
}
