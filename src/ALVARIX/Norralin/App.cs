/*
 * Registers a Revit external application. On startup it builds a ribbon tab with several panels of
 * command buttons and starts a background update check. On shutdown it closes the assistant window
 * and stops its session. OnStartup finds or creates each panel by name, adds buttons whose icons
 * come from CarregarImagem, hands the export/import group to AdicionarGrupoExportarImportar, and
 * then wires the update notifier. In the notifier, background tasks write volatile fields, and
 * OnIdling, on Revit's UI thread, polls them to show an update dialog and later, after a requested
 * download, a result dialog. Failures in icon loading, notification and shutdown are caught and
 * ignored.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Analysis;
using Autodesk.Revit.UI;
using Calculator;
using Catalog;
using Geometry;
using Hydraulics;
using ALVARIX.Norralin.Assistente;
using Strings = global::Resources.Strings;

namespace ALVARIX.Norralin
{
    public class App : IExternalApplication
    {
        public const string ProductName = "ALVARIX HIDRÁULICO";
        public const string DocumentationPanelName = "Documentação";
        public const string CalculationPanelName = "Cálculo";
        public const string ParametersPanelName = "Parâmetros";
        public const string LibraryPanelName = "Biblioteca";
        public const string AccountPanelName = "Conta";
        public const string AssistantPanelName = "Assistente";
        public const string ModelingPanelName = "Modelagem";
        public const string AdminPanelName = "ALVARIX Admin";

        /// <summary>Botão do assistente IA.</summary>
        internal static PushButton MainButton;

        internal static PushButton SecondaryButton;

        public const string EmptyText = "";

        private static UIControlledApplication _cachedApp;
        /// <summary>
        /// Written by the background update lookup and read by OnIdling; volatile so the UI thread
        /// sees the task's write. Non-null means an update dialog is due.
        /// </summary>
        private static volatile UpdateInfo _pendingNotificator;
        /// <summary>
        /// Download result written by the task started in ExibirToast. Any non-null value makes
        /// OnIdling show the banner unless _notificationUiActive is set.
        /// </summary>
        private static volatile string _pendingNotificationMessage;
        /// <summary>
        /// Set once the update dialog has been shown. It is a plain bool because only OnIdling
        /// touches it, on the UI thread.
        /// </summary>
        private static bool _notificationInFlight;
        /// <summary>
        /// True once the banner has been shown. Like _notificationInFlight, it is read and written
        /// only on the UI thread, by OnIdling and ExibirToast.
        /// </summary>
        private static bool _notificationUiActive;

        internal static string GetModeTitle(ModoIA modo)
        {
            return Strings.p();
        }

        /// <summary>
        /// Concatenates Strings.Q() with one of two suffixes picked by logoAtiva: Strings.R() when
        /// true, Strings.q() when false.
        /// </summary>
        internal static string GetModeTooltip(ModoIA modo, bool logoAtiva)
        {
            return Strings.Q() + (logoAtiva ? Strings.R() : Strings.q());
        }

        /// <summary>
        /// Builds a resource file name from four parts and loads it through CarregarImagem, so the
        /// result is null when no image is found. For logoAtiva false and tamanho 16, the name is
        /// Strings.r() + Strings.S() + "16" + Strings.T(). OnStartup requests sizes 32 and 16.
        /// </summary>
        internal static ImageSource GetModeIcon(ModoIA modo, bool logoAtiva, int tamanho)
        {
            return CarregarImagem(Strings.r() + (logoAtiva ? Strings.s() : Strings.S()) + tamanho.ToString() + Strings.T());
        }

        public Result OnStartup(UIControlledApplication application)
        {
            // Limpa os logs antigos da pasta de cache em segundo plano.
            try
            {
                // The cleanup is queued on the thread pool so OnStartup does not wait for disk
                // work. The surrounding catch covers only the queuing call, because the work item
                // runs later on another thread.
                ThreadPool.QueueUserWorkItem(static _ =>
                {
                    TextFormatter.DeleteOldLogs(TextFormatter.GetCacheFolder(), DateTime.Now, 30);
                });
            }
            catch { }

            // Everything from here to the notifier is one try block. An unhandled exception in any
            // step stops adding further panels and buttons, shows a message and makes OnStartup
            // return Result.Failed.
            try
            {
                // Aba nativa do Revit para o ALVARIX HIDRÁULICO.
                try { application.CreateRibbonTab(Strings.t()); } catch (Autodesk.Revit.Exceptions.ArgumentException) { }

                // The tab creation just above ignores Revit's ArgumentException, such as for a tab
                // that already exists, so startup goes on with that tab. Every panel uses this
                // find-or-create pattern: scan the tab's panels for a matching name and create one
                // only when none exists, so a panel name is never created twice.
                RibbonPanel panelPrincipal = null;
                foreach (var rp in application.GetRibbonPanels(Strings.t()))
                {
                    if (rp.Name == Strings.U()) { panelPrincipal = rp; break; }
                }
                if (panelPrincipal == null)
                {
                    panelPrincipal = application.CreateRibbonPanel(Strings.t(), Strings.U());
                }

                // Botão "Prancha": abre a janela de controle de pranchas
                {
                    // PushButtonData takes an internal name, display text, the path of this
                    // assembly and the command class name. Unlike the later buttons, this one
                    // passes Strings.v() directly instead of through LicenseGate.BuildUrl.
                    PushButtonData btnPranchaData = new PushButtonData(Strings.u(),
                        Strings.V(),
                        Assembly.GetExecutingAssembly().Location,
                        Strings.v());
                    btnPranchaData.ToolTip = Strings.W();

                    var img32Prancha = CarregarImagem(Strings.w());
                    var img16Prancha = CarregarImagem(Strings.X());
                    // CarregarImagem returns null when neither the embedded resource nor a file on
                    // disk is found. Each image is therefore assigned only when present, and a
                    // missing icon leaves the button without that image instead of failing
                    // startup.
                    if (img32Prancha != null) btnPranchaData.LargeImage = img32Prancha;
                    if (img16Prancha != null) btnPranchaData.Image = img16Prancha;

                    panelPrincipal.AddItem(btnPranchaData);
                }

                RibbonPanel panelALVARIX = null;
                foreach (var rp in application.GetRibbonPanels(Strings.t()))
                {
                    if (rp.Name == Strings.x())
                    {
                        panelALVARIX = rp;
                        break;
                    }
                }

                if (panelALVARIX == null)
                {
                    panelALVARIX = application.CreateRibbonPanel(Strings.t(), Strings.x());
                }

                // The assembly path is reused as the assembly argument for all remaining buttons
                // and is passed on to AdicionarGrupoExportarImportar.
                string locPanel = Assembly.GetExecutingAssembly().Location;
                // Botão "Dimensionamento": abre o auto-dimensionamento do assistente
                {
                    // For this and the later buttons, the class-name argument is the result of
                    // LicenseGate.BuildUrl on a Strings value, not the raw value.
                    PushButtonData btnAssist = new PushButtonData(Strings.Y(), Strings.y(), locPanel, LicenseGate.BuildUrl(Strings.Z()));
                    btnAssist.ToolTip = Strings.z();

                    var img32Assist = CarregarImagem(Strings.aA());
                    var img16Assist = CarregarImagem(Strings.aa());
                    if (img32Assist != null) btnAssist.LargeImage = img32Assist;
                    if (img16Assist != null) btnAssist.Image = img16Assist;

                    panelALVARIX.AddItem(btnAssist);
                }

                // Botão "AutoReport"
                {
                    PushButtonData btnReport = new PushButtonData(Strings.aB(), Strings.ab(), locPanel, LicenseGate.BuildUrl(Strings.aC()));
                    btnReport.ToolTip = Strings.ac();

                    var img32Report = CarregarImagem(Strings.aD());
                    var img16Report = CarregarImagem(Strings.ad());
                    if (img32Report != null) btnReport.LargeImage = img32Report;
                    if (img16Report != null) btnReport.Image = img16Report;

                    panelALVARIX.AddItem(btnReport);
                }

                // Botão "Esquemático"
                {
                    PushButtonData btnEsq = new PushButtonData(Strings.aE(), Strings.ae(), locPanel, LicenseGate.BuildUrl(Strings.aF()));
                    btnEsq.ToolTip = Strings.af();

                    var img32Esq = CarregarImagem(Strings.aG());
                    var img16Esq = CarregarImagem(Strings.ag());
                    if (img32Esq != null) btnEsq.LargeImage = img32Esq;
                    if (img16Esq != null) btnEsq.Image = img16Esq;

                    panelALVARIX.AddItem(btnEsq);
                }

                // The parameters and library panels are both created before any of their buttons
                // are added. The block further down puts the account button into panelBiblioteca
                // and five others into panelParametros.
                RibbonPanel panelParametros = null;
                foreach (var rp in application.GetRibbonPanels(Strings.t()))
                {
                    if (rp.Name == Strings.aH()) { panelParametros = rp; break; }
                }
                if (panelParametros == null)
                {
                    panelParametros = application.CreateRibbonPanel(Strings.t(), Strings.aH());
                }

                RibbonPanel panelBiblioteca = null;
                foreach (var rp in application.GetRibbonPanels(Strings.t()))
                {
                    if (rp.Name == Strings.ak()) { panelBiblioteca = rp; break; }
                }
                if (panelBiblioteca == null)
                {
                    panelBiblioteca = application.CreateRibbonPanel(Strings.t(), Strings.ak());
                }

                {
                    PushButtonData btnFiltro = new PushButtonData(Strings.ah(), Strings.aI(), locPanel, LicenseGate.BuildUrl(Strings.ai()));
                    btnFiltro.ToolTip = Strings.aJ();

                    var img32Filtro = CarregarImagem(Strings.aj());
                    var img16Filtro = CarregarImagem(Strings.aK());
                    if (img32Filtro != null) btnFiltro.LargeImage = img32Filtro;
                    if (img16Filtro != null) btnFiltro.Image = img16Filtro;

                    panelBiblioteca.AddItem(btnFiltro);
                }

                {
                    PushButtonData btnEdicao = new PushButtonData(Strings.aL(), Strings.al(), locPanel, LicenseGate.BuildUrl(Strings.aM()));
                    btnEdicao.ToolTip = Strings.am();

                    var img32Edi = CarregarImagem(Strings.aN());
                    var img16Edi = CarregarImagem(Strings.an());
                    if (img32Edi != null) btnEdicao.LargeImage = img32Edi;
                    if (img16Edi != null) btnEdicao.Image = img16Edi;

                    panelBiblioteca.AddItem(btnEdicao);
                }

                // Grupo PulldownButton/SplitButton de exportar/importar

                try
                { AdicionarGrupoExportarImportar(application, locPanel); }
                catch
                { /* falha não aborta o ribbon */ }

                // Botões de conta/licença, administração e atualizações
                {
                    // The export/import group above runs in its own try, so a failure inside it
                    // still lets these buttons be added. The first button goes to panelBiblioteca
                    // and the next five go to panelParametros.
                    PushButtonData btnConta = new PushButtonData(Strings.aO(), Strings.ao(), locPanel, LicenseGate.BuildUrl(Strings.aP()));
                    btnConta.ToolTip = Strings.ap();

                    var img32Conta = CarregarImagem(Strings.aQ());
                    var img16Conta = CarregarImagem(Strings.aq());
                    if (img32Conta != null) btnConta.LargeImage = img32Conta;
                    if (img16Conta != null) btnConta.Image = img16Conta;

                    panelBiblioteca.AddItem(btnConta);

                    PushButtonData btnAdmin = new PushButtonData(Strings.aR(), Strings.ar(), locPanel, LicenseGate.BuildUrl(Strings.aS()));
                    btnAdmin.ToolTip = Strings.@as();

                    var img32Admin = CarregarImagem(Strings.aT());
                    var img16Admin = CarregarImagem(Strings.at());
                    if (img32Admin != null) btnAdmin.LargeImage = img32Admin;
                    if (img16Admin != null) btnAdmin.Image = img16Admin;

                    panelParametros.AddItem(btnAdmin);

                    PushButtonData btnUpdates = new PushButtonData(Strings.aU(), Strings.au(), locPanel, LicenseGate.BuildUrl(Strings.aV()));
                    // AvailabilityClassName names a class Revit queries to decide when the button
                    // is enabled. The same Strings.av() value is used again for the main button
                    // further down.
                    btnUpdates.AvailabilityClassName = Strings.av();
                    btnUpdates.ToolTip = Strings.aW();

                    var img32Updates = CarregarImagem(Strings.aw());
                    var img16Updates = CarregarImagem(Strings.aX());
                    if (img32Updates != null) btnUpdates.LargeImage = img32Updates;
                    if (img16Updates != null) btnUpdates.Image = img16Updates;

                    panelParametros.AddItem(btnUpdates);

                    PushButtonData btnFilasAdmin = new PushButtonData(
                        Strings.ax(),
                        Strings.aY(),
                        locPanel, LicenseGate.BuildUrl(Strings.ay()));
                    btnFilasAdmin.ToolTip = Strings.aZ();

                    var img32FilasAdmin = CarregarImagem(Strings.az());
                    var img16FilasAdmin = CarregarImagem(Strings.BA());
                    if (img32FilasAdmin != null) btnFilasAdmin.LargeImage = img32FilasAdmin;
                    if (img16FilasAdmin != null) btnFilasAdmin.Image = img16FilasAdmin;

                    panelParametros.AddItem(btnFilasAdmin);

                    PushButtonData btnDiagnostico = new PushButtonData(
                        Strings.Ba(),
                        Strings.BB(),
                        locPanel, LicenseGate.BuildUrl(Strings.Bb()));
                    btnDiagnostico.ToolTip = Strings.BC();

                    var img32Diagnostico = CarregarImagem(Strings.Bc());
                    var img16Diagnostico = CarregarImagem(Strings.BD());
                    if (img32Diagnostico != null) btnDiagnostico.LargeImage = img32Diagnostico;
                    if (img16Diagnostico != null) btnDiagnostico.Image = img16Diagnostico;

                    panelParametros.AddItem(btnDiagnostico);

                    PushButtonData btnTemplatesAdmin = new PushButtonData(
                        Strings.Bd(),
                        Strings.BE(),
                        locPanel, LicenseGate.BuildUrl(Strings.Be()));
                    btnTemplatesAdmin.ToolTip = Strings.BF();

                    var img32TemplatesAdmin = CarregarImagem(Strings.Bf());
                    var img16TemplatesAdmin = CarregarImagem(Strings.BG());
                    if (img32TemplatesAdmin != null) btnTemplatesAdmin.LargeImage = img32TemplatesAdmin;
                    if (img16TemplatesAdmin != null) btnTemplatesAdmin.Image = img16TemplatesAdmin;

                    panelParametros.AddItem(btnTemplatesAdmin);
                }

                // Registra a página de navegação de famílias
                FamilyBrowserPage.Register(application);

                // Family browser registration happens just before these panels. An exception from
                // it ends OnStartup through the outer catch before the modeling and chat panels
                // exist.
                RibbonPanel panelModelagem = null;
                foreach (var rp in application.GetRibbonPanels(Strings.t()))
                    if (rp.Name == Strings.Bg()) { panelModelagem = rp; break; }
                if (panelModelagem == null)
                    panelModelagem = application.CreateRibbonPanel(Strings.t(), Strings.Bg());

                {
                    PushButtonData btnModFerramentas = new PushButtonData(Strings.BH(), Strings.Bh(), locPanel, LicenseGate.BuildUrl(Strings.BI()));
                    btnModFerramentas.ToolTip = Strings.Bi();
                    var img32 = CarregarImagem(Strings.BJ());
                    var img16 = CarregarImagem(Strings.Bj());
                    if (img32 != null) btnModFerramentas.LargeImage = img32;
                    if (img16 != null) btnModFerramentas.Image = img16;
                    panelModelagem.AddItem(btnModFerramentas);

                    PushButtonData btnModCriar = new PushButtonData(Strings.BK(), Strings.Bk(), locPanel, LicenseGate.BuildUrl(Strings.BL()));
                    btnModCriar.ToolTip = Strings.Bl();
                    var img32C = CarregarImagem(Strings.BM());
                    var img16C = CarregarImagem(Strings.Bm());
                    if (img32C != null) btnModCriar.LargeImage = img32C;
                    if (img16C != null) btnModCriar.Image = img16C;
                    panelModelagem.AddItem(btnModCriar);
                }

                RibbonPanel panelChat = null;
                foreach (var rp in application.GetRibbonPanels(Strings.t()))
                    if (rp.Name == Strings.BN()) { panelChat = rp; break; }
                if (panelChat == null)
                    panelChat = application.CreateRibbonPanel(Strings.t(), Strings.BN());

                // The main button's display text comes from GetModeTooltip and its tooltip from
                // GetModeTitle, both for ModoIA.Pro with logoAtiva false, matching the icons
                // requested below.
                var btnData = new PushButtonData(Strings.Bn(), GetModeTooltip(ModoIA.Pro, false), locPanel, LicenseGate.BuildUrl(Strings.BO()));
                btnData.AvailabilityClassName = Strings.av();
                btnData.ToolTip = GetModeTitle(ModoIA.Pro);

                // Ícones do botão — PRO por padrão
                var iconLargeReady = GetModeIcon(ModoIA.Pro, false, 32);
                var iconSmallReady = GetModeIcon(ModoIA.Pro, false, 16);
                if (iconLargeReady != null) btnData.LargeImage = iconLargeReady;
                if (iconSmallReady != null) btnData.Image = iconSmallReady;

                // AddItem's result is cast with as, so MainButton is null if Revit returns another
                // item type. It is kept in a static field so code outside OnStartup can reach the
                // button.
                MainButton = panelChat.AddItem(btnData) as PushButton;
                // Notifier startup is guarded separately, so a failure there still lets OnStartup
                // return Result.Succeeded.
                try { IniciarNotificadorComunicados(application); } catch { }

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any failure above is reported with the exception message appended to
                // Strings.BP(), and Result.Failed tells Revit the application did not start.
                MessageDialog.ShowMessage(Strings.Bo(), Strings.BP() + ex.Message);
                return Result.Failed;
            }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // Fecha a janela do assistente e encerra a sessão em andamento.
            try
            {
                // The form is closed before the session is stopped. An exception from either is
                // ignored, and shutdown always reports success.
                AssistantForm.CloseForm();
                AssistantSession.Stop();
            }
            catch { }

            return Result.Succeeded;
        }

        internal static string GetVersionString()
        {
            try
            {
                var asmVersion = typeof(App).Assembly.GetName().Version;
                return asmVersion == null
                    ? Strings.Bp()
                    : asmVersion.Major + Strings.F() + asmVersion.Minor + Strings.F() + asmVersion.Build;
            }
            catch { return Strings.Bp(); }
        }

        /// <summary>
        /// Busca em segundo plano se há versão nova. O aviso é exibido no
        /// UIApplication.Idling, que roda na thread de UI do Revit.
        /// </summary>
        private void IniciarNotificadorComunicados(UIControlledApplication app)
        {
            // The version string is read on the calling thread before the task starts and is
            // captured by it. _cachedApp keeps the application reference in a static field.
            string version = GetVersionString();
            _cachedApp = app;
            // The update lookup runs on the thread pool and only stores its result in the volatile
            // _pendingNotificator. A failure or a null result leaves the field null, and then no
            // dialog is shown. UI work is left to OnIdling, which runs on Revit's UI thread.
            Task.Run(async () =>
            {
                try { _pendingNotificator = await UpdateService.FindUpdateAsync(version, null, default).ConfigureAwait(false); }
                catch { }
            });
            // The handler is attached right after the task starts. It does not matter whether the
            // lookup finishes before or after the first Idling event, since OnIdling polls the
            // field on every call.
            app.Idling += OnIdling;
        }

        /// <summary>
        /// Runs on each Idling event and shows at most one dialog per call, giving the download
        /// result priority over the update notice. Trace: the lookup finds an update, so the toast
        /// is shown and _notificationInFlight stays true. Choosing the first link clears the
        /// message and _notificationUiActive and starts the download. When the task writes the
        /// message, the next call shows the banner and sets _notificationUiActive. Later calls skip
        /// the banner and return at the in-flight check, so neither dialog repeats.
        /// </summary>
        private void OnIdling(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            try
            {
                // 1) Resultado do download do pacote
                string banner = _pendingNotificationMessage;
                if (banner != null && !_notificationUiActive)
                {
                    // Set before the dialog opens so that no later call shows the same banner
                    // again. Only ExibirToast clears it.
                    _notificationUiActive = true;
                    ExibirBanner(banner);
                    return;
                }

                // 2) Aviso de versão nova
                var notif = _pendingNotificator;
                // _notificationInFlight is set only here and never cleared in this class, so the
                // update dialog appears at most once per session.
                if (notif == null || _notificationInFlight) return;
                _notificationInFlight = true;
                ExibirToast(notif);
            }
            catch { /* swallow — Idling não pode crashar o Revit */ }
        }

        /// <summary>
        /// Shows a dialog about the found version with two command links and a Close button. Only
        /// the first link leads to further action.
        /// </summary>
        private static void ExibirToast(UpdateInfo notif)
        {
            try
            {
                // MainContent starts with Strings.q() when the channel is null or whitespace,
                // otherwise with the channel followed by Strings.Br(). It then appends the running
                // version from GetVersionString between Strings.BS() and Strings.Bs().
                var td = new MessageDialog(Strings.BQ())
                {
                    MainInstruction = Strings.Bq() + notif.Version + Strings.BR(),
                    MainContent = (string.IsNullOrWhiteSpace(notif.Channel)
                                ? Strings.q()
                                : notif.Channel + Strings.Br())
                                + Strings.BS() + GetVersionString() + Strings.Bs(),
                    CommonButtons = TaskDialogCommonButtons.Close,
                    DefaultButton = TaskDialogResult.Close
                };
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, Strings.BT(), Strings.Bt());
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, Strings.BU(), Strings.Bu());

                // On the first link, the banner state is reset before the download starts, so the
                // next OnIdling call picks up the result the task writes. The second link and
                // Close leave all fields as they are.
                if (td.Show() == TaskDialogResult.CommandLink1)
                {
                    _pendingNotificationMessage = null;
                    _notificationUiActive = false;
                    // The download runs off the UI thread. A thrown exception or a null path makes
                    // the task store Strings.q() instead, so the message field always becomes
                    // non-null and the banner still appears.
                    Task.Run(async () =>
                    {
                        string caminho = null;
                        try { caminho = await UpdateService.DownloadPackageAsync(notif, null, default).ConfigureAwait(false); }
                        catch { }
                        _pendingNotificationMessage = caminho ?? Strings.q();
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows the download result. A null or empty msg gets a dialog built from Strings.BV() and
        /// Strings.Bv(), then returns. Otherwise msg is treated as a path, appended to the content,
        /// and offered for opening through the first command link.
        /// </summary>
        private static void ExibirBanner(string msg)
        {
            try
            {
                if (string.IsNullOrEmpty(msg))
                {
                    new MessageDialog(Strings.BQ())
                    {
                        MainInstruction = Strings.BV(),
                        MainContent = Strings.Bv()
                    }.Show();
                    return;
                }

                var tdBanner = new MessageDialog(Strings.BQ())
                {
                    MainInstruction = Strings.BW(),
                    MainContent = Strings.Bw() + msg,
                    CommonButtons = TaskDialogCommonButtons.Close,
                    DefaultButton = TaskDialogResult.Close
                };
                tdBanner.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, Strings.BX(), Strings.Bx());
                tdBanner.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, Strings.BU());

                if (tdBanner.Show() == TaskDialogResult.CommandLink1)
                {
                    // Abre o pacote baixado
                    try
                    {
                        // UseShellExecute true lets the shell open msg with the program associated
                        // with its file type; a failure to start is ignored.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(msg) { UseShellExecute = true });
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds a push button like the inline ones in OnStartup. The class name goes through
        /// LicenseGate.BuildUrl, the tooltip is always set, and LongDescription is set only when
        /// longDesc is non-empty. Icon files are named iconName plus Strings.BY() for the large
        /// image and Strings.By() for the small one.
        /// </summary>
        private static PushButtonData CriarBotao(string name, string text, string assembly,
            string fullClass, string iconName, string tooltip, string longDesc)
        {
            var btn = new PushButtonData(name, text, assembly, LicenseGate.BuildUrl(fullClass));
            btn.ToolTip = tooltip;
            if (!string.IsNullOrEmpty(longDesc)) btn.LongDescription = longDesc;

            var img32 = CarregarImagem(iconName + Strings.BY());
            var img16 = CarregarImagem(iconName + Strings.By());
            if (img32 != null) btn.LargeImage = img32;
            if (img16 != null) btn.Image = img16;

            return btn;
        }

        /// <summary>
        /// Cria no painel de administração um PulldownButton com os comandos
        /// agrupados, um SplitButton e um PushButton separado.
        /// </summary>
        private static void AdicionarGrupoExportarImportar(UIControlledApplication application, string locPanel)
        {
            // Uses the same find-or-create lookup as OnStartup, under the Strings.BZ() name. The
            // pulldown button below also uses Strings.BZ() as its text.
            RibbonPanel panelLab = null;
            foreach (var rp in application.GetRibbonPanels(Strings.t()))
            {
                if (rp.Name == Strings.BZ()) { panelLab = rp; break; }
            }
            if (panelLab == null)
            {
                panelLab = application.CreateRibbonPanel(Strings.t(), Strings.BZ());
            }

            // --- PulldownButton principal ---
            var pbData = new PulldownButtonData(Strings.Bz(), Strings.BZ());
            pbData.ToolTip = Strings.bA();
            var img32 = CarregarImagem(Strings.ba());
            var img16 = CarregarImagem(Strings.bB());
            if (img32 != null) pbData.LargeImage = img32;
            if (img16 != null) pbData.Image = img16;
            var pulldownBtn = panelLab.AddItem(pbData) as PulldownButton;

            // --- SplitButton ---
            var splitData = new SplitButtonData(Strings.bb(), Strings.bC());
            // SplitButtonData and PulldownButtonData take only a name and text. Their child
            // buttons are added after the item is on the panel, through the returned SplitButton
            // or PulldownButton.
            var splitBtn = panelLab.AddItem(splitData) as SplitButton;

            if (splitBtn != null)
            {
                // With IsSynchronizedWithCurrentItem true, Revit shows the last used child button
                // on the face of the split button. Children are added only when the cast
                // succeeded.
                splitBtn.IsSynchronizedWithCurrentItem = true;
                splitBtn.AddPushButton(CriarBotao(
                    Strings.bc(), Strings.bD(),
                    locPanel, Strings.bd(), Strings.bE(), Strings.be(), Strings.bF()));
                splitBtn.AddPushButton(CriarBotao(
                    Strings.bf(), Strings.bG(),
                    locPanel, Strings.bg(), Strings.bH(), Strings.bh(), Strings.bI()));
            }

            // --- PushButton separado ---
            try
            {
                // The standalone button has its own try, so an exception here still lets the
                // pulldown be filled. Exceptions from the split or pulldown steps reach the catch
                // around the call in OnStartup and stop the rest of this method.
                panelLab.AddItem(CriarBotao(
                    Strings.bi(), Strings.bJ(),
                    locPanel, Strings.bj(), Strings.bK(), Strings.bk(), Strings.bL()));
            }
            catch { }

            // --- Popular PulldownButton com todos os PushButtons ---
            if (pulldownBtn == null) return;

            // Adds eight commands in four groups split by separators: one, then three, then two,
            // then two. The order of the calls is the order of the items in the menu.
            pulldownBtn.AddPushButton(CriarBotao(
                Strings.bl(),
                Strings.bM(),
                locPanel, Strings.bm(), Strings.bN(), Strings.bn(), Strings.bO()));
            pulldownBtn.AddSeparator();
            pulldownBtn.AddPushButton(CriarBotao(
                Strings.bo(), Strings.bP(),
                locPanel, Strings.bp(), Strings.bQ(), Strings.bq(), Strings.bR()));
            pulldownBtn.AddPushButton(CriarBotao(
                Strings.br(), Strings.bS(),
                locPanel, Strings.bs(), Strings.bT(), Strings.bt(), Strings.bU()));
            pulldownBtn.AddPushButton(CriarBotao(
                Strings.bu(), Strings.bV(),
                locPanel, Strings.bv(), Strings.bW(), Strings.bw(), Strings.bX()));
            pulldownBtn.AddSeparator();

            pulldownBtn.AddPushButton(CriarBotao(
                Strings.bx(), Strings.bY(),
                locPanel, Strings.by(), Strings.bZ(), Strings.bz(), Strings.CA()));
            pulldownBtn.AddPushButton(CriarBotao(
                Strings.Ca(), Strings.CB(),
                locPanel, Strings.Cb(), Strings.CC(), Strings.Cc(), Strings.CD()));
            pulldownBtn.AddSeparator();

            pulldownBtn.AddPushButton(CriarBotao(
                Strings.Cd(), Strings.CE(),
                locPanel, Strings.Ce(), Strings.CF(), Strings.Cf(), Strings.CG()));
            pulldownBtn.AddPushButton(CriarBotao(
                Strings.Cg(), Strings.CH(),
                locPanel, Strings.Ch(), Strings.CI(), Strings.Ci(), Strings.CJ()));
        }

        /// <summary>
        /// Carrega uma ImageSource a partir do manifest do assembly
        /// com fallback para caminho em disco. Retorna null se não encontrar.
        /// </summary>
        private static ImageSource CarregarImagem(string fileName)
        {
            // The embedded resource is tried first, under the name Strings.Cj() + fileName. A
            // missing resource gives a null stream and falls through to the disk lookup, and so
            // does any exception.
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                using (Stream stream = assembly.GetManifestResourceStream(Strings.Cj() + fileName))
                {
                    if (stream != null)
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.StreamSource = stream;
                        // OnLoad makes EndInit read all image data at once, which is needed
                        // because the using block disposes the stream on return. Freeze then makes
                        // the bitmap immutable so it can be used across threads.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.EndInit();
                        bmp.Freeze();
                        return bmp;
                    }
                }
            }
            catch { }

            try
            {
                // If the directory cannot be determined, Strings.q() is used as the base in its
                // place.
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Strings.q();
                // Checks two disk locations in order: a Strings.CK() subfolder next to the
                // assembly, then the assembly folder itself. The first existing file wins, and
                // OnLoad reads it fully during EndInit.
                foreach (var rel in new[] { Path.Combine(dir, Strings.CK(), fileName), Path.Combine(dir, fileName) })
                {
                    if (File.Exists(rel))
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.UriSource = new Uri(rel, UriKind.Absolute);
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.EndInit();
                        bmp.Freeze();
                        return bmp;
                    }
                }
            }
            catch { }

            // Returns null when neither source yields an image; every caller in this class checks
            // for null before assigning an icon.
            return null;
        }
    }
}
