/*
 * Builds and runs a modal WPF window that scans a catalog source, lets the user tick products
 * grouped by family, and uploads the ticked ones one by one through CatalogSync. ShowSelection
 * creates the window; the Loaded event starts the first scan, and the "continue" button starts the
 * upload. Both operations share one busy flag and one cancellation source, so the cancel button
 * and the window's close request cancel the running task instead of closing. The last scan result
 * feeds the checkbox tree, the grouped preview and the list of products to upload. The caller gets
 * a SelectionResult only when an upload run finishes with at least one success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Catalog;

namespace Geometry
{
    /// <summary>
    /// Diálogo WPF para elegir el alcance de la sincronización con el browser corporativo.
    ///
    /// Ventana única: cabecera, cuadro de aviso superior (estado operativo o resumen
    /// post-escaneo), panel izquierdo con las tarjetas por familia y sus checkboxes, el
    /// alcance y la botonera; panel derecho con la vista previa agrupada.
    ///
    /// El escaneo se dispara automáticamente al mostrar la ventana. Pulsar "Cancelar" o
    /// la X de la ventana durante una operación la cancela en lugar de cerrar.
    /// El diálogo es modal bajo el owner.
    /// </summary>
    internal sealed class SelectionDialog : Window
    {
        /// <summary>
        /// Holds one bordered card per family; it is cleared and rebuilt on every repopulation.
        /// </summary>
        private readonly StackPanel panelArbol;
        private readonly StackPanel panelVistaPrevia;
        /// <summary>
        /// Single status line that every message passes through, including scan summaries and
        /// per-item upload progress.
        /// </summary>
        private readonly TextBlock avisoEstado;
        private readonly RadioButton opcionTodas;
        private readonly RadioButton opcionSeleccion;
        /// <summary>
        /// Maps a product code to every checkbox showing that code, since one code can appear in
        /// more than one family card; it is rebuilt with the tree.
        /// </summary>
        private readonly Dictionary<string, List<CheckBox>> cajasPorCodigo = new Dictionary<string, List<CheckBox>>();
        /// <summary>
        /// Buttons disabled while an operation runs; the cancel button is left out so it stays
        /// usable to cancel the operation.
        /// </summary>
        private readonly List<Button> botonesBloqueables = new List<Button>();
        private Button botonCancelar;
        /// <summary>
        /// Last scan result; null before the first scan finishes and after a failed scan, and kept
        /// unchanged when a scan is cancelled.
        /// </summary>
        private CatalogCache.CatalogResult resultadoEscaneo;
        /// <summary>
        /// Replaced at the start of each scan or upload, so the cancel handlers always cancel the
        /// most recent operation.
        /// </summary>
        private CancellationTokenSource cancelacion;
        /// <summary>
        /// Re-entrancy guard: while true, Checked/Unchecked events do not propagate to the other
        /// boxes that share a code.
        /// </summary>
        private bool actualizandoCajas;
        /// <summary>
        /// Busy flag checked by both operations' start guards and by the cancel and close handlers
        /// to decide between cancelling and closing.
        /// </summary>
        private bool operacionEnCurso;
        /// <summary>
        /// Set only when an upload run completes; otherwise it stays null and ShowSelection returns
        /// null.
        /// </summary>
        private SelectionResult resultado;

        /// <summary>
        /// Static brushes are shared by every instance of the dialog.
        /// </summary>
        private static readonly System.Windows.Media.Brush brochaPrincipal = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0x1F, 0x4E, 0x79));
        private static readonly System.Windows.Media.Brush brochaAdvertencia = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0xA0, 0x78, 0x0A));
        private static readonly System.Windows.Media.Brush brochaError = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0xB0, 0x40, 0x20));
        private static readonly System.Windows.Media.Brush brochaSecundaria = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0x60, 0x60, 0x60));

        /// <summary>
        /// Abre el diálogo de manera modal bajo la ventana owner (o la ventana principal del
        /// proceso si no se indica ninguna). Devuelve el resultado de la sincronización, o
        /// null si el usuario cierra o cancela sin completarla.
        /// </summary>
        public static SelectionResult ShowSelection(nint propietario, string origen)
        {
            // The constructor builds the whole layout but does nothing else until the window is
            // loaded.
            var dialogo = new SelectionDialog(origen);
            var hwnd = propietario;
            // A zero handle falls back to the process main window so the dialog still has an owner
            // to center on and stay above.
            if (hwnd == IntPtr.Zero)
            {
                hwnd = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            }

            // When no handle is found the dialog is shown without an owner, and CenterOwner then
            // has no owner window to center on.
            if (hwnd != IntPtr.Zero)
            {
                // WindowInteropHelper lets a WPF window take a raw Win32 handle as its owner,
                // which is how a host that only has a handle can parent it.
                new System.Windows.Interop.WindowInteropHelper(dialogo).Owner = hwnd;
            }

            // ShowDialog blocks until the window closes, either by Close or by setting
            // DialogResult after a successful upload.
            dialogo.ShowDialog();
            // Null unless IniciarSincronizacion reached its completed branch.
            return dialogo.resultado;
        }

        private SelectionDialog(string origen)
        {
            panelArbol = new StackPanel { Margin = new System.Windows.Thickness(8) };
            panelVistaPrevia = new StackPanel { Margin = new System.Windows.Thickness(10, 8, 10, 8) };
            avisoEstado = new TextBlock
            {
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = brochaSecundaria,
                Margin = new System.Windows.Thickness(14, 6, 14, 4)
            };
            // Whole-list scope is the default; the choice is read only when the upload starts, to
            // pick the mode.
            opcionTodas = new RadioButton { Content = global::Resources.Strings.Cpo(), IsChecked = true, Margin = new System.Windows.Thickness(0, 2, 0, 2) };
            opcionSeleccion = new RadioButton { Content = global::Resources.Strings.CpP(), Margin = new System.Windows.Thickness(0, 2, 0, 2) };

            Title = global::Resources.Strings.CPc();
            Width = 1060;
            Height = 720;
            MinWidth = 760;
            MinHeight = 480;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            FontFamily = new System.Windows.Media.FontFamily(global::Resources.Strings.cT());
            FontSize = 12;
            Background = System.Windows.Media.Brushes.White;

            var contenedorGeneral = new DockPanel();
            var cabecera = new Border
            {
                Background = brochaPrincipal,
                Padding = new System.Windows.Thickness(14, 10, 14, 10)
            };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = global::Resources.Strings.Cpp(),
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 16,
                FontWeight = System.Windows.FontWeights.SemiBold
            });
            // A null origin is replaced before cleaning, so the subtitle always shows the fixed
            // prefix.
            stack.Children.Add(new TextBlock
            {
                Text = global::Resources.Strings.CpQ() + FamilyCleaner.RemoveExcludedWords(origen ?? global::Resources.Strings.q()),
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xC8, 0xDC, 0xF0)),
                TextWrapping = System.Windows.TextWrapping.Wrap
            });
            cabecera.Child = stack;
            DockPanel.SetDock(cabecera, Dock.Top);
            contenedorGeneral.Children.Add(cabecera);

            DockPanel.SetDock(avisoEstado, Dock.Top);
            contenedorGeneral.Children.Add(avisoEstado);

            var stackOpciones = new StackPanel { Margin = new System.Windows.Thickness(14, 4, 14, 10) };
            var groupAlcance = new GroupBox
            {
                Header = global::Resources.Strings.Cpq(),
                Padding = new System.Windows.Thickness(6, 4, 6, 4)
            };
            var stackAlcance = new StackPanel();
            // Reads back the text given at construction and wraps it in a TextBlock so a long
            // label wraps instead of widening the left panel; the cast requires that content to
            // still be a string.
            opcionSeleccion.Content = new TextBlock
            {
                Text = (string)opcionSeleccion.Content,
                TextWrapping = System.Windows.TextWrapping.Wrap
            };
            stackAlcance.Children.Add(opcionTodas);
            stackAlcance.Children.Add(opcionSeleccion);
            groupAlcance.Content = stackAlcance;
            stackOpciones.Children.Add(groupAlcance);

            var pieAcciones = new DockPanel { Margin = new System.Windows.Thickness(0, 8, 0, 0) };

            var stackSeleccion = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var botonEscanear = CrearBoton(global::Resources.Strings.CpR());
            botonEscanear.Click += Pulsar_boton_de_escanear_el_browser_corporativo;
            var botonSeleccionarTodo = CrearBoton(global::Resources.Strings.Cpr());
            botonSeleccionarTodo.Click += Presionar_boton_de_seleccionar_todos;
            var botonSeleccionarNinguno = CrearBoton(global::Resources.Strings.CpS());
            botonSeleccionarNinguno.Click += Presionar_boton_de_seleccionar_ninguno;
            foreach (var boton in new[] { botonEscanear, botonSeleccionarTodo, botonSeleccionarNinguno })
            {
                boton.Margin = new System.Windows.Thickness(0, 0, 6, 0);
                stackSeleccion.Children.Add(boton);
            }

            var stackPrincipal = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            // The second argument gives this button the filled header colors.
            var botonContinuar = CrearBoton(global::Resources.Strings.Cps(), true);
            botonContinuar.ToolTip = global::Resources.Strings.CpT();
            botonContinuar.Click += Presionar_boton_de_seleccionar_y_continuar;
            botonCancelar = CrearBoton(global::Resources.Strings.Lk());
            // IsCancel makes the Escape key raise this button's Click, so Escape follows the same
            // cancel-or-close rule.
            botonCancelar.IsCancel = true;
            botonCancelar.Click += Presionar_boton_de_cancelar_dialogo;
            foreach (var boton in new[] { botonContinuar, botonCancelar })
            {
                boton.Margin = new System.Windows.Thickness(6, 0, 0, 0);
                stackPrincipal.Children.Add(boton);
            }
            // The right-docked group must be added before the selection buttons, which then take
            // the remaining width as the DockPanel's last child.
            DockPanel.SetDock(stackPrincipal, Dock.Right);
            pieAcciones.Children.Add(stackPrincipal);
            pieAcciones.Children.Add(stackSeleccion);
            stackOpciones.Children.Add(pieAcciones);
            botonesBloqueables.AddRange(new[] { botonEscanear, botonSeleccionarTodo, botonSeleccionarNinguno, botonContinuar });
            // Docked elements must be added before the grid; the grid, added last, fills whatever
            // space the header, status line and bottom options leave.
            DockPanel.SetDock(stackOpciones, Dock.Bottom);
            contenedorGeneral.Children.Add(stackOpciones);

            var contenedor = new Grid();
            // Tree and preview split the width 3:2, each with a minimum width.
            contenedor.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(3, GridUnitType.Star), MinWidth = 420 });
            contenedor.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(2, GridUnitType.Star), MinWidth = 240 });

            var avisoArbol = new ScrollViewer { Content = panelArbol, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled };
            System.Windows.Controls.Grid.SetColumn(avisoArbol, 0);
            contenedor.Children.Add(avisoArbol);

            var marcoVista = new Border
            {
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC8, 0xD2, 0xE1)),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(4),
                Margin = new System.Windows.Thickness(6, 14, 14, 14),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF8, 0xFA, 0xFD))
            };
            var contenidoVista = new DockPanel();
            var etiquetaVista = new TextBlock
            {
                Text = global::Resources.Strings.Cpt(),
                FontSize = 14,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = brochaPrincipal,
                Margin = new System.Windows.Thickness(10, 8, 10, 0)
            };
            DockPanel.SetDock(etiquetaVista, Dock.Top);
            contenidoVista.Children.Add(etiquetaVista);
            contenidoVista.Children.Add(new ScrollViewer
            {
                Content = panelVistaPrevia,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled
            });
            marcoVista.Child = contenidoVista;
            System.Windows.Controls.Grid.SetColumn(marcoVista, 1);
            contenedor.Children.Add(marcoVista);

            contenedorGeneral.Children.Add(contenedor);
            Content = contenedorGeneral;

            // Loaded starts the first scan automatically; Closing lets a close request cancel a
            // running operation.
            Loaded += Abrir_dialogo;
            Closing += Solicitar_cerrar_dialogo;
        }

        /// <summary>
        /// Creates a button with shared padding and minimum width; principal buttons also take the
        /// header brush as background and border.
        /// </summary>
        private static Button CrearBoton(string texto, bool principal = false)
        {
            var boton = new Button
            {
                Content = texto,
                Padding = new System.Windows.Thickness(12, 4, 12, 4),
                MinWidth = 90
            };
            if (principal)
            {
                boton.Background = brochaPrincipal;
                boton.Foreground = System.Windows.Media.Brushes.White;
                boton.BorderBrush = brochaPrincipal;
            }
            return boton;
        }

        /// <summary>
        /// Coloca el aviso de estado, en rojo si es un error. Todos los cambios de mensaje
        /// pasan por aquí para que el usuario siempre sepa lo que está ocurriendo.
        /// </summary>
        private void Mostrar_aviso_del_browser_corporativo(string mensaje, bool esError = false)
        {
            // A null message is replaced so the text is never null; the color flips between the
            // error and secondary brushes.
            avisoEstado.Text = mensaje ?? global::Resources.Strings.q();
            avisoEstado.Foreground = esError ? brochaError : brochaSecundaria;
        }

        /// <summary>
        /// Toggles the busy state as a whole: the flag, the lockable buttons, every checkbox, both
        /// scope options and the cancel button's label.
        /// </summary>
        private void Marcar_escaneo_en_marcha(bool enMarcha)
        {
            operacionEnCurso = enMarcha;
            foreach (var boton in botonesBloqueables)
            {
                boton.IsEnabled = !enMarcha;
            }
            // Checkboxes are locked too so the selection cannot change while an upload reads it.
            foreach (var cajas in cajasPorCodigo.Values)
            {
                foreach (var caja in cajas)
                {
                    caja.IsEnabled = !enMarcha;
                }
            }
            opcionTodas.IsEnabled = opcionSeleccion.IsEnabled = !enMarcha;
            botonCancelar.Content = enMarcha ? global::Resources.Strings.CpU() : global::Resources.Strings.Lk();
        }

        /// <summary>
        /// Runs one scan, rebuilds the tree and preview from its result, and reports a summary or
        /// the failure in the status line.
        /// </summary>
        private async Task EscanearBrowserCorporativo()
        {
            // Ignores a second start while a scan or upload is running, for example a click on the
            // scan button during the initial scan.
            if (operacionEnCurso) return;
            Marcar_escaneo_en_marcha(true);
            cancelacion = new CancellationTokenSource();
            Mostrar_aviso_del_browser_corporativo(global::Resources.Strings.coN(), false);
            try
            {
                // Awaited on the UI thread, so the code after it can touch controls directly.
                resultadoEscaneo = await CatalogSync.ScanAsync(cancelacion.Token);
                Poblar_arbol_y_vista_previa();
                // The error suffix is built only when the scan reports errors; otherwise an empty
                // resource string is appended.
                string detalleErrores = resultadoEscaneo.Errors.Count > 0 ? global::Resources.Strings.Jy() + resultadoEscaneo.Errors.Count.ToString() + global::Resources.Strings.con() : global::Resources.Strings.q();
                // A fallback result is still shown in the tree, but its message is displayed in
                // the error color.
                if (resultadoEscaneo.IsFallback)
                {
                    Mostrar_aviso_del_browser_corporativo(resultadoEscaneo.Message + detalleErrores, true);
                }
                else
                {
                    // Catalog and id are added to the summary only when the id is non-empty.
                    Mostrar_aviso_del_browser_corporativo(
                        resultadoEscaneo.Products.Count.ToString() + global::Resources.Strings.coO() + (resultadoEscaneo.Id.Length > 0 ? global::Resources.Strings.coo() + resultadoEscaneo.Catalog + global::Resources.Strings.ceL() + resultadoEscaneo.Id : global::Resources.Strings.q())
                        + global::Resources.Strings.coP() + detalleErrores, false);
                }
            }
            catch (CodedException2 ex)
            {
                // On failure the result is dropped and the tree rebuilt, which empties it while
                // keeping the codes that were ticked before.
                resultadoEscaneo = null;
                Poblar_arbol_y_vista_previa();
                Mostrar_aviso_del_browser_corporativo(ex.Message, true);
            }
            catch (OperationCanceledException)
            {
                // Cancellation keeps the previous result and tree as they were; only the message
                // changes.
                Mostrar_aviso_del_browser_corporativo(global::Resources.Strings.cop(), false);
            }
            catch (Exception ex)
            {
                resultadoEscaneo = null;
                Poblar_arbol_y_vista_previa();
                Mostrar_aviso_del_browser_corporativo(global::Resources.Strings.coQ() + FamilyCleaner.RemoveExcludedWords(ex.Message), true);
            }
            finally
            {
                // Runs on every path, including cancellation, so the controls are always unlocked
                // when the scan ends.
                Marcar_escaneo_en_marcha(false);
            }
        }

        /// <summary>
        /// Sets every box directly; the guard keeps each change from also walking the other boxes
        /// of the same code.
        /// </summary>
        private void Seleccionar_todos(bool marcar)
        {
            actualizandoCajas = true;
            try
            {
                foreach (var cajas in cajasPorCodigo.Values)
                {
                    foreach (var caja in cajas)
                    {
                        caja.IsChecked = marcar;
                    }
                }
            }
            finally
            {
                actualizandoCajas = false;
            }
        }

        /// <summary>
        /// Returns the scanned products whose code has at least one ticked box, in scan order; with
        /// no scan result it returns an empty list.
        /// </summary>
        private List<CatalogCache.ProductRecord> Elegir_carpetas()
        {
            // A code counts as ticked if any of its boxes is ticked, though the sync handler
            // normally keeps them equal.
            var codigosMarcados = new HashSet<string>(cajasPorCodigo.Where(r => r.Value.Any(a => a.IsChecked == true)).Select(r => r.Key));
            return (resultadoEscaneo?.Products ?? new List<CatalogCache.ProductRecord>()).Where(c => codigosMarcados.Contains(c.Code)).ToList();
        }

        /// <summary>
        /// Sube cada elemento seleccionado informando del progreso. Si todos fallan se queda
        /// abierto mostrando los errores; si no, cierra el diálogo con el resultado.
        /// </summary>
        private async Task IniciarSincronizacion()
        {
            // Same re-entry guard as the scan; the button is also disabled while busy.
            if (operacionEnCurso) return;
            var carpetas = Elegir_carpetas();
            // An empty selection, including the case where no scan has succeeded, stops here with
            // an error message and leaves the controls unlocked; this early return also keeps the
            // resultadoEscaneo reads below from running when it is null.
            if (carpetas.Count == 0)
            {
                Mostrar_aviso_del_browser_corporativo(global::Resources.Strings.coq(), true);
                return;
            }
            // Completed stays false until the loop ends with at least one success.
            var seleccion = new SelectionResult { Completed = false };
            // The scope radio buttons only choose the mode recorded in the result.
            seleccion.Mode = opcionSeleccion.IsChecked == true ? CatalogCache.Modo.ModoCarpeta : CatalogCache.Modo.RutasOriginales;
            // The scan's fallback flag and message are copied into the result for the caller.
            seleccion.IsRecursive = resultadoEscaneo.IsFallback;
            seleccion.BaseName = resultadoEscaneo.Message ?? global::Resources.Strings.q();
            Marcar_escaneo_en_marcha(true);
            cancelacion = new CancellationTokenSource();
            // Progress created on the UI thread posts each report back to it, so the status
            // handler can update the TextBlock safely.
            var progreso = new Progress<string>(Actualizar_mensaje_de_la_sincronizacion);
            try
            {
                // One-based counter used in the "item i of n" progress line.
                var indice = 0;
                foreach (var producto in carpetas)
                {
                    // Report is reached through the IProgress interface because Progress exposes
                    // it only as an explicit implementation.
                    indice++;
                    ((IProgress<string>)progreso).Report(global::Resources.Strings.wL() + indice.ToString() + global::Resources.Strings.hM()
                        + carpetas.Count.ToString() + global::Resources.Strings.Cqa() + producto.DisplayName + global::Resources.Strings.qv());
                    try
                    {
                        // The same Progress instance is passed down, so the upload can also report
                        // its own messages to the status line.
                        seleccion.ResultsByKey[producto.Code] = await CatalogSync.UploadAsync(producto, progreso, cancelacion.Token);
                    }
                    catch (CodedException2 ex)
                    {
                        // A coded failure is recorded under the product code and the loop goes on
                        // with the next item.
                        seleccion.ErrorsByKey[producto.Code] = ex.Message;
                        // 401 and 403 are the HTTP unauthorized and forbidden codes; these, or one
                        // specific error message, stop the whole run, since later items would fail
                        // the same way. The window stays open and finally unlocks the controls.
                        if (ex.ErrorCode == 401 || ex.ErrorCode == 403 || ex.ErrorMessage == global::Resources.Strings.Bgl())
                        {
                            Mostrar_aviso_del_browser_corporativo(ex.Message, true);
                            return;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown so that cancellation reaches the outer handler instead of being
                        // recorded as an item error by the general catch below.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is also recorded per code, with its message cleaned.
                        seleccion.ErrorsByKey[producto.Code] = FamilyCleaner.RemoveExcludedWords(ex.Message);
                    }
                    // Added whether the upload succeeded or failed, so SelectedItems counts every
                    // attempt made.
                    seleccion.SelectedItems.Add(producto);
                }

                // When every attempt failed, for example 3 selected and 3 errors, the dialog stays
                // open with the distinct messages; with 3 selected and 1 error it goes on and
                // completes.
                if (seleccion.ErrorsByKey.Count == seleccion.SelectedItems.Count)
                {
                    Mostrar_aviso_del_browser_corporativo(global::Resources.Strings.coR() + string.Join(global::Resources.Strings.Jy(), seleccion.ErrorsByKey.Values.Distinct()), true);
                    return;
                }

                seleccion.Completed = true;
                resultado = seleccion;
                // Cleared before DialogResult is set, because setting it closes the window and the
                // Closing handler would cancel a close while the flag is true.
                operacionEnCurso = false;
                // Setting DialogResult on a modal window closes it and returns from ShowDialog.
                DialogResult = true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves any partial results unused and keeps the window open.
                Mostrar_aviso_del_browser_corporativo(global::Resources.Strings.cor(), false);
            }
            finally
            {
                // After a successful close the controls are left locked, since the window is
                // already closing.
                if (resultado == null)
                {
                    Marcar_escaneo_en_marcha(false);
                }
            }
        }

        /// <summary>
        /// The async void handler lets the Loaded event start the scan without blocking the window
        /// from appearing.
        /// </summary>
        private async void Abrir_dialogo(object sender, System.Windows.RoutedEventArgs e)
        {
            await EscanearBrowserCorporativo();
        }

        private void Presionar_boton_de_seleccionar_todos(object sender, System.Windows.RoutedEventArgs e) => Seleccionar_todos(true);
        private void Presionar_boton_de_seleccionar_ninguno(object sender, System.Windows.RoutedEventArgs e) => Seleccionar_todos(false);
        private async void Pulsar_boton_de_escanear_el_browser_corporativo(object sender, System.Windows.RoutedEventArgs e) => await EscanearBrowserCorporativo();
        private void Presionar_boton_de_cancelar_dialogo(object sender, System.Windows.RoutedEventArgs e)
        {
            // While busy, the button only asks for cancellation; the running task then reports and
            // unlocks the controls itself.
            if (operacionEnCurso)
            {
                cancelacion?.Cancel();
                Mostrar_aviso_del_browser_corporativo(global::Resources.Strings.Cpw(), false);
            }
            else
            {
                Close();
            }
        }
        private async void Presionar_boton_de_seleccionar_y_continuar(object sender, System.Windows.RoutedEventArgs e) => await IniciarSincronizacion();
        private void Solicitar_cerrar_dialogo(object s, System.ComponentModel.CancelEventArgs e)
        {
            // Cancels the close request and signals the running operation, so the window stays
            // open until the user closes it again after the operation ends.
            if (operacionEnCurso)
            {
                e.Cancel = true;
                cancelacion?.Cancel();
                Mostrar_aviso_del_browser_corporativo(global::Resources.Strings.CpX(), false);
            }
        }
        /// <summary>
        /// Both handlers pass the clicked box on so the other boxes with the same code follow its
        /// state.
        /// </summary>
        private void Pulsar_boton_de_seleccionar_carpeta_especifica(object sender, System.Windows.RoutedEventArgs e) => Sincronizar_cajas_del_mismo_codigo((CheckBox)sender);
        private void Presionar_boton_de_no_seleccionar_carpeta(object sender, System.Windows.RoutedEventArgs e) => Sincronizar_cajas_del_mismo_codigo((CheckBox)sender);

        /// <summary>
        /// Copies the origin box's state to every other box with the same code.
        /// </summary>
        private void Sincronizar_cajas_del_mismo_codigo(CheckBox origen)
        {
            // Setting a sibling's IsChecked raises its own Checked/Unchecked event, which calls
            // back here; the flag stops that recursion and also stops bulk changes from
            // Seleccionar_todos.
            if (actualizandoCajas) return;
            actualizandoCajas = true;
            try
            {
                // The Tag holds the product code set when the box was created, which is the key
                // into the map.
                foreach (var caja in cajasPorCodigo[(string)origen.Tag])
                {
                    // The origin is skipped because it already has the new state.
                    if (!ReferenceEquals(caja, origen)) caja.IsChecked = origen.IsChecked;
                }
            }
            finally
            {
                actualizandoCajas = false;
            }
        }

        /// <summary>
        /// Puebla el árbol (tarjeta por familia + checkboxes) conservando lo ya marcado
        /// y refresca la vista previa.
        /// </summary>
        private void Poblar_arbol_y_vista_previa()
        {
            // Saves the ticked codes before the boxes are thrown away, so a rescan keeps ticks by
            // code; a code missing from the new scan is dropped.
            var preSel = new HashSet<string>(cajasPorCodigo.Where(k => k.Value.Any(a => a.IsChecked == true)).Select(a => a.Key));
            panelArbol.Children.Clear();
            cajasPorCodigo.Clear();

            // With no result an empty list is grouped, which leaves the tree empty.
            foreach (var par in CatalogCache.GroupByFamily(resultadoEscaneo?.Products ?? new List<CatalogCache.ProductRecord>()))
            {
                var tarjeta = new Border
                {
                    BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC8, 0xD2, 0xE1)),
                    BorderThickness = new System.Windows.Thickness(1),
                    CornerRadius = new System.Windows.CornerRadius(4),
                    Margin = new System.Windows.Thickness(6),
                    Padding = new System.Windows.Thickness(10, 8, 10, 8),
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF8, 0xFA, 0xFD))
                };
                var stack = new StackPanel();
                // The card title joins the family key with its item count.
                stack.Children.Add(new TextBlock
                {
                    Text = par.Key + global::Resources.Strings.oQ() + par.Value.Count.ToString() + global::Resources.Strings.dt(),
                    FontSize = 14,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = brochaPrincipal,
                    Margin = new System.Windows.Thickness(0, 0, 0, 6)
                });
                // A family with no items still gets a card, with a placeholder line in italics.
                if (par.Value.Count == 0)
                {
                    stack.Children.Add(new TextBlock { Text = global::Resources.Strings.Cpu(), Foreground = brochaSecundaria, FontStyle = System.Windows.FontStyles.Italic });
                }
                foreach (var item in par.Value)
                {
                    var fila = new StackPanel();
                    // Each row shows the cleaned display name with the revision, and the cleaned
                    // description below it.
                    fila.Children.Add(new TextBlock { Text = FamilyCleaner.RemoveExcludedWords(item.DisplayName) + global::Resources.Strings.CpV() + item.Revision, FontWeight = System.Windows.FontWeights.SemiBold, TextWrapping = System.Windows.TextWrapping.Wrap });
                    fila.Children.Add(new TextBlock { Text = FamilyCleaner.RemoveExcludedWords(CatalogCache.BuildDescription(item)), Foreground = brochaSecundaria, FontSize = 11, TextWrapping = System.Windows.TextWrapping.Wrap });
                    var caja = new CheckBox
                    {
                        Content = fila,
                        Tag = item.Code,
                        Margin = new System.Windows.Thickness(0, 3, 0, 3),
                        IsChecked = preSel.Contains(item.Code),
                        VerticalContentAlignment = System.Windows.VerticalAlignment.Top
                    };
                    caja.Checked += Pulsar_boton_de_seleccionar_carpeta_especifica;
                    caja.Unchecked += Presionar_boton_de_no_seleccionar_carpeta;
                    // The first box for a code creates the list; later boxes with the same code,
                    // from other families, join it.
                    if (!cajasPorCodigo.ContainsKey(item.Code))
                    {
                        cajasPorCodigo[item.Code] = new List<CheckBox>();
                    }
                    cajasPorCodigo[item.Code].Add(caja);
                    stack.Children.Add(caja);
                }
                tarjeta.Child = stack;
                panelArbol.Children.Add(tarjeta);
            }
            Actualizar_vista_previa();
        }

        /// <summary>
        /// Rebuilds the preview grouped by GroupByGroup; it lists all scanned products, not only
        /// ticked ones, and is redrawn only when the tree is repopulated.
        /// </summary>
        private void Actualizar_vista_previa()
        {
            panelVistaPrevia.Children.Clear();
            var pares = CatalogCache.GroupByGroup(resultadoEscaneo?.Products ?? new List<CatalogCache.ProductRecord>());
            // With no groups, for example before a scan or after a failed one, a single italic
            // placeholder is shown.
            if (pares.Count == 0)
            {
                panelVistaPrevia.Children.Add(new TextBlock { Text = global::Resources.Strings.Cpv(), Foreground = brochaSecundaria, FontStyle = System.Windows.FontStyles.Italic });
                return;
            }
            foreach (var par in pares)
            {
                panelVistaPrevia.Children.Add(new TextBlock
                {
                    Text = par.Key,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = brochaPrincipal,
                    Margin = new System.Windows.Thickness(0, 6, 0, 2)
                });
                foreach (var item in par.Value)
                {
                    var panel = new DockPanel { Margin = new System.Windows.Thickness(0, 1, 0, 1) };
                    // The fixed width keeps the names in one aligned column across all groups.
                    var izda = new TextBlock { Text = item.Name, FontWeight = System.Windows.FontWeights.SemiBold, Width = 54 };
                    DockPanel.SetDock(izda, Dock.Left);
                    panel.Children.Add(izda);
                    panel.Children.Add(new TextBlock
                    {
                        Text = item.Code.Length > 0 ? FamilyCleaner.RemoveExcludedWords(item.Code) : global::Resources.Strings.CpW(),
                        TextWrapping = System.Windows.TextWrapping.Wrap,
                        Foreground = item.Code.Length > 0 ? System.Windows.Media.Brushes.Black : brochaSecundaria
                    });
                    panelVistaPrevia.Children.Add(panel);
                }
            }
        }

        /// <summary>
        /// Llamado desde el Progress&lt;string&gt; de la sincronización. Actualiza el
        /// aviso con el texto recibido, en el hilo de UI.
        /// </summary>
        private void Actualizar_mensaje_de_la_sincronizacion(string mensaje)
        {
            Mostrar_aviso_del_browser_corporativo(FamilyCleaner.RemoveExcludedWords(mensaje), false);
        }

        /// <summary>
        /// Data passed back to the caller of ShowSelection after a completed upload run.
        /// </summary>
        internal sealed class SelectionResult
        {
            /// <summary>
            /// Set to true only after the loop finishes with at least one success.
            /// </summary>
            public bool Completed;
            public CatalogCache.Modo Mode;
            /// <summary>
            /// Copied from the scan's fallback flag.
            /// </summary>
            public bool IsRecursive;
            /// <summary>
            /// Copied from the scan message, or an empty resource string when it is null.
            /// </summary>
            public string BaseName = global::Resources.Strings.q();
            /// <summary>
            /// Every product tried, in order, whether it succeeded or failed.
            /// </summary>
            public List<CatalogCache.ProductRecord> SelectedItems = new List<CatalogCache.ProductRecord>();
            /// <summary>
            /// Upload results keyed by product code, for the uploads that succeeded.
            /// </summary>
            public Dictionary<string, string> ResultsByKey = new Dictionary<string, string>();
            /// <summary>
            /// Error messages keyed by product code; a code can appear here and not in
            /// ResultsByKey.
            /// </summary>
            public Dictionary<string, string> ErrorsByKey = new Dictionary<string, string>();
        }
    }
}
