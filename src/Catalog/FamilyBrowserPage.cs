/*
 * Builds a Revit dockable pane in WPF that lists the families of a server catalog, filters them
 * locally and loads the chosen one into the open project. Register creates the single instance,
 * and its Loaded event or a session change triggers BaixarFamiliasAsync. That method fills
 * _familias, the category combo and the license line, then calls Refazer to rebuild the cards.
 * Each card downloads its own image and, on click, fetches the family file and hands its path to
 * FamilyPlacementHandler through an ExternalEvent. Favorites are kept as a set of family ids and
 * saved back to AppConfig.CompanyName on every toggle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using Geometry;
using ALVARIX.Norralin.Familias;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Strings = Resources.Strings;

namespace Catalog
{
    /// <summary>
    /// Painel fixável do catálogo de Famílias ALVARIX.
    ///
    /// Lista as famílias do catálogo no servidor, indica as que já estão
    /// em cache e baixa/carrega a escolhida no projeto atual. A carga roda
    /// num ExternalEvent (FamilyPlacementHandler), pois a API do Revit é
    /// single-thread.
    /// </summary>
    public class FamilyBrowserPage : Page, IDockablePaneProvider
    {
        public const string FamiliesTitle = "Famílias ALVARIX";

        /// <summary>
        /// Revit identifies the pane by this id in both Register and SetupDockablePane, so the
        /// resource Guid must keep the same value between sessions.
        /// </summary>
        public static readonly DockablePaneId PaneId =
            new DockablePaneId(new Guid(Strings.PaneGuid()));

        private static readonly System.Windows.Media.SolidColorBrush AlvarixBlue =
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(31, 78, 121));
        private static readonly System.Windows.Media.SolidColorBrush Gold =
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(160, 120, 10));
        private static readonly System.Windows.Media.SolidColorBrush Borde =
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(210, 214, 220));

        // ── Estado ──────────────────────────────────────────────────────
        private readonly FamilyPlacementHandler _handler =
            new FamilyPlacementHandler();
        /// <summary>
        /// Holds at most one pending request; BaixarOuCarregar writes the handler's fields and then
        /// raises it, so the handler reads whatever was set last.
        /// </summary>
        private readonly ExternalEvent _event;

        /// <summary>
        /// Replaced as a whole after each successful download; a count of zero is read as "not
        /// loaded yet" by PainelCarregado and AoMudarSessao.
        /// </summary>
        private List<FamiliaInfo> _familias = new List<FamiliaInfo>();
        /// <summary>
        /// Family ids marked as favorites, filled from AppConfig.CompanyName in the constructor and
        /// written back on every star click.
        /// </summary>
        private HashSet<string> _favoritos;

        // Controles
        private StackPanel _painelLogin, _painelConteudo;
        private TextBox _busca;
        private ComboBox _comboCategoria;
        private WrapPanel _lista;
        private TextBlock _textoStatus, _textoLicenca;

        // Categorias especiais
        private const string Todas = "Todas as categorias";
        /// <summary>
        /// Combo items are plain strings, so Refazer tells these two special entries apart from
        /// real categories by comparing the selected value with these constants.
        /// </summary>
        private const string Favoritas = "★ Favoritas";

        // ── Registro ────────────────────────────────────────────────────
        public static void Register(UIControlledApplication app)
        {
            // The constructor reads AppConfig.CompanyName for the favorites, so the config has to
            // be loaded before the page is built.
            AppConfig.LoadConfig();
            var painel = new FamilyBrowserPage();
            app.RegisterDockablePane(PaneId, FamiliesTitle, painel);
        }

        // ── Construtor ──────────────────────────────────────────────────
        private FamilyBrowserPage()
        {
            // Created inside the Register call at startup, so creation happens while Revit's API
            // context is available.
            _event = ExternalEvent.Create(_handler);
            // Empty segments are dropped and the set removes repeats, so "a;;b;a" gives the two
            // ids a and b; a null value falls back to the blank string.
            _favoritos = new HashSet<string>((AppConfig.CompanyName ?? Strings.Blank()).Split(
                new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));

            Background = System.Windows.Media.Brushes.White;
            FontFamily = new System.Windows.Media.FontFamily(Strings.FontName());
            FontSize = 12;

            // With LastChildFill the last child added (the login/content grid) takes the remaining
            // space, so the header and footer must be docked and added before it.
            var dock = new DockPanel { LastChildFill = true };

            // Cabeçalho
            var header = new Border
            {
                Background = AlvarixBlue,
                Padding = new Thickness(10, 8, 10, 8)
            };
            var hs = new StackPanel();
            hs.Children.Add(new TextBlock
            {
                Text = FamiliesTitle,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold
            });
            _textoLicenca = new TextBlock
            {
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(200, 220, 240)),
                FontSize = 11
            };
            hs.Children.Add(_textoLicenca);
            header.Child = hs;
            DockPanel.SetDock(header, Dock.Top);
            dock.Children.Add(header);

            // Status no rodapé
            var rodape = new StackPanel { Margin = new Thickness(10, 4, 10, 6) };
            _textoStatus = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = System.Windows.Media.Brushes.DimGray,
                FontSize = 11
            };
            rodape.Children.Add(_textoStatus);
            DockPanel.SetDock(rodape, Dock.Bottom);
            dock.Children.Add(rodape);

            // Corpo (login / conteúdo) – sobrepostos, mostra um por vez
            var corpo = new Grid();
            // Both panels sit in the same Grid cell; MostrarLogado makes one visible and collapses
            // the other.
            _painelLogin = PainelLogin();
            _painelConteudo = PainelConteudo();
            corpo.Children.Add(_painelLogin);
            corpo.Children.Add(_painelConteudo);

            dock.Children.Add(corpo);
            Content = dock;

            // The first catalog fetch waits until the page is shown, not until it is constructed.
            Loaded += PainelCarregado;

            // Se a sessão mudar enquanto o painel está aberto, atualiza
            // os cards e a região de login/conteúdo.
            SessionManager.Mudou += AoMudarSessao;
        }

        /// <summary>
        /// Called by Revit during registration; the pane starts hidden and docks on the right when
        /// opened.
        /// </summary>
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = this;
            data.InitialState = new DockablePaneState
            {
                DockPosition = Autodesk.Revit.UI.DockPosition.Right
            };
            data.VisibleByDefault = false;
        }

        /// <summary>
        /// Loaded can fire each time the pane is shown again, so the count check avoids downloading
        /// the catalog twice; exceptions are caught inside BaixarFamiliasAsync, which matters for
        /// an async void handler.
        /// </summary>
        private async void PainelCarregado(object sender, RoutedEventArgs e)
        {
            if (_familias.Count == 0)
                await GarantirCarregadoAsync();
        }

        // ── Login ───────────────────────────────────────────────────────
        private StackPanel PainelLogin()
        {
            var painel = new StackPanel
            {
                Margin = new Thickness(14),
                MaxWidth = 340,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            painel.Children.Add(new TextBlock
            {
                Text = Strings.LoginPrompt(),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            });

            var btn = Botao(Strings.SignInButton(), true);
            btn.HorizontalAlignment = HorizontalAlignment.Left;
            btn.MinWidth = 90;
            // The session result comes back through SessionManager.Mudou, handled in
            // AoMudarSessao, not through this click.
            btn.Click += (_, __) => LoginWindow.Show(IntPtr.Zero);
            painel.Children.Add(btn);
            return painel;
        }

        // ── Conteúdo (busca + categoria + cards) ────────────────────────
        private StackPanel PainelConteudo()
        {
            // Starts collapsed; it only shows once MostrarLogado(true) runs after a successful
            // catalog download.
            var conteudo = new StackPanel { Visibility = Visibility.Collapsed };

            var busca = new Grid { Margin = new Thickness(8, 8, 8, 4) };
            busca.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            busca.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            busca.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _busca = new TextBox { Padding = new Thickness(3), ToolTip = Strings.SearchTooltip() };
            // Each keystroke filters the families already in memory; no server request is made.
            _busca.TextChanged += (_, __) => Refazer();
            busca.Children.Add(_busca);

            var btnAtualizar = Botao(Strings.ReloadButton(), false);
            btnAtualizar.Margin = new Thickness(6, 0, 0, 0);
            // Fetches the catalog again; BaixarFamiliasAsync keeps the current category if it
            // still exists.
            btnAtualizar.Click += async (_, __) => await BaixarFamiliasAsync();
            Grid.SetColumn(btnAtualizar, 1);
            busca.Children.Add(btnAtualizar);

            var btnSair = Botao(Strings.SignOutButton(), false);
            btnSair.Margin = new Thickness(6, 0, 0, 0);
            btnSair.Click += (_, __) => SessionManager.SignOut();
            Grid.SetColumn(btnSair, 2);
            busca.Children.Add(btnSair);
            conteudo.Children.Add(busca);

            _comboCategoria = new ComboBox { Margin = new Thickness(8, 0, 8, 6) };
            _comboCategoria.SelectionChanged += (_, __) => Refazer();
            conteudo.Children.Add(_comboCategoria);

            _lista = new WrapPanel { Margin = new Thickness(4) };
            var scroll = new ScrollViewer { Content = _lista, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // The scroll height follows the page: a page 600 high gives 450, and anything below
            // 250 is held at the floor of 100.
            conteudo.Children.Add(scroll);

            // Altura do scroll acompanha o painel
            conteudo.SizeChanged += (_, __) =>
                scroll.Height = Math.Max(100, ActualHeight - 150);

            return conteudo;
        }

        /// <summary>
        /// Primary buttons get the blue background with white text; the others keep the default WPF
        /// look.
        /// </summary>
        private static Button Botao(string texto, bool primario)
        {
            var btn = new Button
            {
                Content = texto,
                Padding = new Thickness(10, 3, 10, 3),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            if (primario)
            {
                btn.Background = AlvarixBlue;
                btn.Foreground = System.Windows.Media.Brushes.White;
                btn.BorderBrush = AlvarixBlue;
            }
            return btn;
        }

        /// <summary>
        /// Switches the visible body and the header line together, showing the user email when
        /// signed in and the not-signed-in text otherwise.
        /// </summary>
        private void MostrarLogado(bool logado)
        {
            _painelLogin.Visibility = logado ? Visibility.Collapsed : Visibility.Visible;
            _painelConteudo.Visibility = logado ? Visibility.Visible : Visibility.Collapsed;
            _textoLicenca.Text = logado ? AppConfig.UserEmail : Strings.NotSignedIn();
        }

        /// <summary>
        /// Without a stored token no request is sent; the login panel is shown instead.
        /// </summary>
        private async Task GarantirCarregadoAsync()
        {
            if (string.IsNullOrEmpty(AppConfig.ReadProtectedToken()))
            {
                MostrarLogado(false);
                return;
            }
            await BaixarFamiliasAsync();
        }

        /// <summary>
        /// The event can arrive off the UI thread, so the method queues itself on the Dispatcher
        /// and returns, running again there. Sign-out clears the cards and the data; sign-in
        /// downloads only when nothing has been loaded yet.
        /// </summary>
        private async void AoMudarSessao()
        {
            if (!Dispatcher.CheckAccess())
            {
                await Dispatcher.InvokeAsync(new Action(AoMudarSessao));
                return;
            }

            if (!SessionManager.HasAccount)
            {
                _familias.Clear();
                _lista.Children.Clear();
                MostrarLogado(false);
                SetMensagem(Strings.SignedOutMessage());
            }
            else if (_familias.Count == 0)
                await BaixarFamiliasAsync();
        }

        // ── Catálogo ────────────────────────────────────────────────────
        private async Task BaixarFamiliasAsync()
        {
            // On success the combo, the license line and the cards are rebuilt from the response;
            // a 401 signs out, and other errors keep the content visible only when a token exists
            // and families are already in memory.
            SetMensagem(Strings.LoadingCatalog());
            try
            {
                var catalogo = await ALVARIXApi.CatalogoAsync();
                _familias = catalogo.families;
                MostrarLogado(true);

                // The selection is read before Items.Clear resets it, then restored if that
                // category still exists; otherwise the filter falls back to all categories.
                var selecionada = _comboCategoria.SelectedItem as string;
                _comboCategoria.Items.Clear();
                _comboCategoria.Items.Add(Todas);
                _comboCategoria.Items.Add(Favoritas);
                foreach (var c in catalogo.categories)
                    _comboCategoria.Items.Add(c);
                _comboCategoria.SelectedItem = selecionada != null && _comboCategoria.Items.Contains(selecionada)
                    ? selecionada : Todas;

                // The license value is looked up by a resource key, and Convert.ToString handles
                // values that are not strings; without it the header shows only the email.
                var licenca = catalogo.license != null && catalogo.license.ContainsKey(Strings.LicenseKey())
                    ? Convert.ToString(catalogo.license[Strings.LicenseKey()])
                    : Strings.Blank();
                _textoLicenca.Text = AppConfig.UserEmail +
                    (licenca.Length > 0 ? Strings.LicenseSeparator() + licenca : Strings.Blank());

                // Clearing and refilling the combo fires SelectionChanged and so Refazer several
                // times; this final call renders the cards from the finished state.
                Refazer();
                SetMensagem(_familias.Count + Strings.FamiliesCountSuffix());
            }
            catch (CodedException ex) when (ex.ErrorCode == 401)
            {
                // Token expirou/inválido: sai da conexão e pede novo login.
                ALVARIXApi.Logout();
                // After Logout the login panel comes back, even if cards were loaded before.
                MostrarLogado(false);
                SetMensagem(Strings.SessionExpired());
            }
            catch (Exception ex)
            {
                // Sem internet mas com sessão e cards já carregados: segue
                // com a busca local.
                MostrarLogado(!string.IsNullOrEmpty(AppConfig.ReadProtectedToken()) && _familias.Count > 0);
                SetMensagem(MensagemDeErro(ex));
            }
        }

        /// <summary>
        /// Maps an error to the footer text: a 403 gets the access-denied prefix, other coded
        /// errors show their own message, HTTP failures and cancelled tasks get the no-connection
        /// text with the product name and the exception description, and anything else shows its
        /// message.
        /// </summary>
        private static string MensagemDeErro(Exception ex)
        {
            if (ex is CodedException m)
                return m.ErrorCode == 403
                    ? Strings.AccessDenied() + m.Message
                    : m.Message;
            if (ex is System.Net.Http.HttpRequestException
                || ex is TaskCanceledException)
                return Strings.NoConnection() +
                       AppConfig.ProductName + Strings.CheckAddress() + SessionManager.DescribeException(ex);
            return ex.Message;
        }

        // ── Cards ───────────────────────────────────────────────────────
        private void Refazer()
        {
            // The search and combo handlers are attached in PainelConteudo before _lista is
            // assigned, so an early call stops here.
            if (_lista == null) return;

            // Matching is case-insensitive: the term "Door" becomes "door" and matches a family
            // named "Entry Door" through the joined name, category and manufacturer.
            var termo = (_busca.Text ?? Strings.Blank()).Trim().ToLowerInvariant();
            var categoria = _comboCategoria.SelectedItem as string ?? Todas;

            IEnumerable<FamiliaInfo> q = _familias;
            // The filters are chained lazily and run only in the foreach below, category first and
            // then the search term.
            if (categoria == Favoritas)
                q = q.Where(f => _favoritos.Contains(f.id));
            else if (categoria != Todas)
                q = q.Where(f => f.category == categoria);
            if (termo.Length > 0)
                q = q.Where(f => (f.name + Strings.SearchSeparator() + f.category + Strings.SearchSeparator() + f.manufacturer)
                                 .ToLowerInvariant().Contains(termo));

            // Every call discards all cards and builds new ones, so each card also requests its
            // image again.
            _lista.Children.Clear();
            foreach (var f in q)
                _lista.Children.Add(Card(f));
        }

        private UIElement Card(FamiliaInfo f)
        {
            var card = new Border
            {
                Width = 168,
                Margin = new Thickness(4),
                Padding = new Thickness(8),
                BorderBrush = Borde,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Background = System.Windows.Media.Brushes.White
            };

            var stack = new StackPanel();

            var img = new Image
            {
                Height = 110,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 0, 6)
            };
            stack.Children.Add(new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(244, 246, 249)),
                CornerRadius = new CornerRadius(4),
                Child = img
            });
            // The result is discarded on purpose: the card appears at once and the image fills in
            // when the bytes arrive.
            _ = CarregarImagem(f, img);

            stack.Children.Add(new TextBlock
            {
                Text = f.name,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                ToolTip = f.name
            });
            stack.Children.Add(new TextBlock
            {
                Text = f.category,
                Foreground = System.Windows.Media.Brushes.DimGray,
                FontSize = 11
            });
            stack.Children.Add(new TextBlock
            {
                Text = f.manufacturer + Strings.VersionSeparator() + f.version,
                Foreground = System.Windows.Media.Brushes.Gray,
                FontSize = 11
            });

            // Linha de ações: estrela (favorito, à esquerda) + botão grande
            // (baixar do servidor / carregar do cache).
            var linha = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };

            var estrela = new Button
            {
                Content = _favoritos.Contains(f.id) ? Strings.StarFilled() : Strings.StarEmpty(),
                Width = 28,
                Foreground = Gold,
                ToolTip = Strings.FavoriteTooltip(),
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = Borde
            };
            estrela.Click += (_, __) =>
            {
                // Remove returns false when the id was absent, so one click adds the id and the
                // next removes it.
                if (!_favoritos.Remove(f.id))
                    _favoritos.Add(f.id);
                // The whole set is saved on each toggle, so favorites persist without a separate
                // save step.
                AppConfig.CompanyName = string.Join(Strings.FavoritesSeparator(), _favoritos);
                AppConfig.SaveConfig();
                estrela.Content = _favoritos.Contains(f.id) ? Strings.StarFilled() : Strings.StarEmpty();
                // Se o filtro for "Favoritas", a lista muda na hora
                if (_comboCategoria.SelectedItem as string == Favoritas)
                    Refazer();
            };
            DockPanel.SetDock(estrela, Dock.Left);
            linha.Children.Add(estrela);

            // The label reflects EmCache at the moment the card is built; after a download
            // BaixarOuCarregar switches it to the load text.
            var btn = Botao(f.EmCache ? Strings.LoadButton() : Strings.DownloadButton(), true);
            btn.Margin = new Thickness(6, 0, 0, 0);
            btn.Click += async (_, __) => await BaixarOuCarregar(f, btn);
            linha.Children.Add(btn);

            stack.Children.Add(linha);
            card.Child = stack;
            return card;
        }

        /// <summary>
        /// Null bytes mean there is no image, and the card stays blank.
        /// </summary>
        private static async Task CarregarImagem(FamiliaInfo f, Image img)
        {
            var bytes = await ALVARIXApi.ImagemCardAsync(f);
            if (bytes == null) return;
            try
            {
                var bmp = new BitmapImage();
                using (var ms = new MemoryStream(bytes))
                {
                    bmp.BeginInit();
                    // OnLoad decodes the whole image during EndInit, so the stream can be disposed
                    // as the using block ends; Freeze then makes the bitmap read-only and usable
                    // from any thread.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                }
                bmp.Freeze();
                img.Source = bmp;
            }
            catch
            {
                // imagem inválida – o card fica sem imagem
            }
        }

        // ── Baixar/carregar ─────────────────────────────────────────────
        private async Task BaixarOuCarregar(FamiliaInfo f, Button btn)
        {
            // Disabled to block repeated clicks; every path below enables it again, either
            // directly or through the handler's callback.
            btn.IsEnabled = false;
            try
            {
                // Only uncached families show the download message, but BaixarFamiliasAsync is
                // called either way and supplies the file path.
                if (!f.EmCache)
                    SetMensagem(Strings.DownloadingPrefix() +
                                f.name + Strings.Ellipsis());

                var caminho = await ALVARIXApi.BaixarFamiliaAsync(f);

                btn.Content = Strings.LoadButton();
                SetMensagem(Strings.LoadingPrefix() + f.name + Strings.LoadingSuffix());
                // A request that has not run yet would read the handler fields, so it is refused
                // here instead of being overwritten.
                if (_event.IsPending)
                {
                    SetMensagem(Strings.LoadDenied());
                    btn.IsEnabled = true;
                    return;
                }
                // These fields must be set before Raise, since the handler reads them only when
                // Revit executes the request.
                _handler.FamilyPath = caminho;
                _handler.FamilyName = f.name;
                _handler.ResultCallback = (ok, msg) =>
                {
                    // The handler may call back from outside the UI thread, so the status and
                    // button updates are queued on the Dispatcher.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SetMensagem(msg);
                        btn.IsEnabled = true;
                    }));
                };

                // Any result other than Accepted means the handler will not run and the callback
                // will never re-enable the button, so it is done here.
                var req = _event.Raise();
                if (req != ExternalEventRequest.Accepted)
                {
                    SetMensagem(Strings.LoadDenied());
                    btn.IsEnabled = true;
                }
            }
            catch (CodedException ex) when (ex.ErrorCode == 401)
            {
                // Same handling as the catalog download: sign out, show the login panel and report
                // the expired session.
                btn.IsEnabled = true;
                ALVARIXApi.Logout();
                MostrarLogado(false);
                SetMensagem(Strings.SessionExpired());
            }
            catch (Exception ex)
            {
                btn.IsEnabled = true;
                SetMensagem(MensagemDeErro(ex));
            }
        }

        /// <summary>
        /// A null message clears the footer to the blank text instead of failing.
        /// </summary>
        private void SetMensagem(string txt) =>
            _textoStatus.Text = txt ?? Strings.Blank();
    }
}
