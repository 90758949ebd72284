/*
 * Applies a batch of piping-system-type changes to a Revit document and writes a text report of
 * the result. RunSync walks the requested rows inside one transaction group, giving each row its
 * own transaction, and then checks the resulting types and per-type element counts against what
 * was asked. In preview mode the group is rolled back at the end, so the document is left
 * unchanged. Replacing a type goes through SustituirYEliminarTipo, which creates a substitute
 * type, moves its users onto it and deletes the old type only when nothing still depends on it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Catalog;
using Strings = global::Resources.Strings;

namespace Geometry
{
    /// <summary>
    /// Stateless helpers. All shared state lives in locals of RunSync and in the SystemSyncResult
    /// each replacement returns.
    /// </summary>
    internal static class PipingSystemTools
    {
        /// <summary>
        /// Built-in parameters that CopiarParametros never copies through its generic loop: name,
        /// type and family identity. The abbreviation is copied separately through the Abbreviation
        /// property before the loop runs.
        /// </summary>
        private static readonly HashSet<BuiltInParameter> ParametrosProtegidosSistema = new HashSet<BuiltInParameter>
        {
            BuiltInParameter.SYMBOL_NAME_PARAM,
            BuiltInParameter.SYMBOL_NAME_PARAM,
            BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM,
            BuiltInParameter.ELEM_TYPE_PARAM,
            BuiltInParameter.ELEM_FAMILY_PARAM,
            BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM
        };

        /// <summary>
        /// Input to RunSync: the ordered rows to apply and two flags that shape the run and its
        /// report.
        /// </summary>
        internal sealed class SyncRequest
        {
            public List<ChangeReport.ChangeEntry> Rows = new List<ChangeReport.ChangeEntry>();
            /// <summary>
            /// When true, RunSync rolls the whole transaction group back after verifying, so
            /// nothing stays in the document and the report is marked as a simulation.
            /// </summary>
            public bool MostrarVistaPrevia = true;
            /// <summary>
            /// In the code shown, this flag only decides which value is printed on the report's
            /// diagnostic line.
            /// </summary>
            public bool IncludeDetails = true;
        }

        /// <summary>
        /// Tallies one SustituirYEliminarTipo run for the reassignment section of the report.
        /// ElementCount and ElementSummary describe users of the old type before the swap. The
        /// Moved and Reassigned counters count successful moves. RemainingOldSystems and
        /// RemainingSystems count what still uses the old type afterwards. RemainingTypes receives
        /// the number of parameters CopiarParametros copied.
        /// </summary>
        private sealed class SystemSyncResult
        {
            public int ElementCount;
            public int MovedPipes;
            public int MovedFlexPipes;
            public int ReassignedElements;
            public int MovedPipingSystems;
            public int RemainingOldSystems;
            public int RemainingSystems;
            public int RemainingTypes;
            public bool WasDeleted;
            public long NewSystemTypeId;
            public string NewSystemName = string.Empty;
            public string ElementSummary = string.Empty;
        }

        /// <summary>
        /// Returns every non-type element whose piping system type parameter equals the given type
        /// id. MEPSystem elements are left out, so piping systems are counted only by
        /// FindPipingSystemsOfType.
        /// </summary>
        internal static List<Element> FindElementsUsingType(
            Document documento,
            ElementId idTipoSistema)
        {
            // Equality rule on the built-in piping system type parameter. The
            // ElementParameterFilter built from it runs inside the collector, before the LINQ
            // step.
            FilterRule regla = ParameterFilterRuleFactory.CreateEqualsRule(
                new ElementId(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM),
                idTipoSistema);

            return new FilteredElementCollector(documento)
                .WhereElementIsNotElementType()
                .WherePasses(new ElementParameterFilter(regla))
                .Where(elemento => !(elemento is MEPSystem))
                .ToList();
        }

        /// <summary>
        /// Collects every PipingSystem whose type id matches. A system that throws while reading
        /// its type counts as no match instead of stopping the scan.
        /// </summary>
        internal static List<PipingSystem> FindPipingSystemsOfType(
            Document documento,
            ElementId idTipoSistema)
        {
            return new FilteredElementCollector(documento)
                .OfClass(typeof(PipingSystem))
                .Cast<PipingSystem>()
                .Where(sistema =>
                {
                    try
                    {
                        return sistema.GetTypeId() == idTipoSistema;
                    }
                    catch
                    {
                        return false;
                    }
                })
                .ToList();
        }

        /// <summary>
        /// Builds a one-line breakdown of elements by category name, largest group first. For
        /// example, five pipes and two fittings give the pipe category, the Strings.es() separator
        /// and 5, then "; ", then the fitting category with 2.
        /// </summary>
        private static string ResumenPorTipoRevit(IEnumerable<Element> elementos)
        {
            return string.Join(
                "; ",
                elementos
                    .GroupBy(ObtenerTipoRevit)
                    .OrderByDescending(grupo => grupo.Count())
                    .Select(grupo => grupo.Key + Strings.es() + grupo.Count().ToString()));
        }

        /// <summary>
        /// Category name used for grouping. Elements with no category, or whose category throws,
        /// fall into the "Elemento" bucket.
        /// </summary>
        private static string ObtenerTipoRevit(Element elemento)
        {
            try
            {
                return elemento.Category != null
                    ? elemento.Category.Name
                    : "Elemento";
            }
            catch
            {
                return "Elemento";
            }
        }

        /// <summary>
        /// Maps every PipingSystemType id (Id.Value) to the number of instances using it, so types
        /// with no users appear with 0. RunSync compares one snapshot taken before the batch with
        /// one taken after it. A type that failed to count is recorded as 0 and is not dropped.
        /// </summary>
        internal static Dictionary<long, int> CountElementsPerSystemType(Document documento)
        {
            Dictionary<long, int> resultado = new Dictionary<long, int>();

            foreach (PipingSystemType tipo in new FilteredElementCollector(documento)
                .OfClass(typeof(PipingSystemType))
                .Cast<PipingSystemType>())
            {
                try
                {
                    // Each type runs its own filtered collector query, so the cost grows with the
                    // number of types times the model size.
                    resultado[tipo.Id.Value] = FindElementsUsingType(documento, tipo.Id).Count;
                }
                catch
                {
                    resultado[tipo.Id.Value] = 0;
                }
            }

            return resultado;
        }

        /// <summary>
        /// Copies settings from one system type to another and returns how many assignments
        /// succeeded. Each failure adds a line to avisos and the copy goes on, so a single bad
        /// parameter never aborts the whole copy.
        /// </summary>
        private static int CopiarParametros(
            PipingSystemType tipoOrigen,
            PipingSystemType tipoDestino,
            List<string> avisos)
        {
            int parametrosCopiados = 0;

            // Runs one property assignment. It counts one for every action that does not throw,
            // even when the value was already equal, and records the label and exception message
            // when it fails.
            Action<string, Action> aplicar = (nombre, accion) =>
            {
                try
                {
                    accion();
                    parametrosCopiados++;
                }
                catch (Exception ex)
                {
                    avisos.Add(nombre + " (" + ex.Message);
                }
            };

            // Copies the abbreviation, turning a null source value into an empty string.
            aplicar(Strings.Bei(), () => tipoDestino.Abbreviation = tipoOrigen.Abbreviation ?? "");
            // Line colour is copied only when the source colour exists and is valid. Otherwise the
            // action does nothing but still counts as copied.
            aplicar(Strings.Bej(), () =>
            {
                if (tipoOrigen.LineColor != null && tipoOrigen.LineColor.IsValid)
                {
                    tipoDestino.LineColor = tipoOrigen.LineColor;
                }
            });
            aplicar("línea", () => tipoDestino.LinePatternId = tipoOrigen.LinePatternId);
            aplicar("peso", () => tipoDestino.LineWeight = tipoOrigen.LineWeight);
            aplicar("material", () => tipoDestino.MaterialId = tipoOrigen.MaterialId);
            aplicar("fluido", () => tipoDestino.FluidType = tipoOrigen.FluidType);
            aplicar("temperatura", () => tipoDestino.FluidTemperature = tipoOrigen.FluidTemperature);

            // Generic pass over the source type's parameters. It skips read-only ones, ones with
            // no storage and ones without a value.
            foreach (Parameter parametro in tipoOrigen.Parameters)
            {
                try
                {
                    // The null check sits inside the try, so even a broken parameter only produces
                    // a warning.
                    if (parametro == null || parametro.IsReadOnly || parametro.StorageType == StorageType.None || !parametro.HasValue)
                    {
                        continue;
                    }

                    Parameter parametroDestino = null;
                    InternalDefinition definicionInterna = parametro.Definition as InternalDefinition;

                    // Finds the matching target parameter. Shared parameters match by GUID,
                    // built-in ones by their enum (after the protected-set check), and anything
                    // else by definition name.
                    if (parametro.IsShared)
                    {
                        parametroDestino = tipoDestino.get_Parameter(parametro.GUID);
                    }
                    else if (definicionInterna != null && definicionInterna.BuiltInParameter != BuiltInParameter.INVALID)
                    {
                        // Protected built-ins are skipped even when writable, so this loop never
                        // renames the type or changes its family or type identity.
                        if (ParametrosProtegidosSistema.Contains(definicionInterna.BuiltInParameter))
                        {
                            continue;
                        }

                        parametroDestino = tipoDestino.get_Parameter(definicionInterna.BuiltInParameter);
                    }
                    else
                    {
                        // Match by name. If the target has several parameters with the same name,
                        // LookupParameter picks one of them.
                        parametroDestino = tipoDestino.LookupParameter(parametro.Definition.Name);
                    }

                    // The value is written only when the target is writable and stores the same
                    // kind of value, because each branch below reads and writes with the source's
                    // storage accessor.
                    if (parametroDestino == null || parametroDestino.IsReadOnly || parametroDestino.StorageType != parametro.StorageType)
                    {
                        continue;
                    }

                    // Each branch writes only when the value differs, and counts only those
                    // writes. Equal values are neither set nor counted.
                    switch (parametro.StorageType)
                    {
                        case StorageType.Double:
                            if (parametroDestino.AsDouble() != parametro.AsDouble())
                            {
                                parametroDestino.Set(parametro.AsDouble());
                                parametrosCopiados++;
                            }
                            break;
                        case StorageType.Integer:
                            if (parametroDestino.AsInteger() != parametro.AsInteger())
                            {
                                parametroDestino.Set(parametro.AsInteger());
                                parametrosCopiados++;
                            }
                            break;
                        case StorageType.String:
                            // Null and empty strings count as equal, and a null source is written
                            // as an empty string.
                            if ((parametroDestino.AsString() ?? "") != (parametro.AsString() ?? ""))
                            {
                                parametroDestino.Set(parametro.AsString() ?? "");
                                parametrosCopiados++;
                            }
                            break;
                        case StorageType.ElementId:
                            if (parametroDestino.AsElementId() != parametro.AsElementId())
                            {
                                parametroDestino.Set(parametro.AsElementId());
                                parametrosCopiados++;
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Null-conditional access keeps the warning itself from throwing when the
                    // parameter or its definition is missing.
                    avisos.Add("Parámetro de tipo no copiado: " + parametro?.Definition?.Name + " (" + ex.Message);
                }
            }

            return parametrosCopiados;
        }

        /// <summary>
        /// Replaces a system type: it creates a new type named operacion.UniqueName with the
        /// requested classification, copies settings, moves every user over, then deletes or keeps
        /// the old type and sets the final name. It runs inside the caller's open transaction, and
        /// all partial failures go to avisos. The caller reads NewSystemTypeId to apply the row's
        /// data and to validate the result.
        /// </summary>
        private static SystemSyncResult SustituirYEliminarTipo(
            Document documento,
            PipingSystemType tipoActual,
            MEPSystemClassification clasificacion,
            ChangeReport.ChangeEntry operacion,
            List<string> avisos)
        {
            SystemSyncResult resultado = new SystemSyncResult();
            // Snapshot of the users before anything moves, kept for the report's before count and
            // category breakdown.
            List<Element> elementosAntes = FindElementsUsingType(documento, tipoActual.Id);
            resultado.ElementCount = elementosAntes.Count;
            resultado.ElementSummary = ResumenPorTipoRevit(elementosAntes);

            // The substitute starts under the entry's UniqueName. It is renamed near the end only
            // when the rules at the rename step allow it.
            PipingSystemType tipoSustituto = PipingSystemType.Create(documento, clasificacion, operacion.UniqueName);
            resultado.NewSystemTypeId = tipoSustituto.Id.Value;
            // The count of copied parameters is stored in RemainingTypes. The report prints it
            // under that field.
            resultado.RemainingTypes = CopiarParametros(tipoActual, tipoSustituto, avisos);

            // Pipes are moved through SetSystemType. The collector is turned into a list first, so
            // the loop walks a fixed snapshot while the model changes.
            foreach (Pipe pipe in new FilteredElementCollector(documento)
                .OfClass(typeof(Pipe))
                .Cast<Pipe>()
                .ToList())
            {
                Parameter parametro = pipe.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);

                if (parametro == null || parametro.AsElementId() != tipoActual.Id)
                {
                    continue;
                }

                try
                {
                    // A pipe that refuses the new type adds a warning with its id and stays on the
                    // old type. It is then picked up again in the generic pass or counted as
                    // remaining.
                    pipe.SetSystemType(tipoSustituto.Id);
                    resultado.MovedPipes++;
                }
                catch (Exception ex)
                {
                    avisos.Add("No se pudo reasignar el tubo " + pipe.Id.Value.ToString() + ": " + ex.Message);
                }
            }

            // Flexible pipes are moved by writing the system type parameter directly. A read-only
            // parameter or a false result from Set adds a warning and is not counted.
            foreach (FlexPipe flexPipe in new FilteredElementCollector(documento)
                .OfClass(typeof(FlexPipe))
                .Cast<FlexPipe>()
                .ToList())
            {
                Parameter parametro = flexPipe.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);

                if (parametro == null || parametro.AsElementId() != tipoActual.Id)
                {
                    continue;
                }

                try
                {
                    // The IsReadOnly check comes first, so Set is never tried on a locked
                    // parameter.
                    if (!parametro.IsReadOnly && parametro.Set(tipoSustituto.Id))
                    {
                        resultado.MovedFlexPipes++;
                    }
                    else
                    {
                        avisos.Add(Strings.Cnq() + flexPipe.Id.Value.ToString() + ": no permite modificar esta propiedad.");
                    }
                }
                catch (Exception ex)
                {
                    avisos.Add(Strings.Cnq() + flexPipe.Id.Value.ToString() + ": " + ex.Message);
                }
            }

            // Regenerates before querying again, so the generic pass below sees the model after
            // the pipe moves.
            documento.Regenerate();

            // Catch-all pass for any other element still pointing at the old type. Failures here
            // are silent and show up only in the remaining count later.
            foreach (Element elemento in FindElementsUsingType(documento, tipoActual.Id))
            {
                Parameter parametro = elemento.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);

                try
                {
                    if (parametro != null && !parametro.IsReadOnly && parametro.Set(tipoSustituto.Id))
                    {
                        resultado.ReassignedElements++;
                    }
                }
                catch
                {
                }
            }

            // Piping systems of the old type are retyped with ChangeTypeId. Failures are silent
            // here as well.
            foreach (PipingSystem sistema in FindPipingSystemsOfType(documento, tipoActual.Id))
            {
                try
                {
                    sistema.ChangeTypeId(tipoSustituto.Id);
                    resultado.MovedPipingSystems++;
                }
                catch
                {
                }
            }

            // Regenerates again and then recounts, so the remaining figures and the deletion
            // decision reflect every move made above.
            documento.Regenerate();
            List<Element> dependientesTrasSustitucion = FindElementsUsingType(documento, tipoActual.Id);
            resultado.RemainingOldSystems = dependientesTrasSustitucion.Count;
            resultado.RemainingSystems = FindPipingSystemsOfType(documento, tipoActual.Id).Count;

            // Elements that kept the old type are listed by category in a warning.
            if (resultado.RemainingOldSystems > 0)
            {
                avisos.Add("Quedan " + resultado.RemainingOldSystems.ToString() + " elementos/nodos sin sustitución: " + ResumenPorTipoRevit(dependientesTrasSustitucion));
            }

            if (resultado.RemainingSystems > 0)
            {
                avisos.Add("Quedan " + resultado.RemainingSystems.ToString() + " nodos de red sin compatibilidad de reasignación.");
            }

            // The old name is read before the old type can be deleted, because the rename check
            // below compares against it.
            string nombreOriginal = tipoActual.Name;

            // The old type is deleted only when the entry's IsReverse flag is set, nothing remains
            // on it, and no dependents remain. In every other case it is kept, with a warning
            // saying why.
            if (!operacion.IsReverse)
            {
                avisos.Add("Tipo sin elementos: conservado sin cambios porque no se ha marcado la edición de nombre.");
            }
            else if (resultado.RemainingOldSystems > 0 || resultado.RemainingSystems > 0)
            {
                avisos.Add("Tipo sin elementos: no se elimina porque la sustitución es incompleta.");
            }
            else
            {
                // Dependents of the old type, excluding the type itself. Any that remain block the
                // deletion.
                List<ElementId> dependientesFinales = tipoActual
                    .GetDependentElements(null)
                    .Where(id => id != tipoActual.Id)
                    .ToList();

                if (dependientesFinales.Count > 0)
                {
                    avisos.Add(
                        "Tipo sin elementos: no se elimina por dependencias residuales (" +
                        dependientesFinales.Count.ToString() + ": " +
                        ResumenPorTipoRevit(dependientesFinales.Select(documento.GetElement).Where(elemento => elemento != null)) +
                        Strings.dt());
                }
                else
                {
                    documento.Delete(tipoActual.Id);
                    resultado.WasDeleted = true;
                }
            }

            // Target name from the change item, trimmed, with null treated as empty.
            string nombreFinal = (operacion.Change.Name ?? "").Trim();

            // The substitute takes the final name if the old type was deleted, or if the names
            // differ under RenamePlanner.NormalizeKey. If the old type is kept under an equivalent
            // name, the substitute keeps UniqueName, and RunSync's name checks accept that case.
            if (resultado.WasDeleted || RenamePlanner.NormalizeKey(nombreFinal) != RenamePlanner.NormalizeKey(nombreOriginal))
            {
                tipoSustituto.Name = nombreFinal;
            }

            resultado.NewSystemName = tipoSustituto.Name;
            return resultado;
        }

        /// <summary>
        /// Writes abbreviation, material designation and line colour from a change item. With
        /// forzarCampos true (creation and replacement), every field is applied but empty values
        /// never blank existing ones. With false (edit), only fields that ChangeReport.HasChange
        /// reports are applied, and empty values do clear them.
        /// </summary>
        internal static void AplicarDatosTipo(
            PipingSystemType tipoSistema,
            ChangeReport.ChangeItem nuevo,
            List<string> avisos,
            bool forzarCampos)
        {
            string abreviatura = (nuevo.Code ?? "").Trim();

            // In an edit, an empty abbreviation is written as an empty string. In forced mode, an
            // empty one leaves the existing abbreviation untouched.
            if (forzarCampos || ChangeReport.HasChange(nuevo, Strings.Bei()))
            {
                if (abreviatura.Length > 0 || !forzarCampos)
                {
                    tipoSistema.Abbreviation = abreviatura;
                }
            }

            // The material designation goes through the same rules, written into the first
            // editable string parameter found by ExportPipingSystemsCommand.
            if (forzarCampos || ChangeReport.HasChange(nuevo, Strings.BeJ()))
            {
                string designacionMaterial = (nuevo.Description ?? "").Trim();
                // If no such parameter exists, a warning is recorded only when there was a
                // non-empty value to write.
                Parameter parametroMaterial = ExportPipingSystemsCommand.GetEditableStringParameter(tipoSistema);

                if (parametroMaterial != null)
                {
                    if (designacionMaterial.Length > 0 || !forzarCampos)
                    {
                        parametroMaterial.Set(designacionMaterial);
                    }
                }
                else if (designacionMaterial.Length > 0)
                {
                    avisos.Add("No se encontró el parámetro 'Designación de material' en ese tipo.");
                }
            }

            // Colour is written only when TextHelpers.TryParseColor succeeds. An empty colour is
            // ignored silently, and any other unparsed text adds a warning asking for #RRGGBB.
            if (forzarCampos || ChangeReport.HasChange(nuevo, Strings.Bej()))
            {
                byte r;
                byte g;
                byte blue;
                // If Revit rejects the assignment, a warning is recorded instead of failing the
                // row.
                if (TextHelpers.TryParseColor(nuevo.Color, out r, out g, out blue))
                {
                    try
                    {
                        tipoSistema.LineColor = new Autodesk.Revit.DB.Color(r, g, blue);
                    }
                    catch (Exception ex)
                    {
                        avisos.Add("Color no asignable en ese tipo: " + ex.Message);
                    }
                }
                else if ((nuevo.Color ?? "").Trim().Length > 0)
                {
                    avisos.Add("Color '" + nuevo.Color + "' no reconocido. Use #RRGGBB.");
                }
            }
        }

        /// <summary>
        /// Runs the whole batch and returns the report text, which it also writes to a file. Steps:
        /// take a before snapshot, open one transaction group, apply each row in its own
        /// transaction with checks inside it, verify all successful rows against an after snapshot,
        /// roll back or assimilate the group, then build the report. Failures are recorded per row,
        /// so one bad row does not stop the others.
        /// </summary>
        internal static string RunSync(
            UIApplication uiapp,
            Document documento,
            SyncRequest solicitud,
            System.Windows.Forms.IWin32Window propietario)
        {
            Stopwatch cronometro = Stopwatch.StartNew();
            // Timestamp for the report file name. The report body uses a separate, readable
            // timestamp.
            string fecha = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string version = "Implementación masiva ALVARIX " + typeof(ExportPipingSystemsCommand).Assembly.GetName().Version.ToString(3) + Strings.CnY();
            List<string> registro = new List<string>();
            List<string> detallesReasignacion = new List<string>();
            List<string> fallidos = new List<string>();
            List<string> conflictos = new List<string>();
            List<KeyValuePair<ChangeReport.ChangeEntry, long>> exitosos = new List<KeyValuePair<ChangeReport.ChangeEntry, long>>();
            int avisosRevitEliminados = 0;
            bool cancelado = false;
            // Per-type instance counts and type names are captured before any change. The names
            // let the report label types that are later deleted.
            Dictionary<long, int> antesPorId = CountElementsPerSystemType(documento);
            // ToDictionary needs unique ids, which element ids are.
            Dictionary<long, string> nombresActuales = new FilteredElementCollector(documento)
                .OfClass(typeof(PipingSystemType))
                .ToDictionary(
                    elemento => elemento.Id.Value,
                    elemento => elemento.Name);
            int contadorElementosAntes = antesPorId.Values.Sum();

            // Application-wide handler that deletes every warning-level failure while the run is
            // active and counts them for the report. Errors are left for Revit to handle. It is
            // removed in the finally block.
            EventHandler<FailuresProcessingEventArgs> manejarFallosSoloAdvertencias = (emisor, argumentos) =>
            {
                try
                {
                    FailuresAccessor accesor = argumentos.GetFailuresAccessor();
                    foreach (FailureMessageAccessor mensaje in accesor.GetFailureMessages())
                    {
                        if (mensaje.GetSeverity() == FailureSeverity.Warning)
                        {
                            accesor.DeleteWarning(mensaje);
                            avisosRevitEliminados++;
                        }
                    }
                }
                catch
                {
                }
            };

            TransactionGroup grupo = null;
            // The progress dialog's title gets a "Simulación" suffix in preview mode.
            ParameterCleanupHelper.ProgressDialog barra = new ParameterCleanupHelper.ProgressDialog(
                Strings.CMv() + (solicitud.MostrarVistaPrevia ? "Simulación" : ""),
                "Preparando transacción...");
            // -1 marks an after count that was never taken because the run stopped before the loop
            // ended. despuesPorId stays null in that case, and the type-count section is skipped.
            int contadorElementosDespues = -1;
            Dictionary<long, int> despuesPorId = null;

            try
            {
                // The handler is attached before the group starts, so warnings from every row's
                // transaction are caught.
                uiapp.Application.FailuresProcessing += manejarFallosSoloAdvertencias;
                grupo = new TransactionGroup(documento, Strings.Cnz());
                // One group wraps all row transactions, so a preview can be discarded as a whole,
                // or a real run merged into a single undo step.
                grupo.Start();
                // Falls back to an ownerless dialog if showing it with the supplied owner window
                // throws.
                try { barra.Show(propietario); }
                catch { barra.Show(); }
                List<ChangeReport.ChangeEntry> ops = solicitud.Rows;
                for (int i = 0; i < ops.Count; i++)
                {
                    // Cancellation is checked between rows only. Rows already committed stay
                    // inside the group and are then verified, rolled back or assimilated as usual.
                    if (barra.IsCancelRequested())
                    {
                        cancelado = true;
                        break;
                    }

                    ChangeReport.ChangeEntry solicitudActual = ops[i];
                    ChangeReport.ChangeItem nuevo = solicitudActual.Change;
                    // The percentage uses the zero-based index, so with 4 rows it shows 0, 25, 50
                    // and 75. Math.Max guards against dividing by zero.
                    barra.UpdateProgress((i + 1).ToString() + " de " + ops.Count.ToString() + ": " + solicitudActual.Status + Strings.es() + solicitudActual.DisplayName(), i * 100 / Math.Max(1, ops.Count));
                    List<string> avisosOperacion = new List<string>();
                    // Local function that appends one log line for the row. Because it captures
                    // avisosOperacion, warnings gathered before the call are included. The old
                    // value is shown next to the new one only when it is non-empty and different.
                    void Registrar(string resultadoOperacion)
                    {
                        registro.Add(
                            solicitudActual.Status + Strings.Jy() +
                            solicitudActual.DisplayName() + Strings.Jy() +
                            string.Join(Strings.KG(), solicitudActual.Details) + Strings.cOY() +
                            (solicitudActual.OldValue.Length > 0 && solicitudActual.OldValue != solicitudActual.NewValue
                                ? solicitudActual.OldValue + Strings.sM() + solicitudActual.NewValue
                                : solicitudActual.NewValue) +
                            Strings.Jy() + resultadoOperacion +
                            (avisosOperacion.Count > 0 ? Strings.Jy() + string.Join(Strings.KG(), avisosOperacion) : ""));
                    }

                    // Rows already flagged with a conflict are logged and never touch the
                    // document.
                    if (solicitudActual.Conflict != null)
                    {
                        Registrar(Strings.COA() + solicitudActual.Conflict);
                        continue;
                    }

                    // A row with a Source points at an existing type by id. If that type has
                    // vanished, the row is logged and skipped. Rows without a Source leave
                    // tipoSistema null.
                    PipingSystemType tipoSistema = nuevo.Source != null
                        ? documento.GetElement(new ElementId(nuevo.Source.Id)) as PipingSystemType
                        : null;
                    if (nuevo.Source != null && tipoSistema == null)
                    {
                        Registrar("El tipo de sistema Revit ya no existe en este documento.");
                        continue;
                    }

                    // The classification is parsed only for the two statuses that create a type
                    // (Strings.BDj and Strings.BeP). The text must name an enum value and also be
                    // known to TextHelpers.FindClassification. Other statuses keep the default
                    // value and never use it.
                    MEPSystemClassification clasificacion = default(MEPSystemClassification);
                    if (solicitudActual.Status == Strings.BDj() || solicitudActual.Status == Strings.BeP())
                    {
                        if (!Enum.TryParse(nuevo.Classification, out clasificacion) || TextHelpers.FindClassification(nuevo.Classification) == null)
                        {
                            Registrar(Strings.COB() + nuevo.Classification);
                            continue;
                        }
                    }

                    // For the Strings.Beo status, deletion is refused outright if any element or
                    // piping system still uses the type.
                    if (solicitudActual.Status == Strings.Beo())
                    {
                        int elementosEnUso = FindElementsUsingType(documento, tipoSistema.Id).Count + FindPipingSystemsOfType(documento, tipoSistema.Id).Count;
                        if (elementosEnUso > 0)
                        {
                            Registrar(Strings.COA() + elementosEnUso.ToString() + Strings.COb());
                            continue;
                        }
                    }

                    // One transaction per row, named after the status and display name, so each
                    // row can be rolled back on its own.
                    Transaction transaccion = new Transaction(
                        documento,
                        Strings.BsV() + solicitudActual.Status + " sistema " + solicitudActual.DisplayName());
                    try
                    {
                        // Each transaction also gets the warning suppressor as its failures
                        // preprocessor, clears failures after a rollback and does not force modal
                        // failure handling.
                        FailureHandlingOptions opciones = transaccion.GetFailureHandlingOptions();
                        opciones.SetFailuresPreprocessor(new ParameterCleanupHelper.FailureWarningSuppressor());
                        opciones.SetClearAfterRollback(true);
                        opciones.SetForcedModalHandling(false);
                        transaccion.SetFailureHandlingOptions(opciones);
                        transaccion.Start();
                        long idPlanDestino = 0;
                        string accionRealizada;

                        // Branches by status. Strings.BDj creates a new type with all fields
                        // forced, Strings.Bep edits the source in place, Strings.Beo deletes it,
                        // and any other status runs the replacement path.
                        if (solicitudActual.Status == Strings.BDj())
                        {
                            PipingSystemType tipoCreado = PipingSystemType.Create(
                                documento,
                                clasificacion,
                                nuevo.Name.Trim());
                            AplicarDatosTipo(tipoCreado, nuevo, avisosOperacion, true);
                            idPlanDestino = tipoCreado.Id.Value;
                            accionRealizada = "Copia creada";
                        }
                        else if (solicitudActual.Status == Strings.Bep())
                        {
                            // The edit renames only when the name is among the changed fields,
                            // then applies only the changed data.
                            if (ChangeReport.HasChange(nuevo, Strings.akK()))
                            {
                                tipoSistema.Name = nuevo.Name.Trim();
                            }

                            AplicarDatosTipo(tipoSistema, nuevo, avisosOperacion, false);
                            idPlanDestino = tipoSistema.Id.Value;
                            accionRealizada = "Tipo editado";
                        }
                        else if (solicitudActual.Status == Strings.Beo())
                        {
                            // Deletion leaves idPlanDestino at 0, so the post-change checks below
                            // and the later verification treat this row differently.
                            documento.Delete(tipoSistema.Id);
                            accionRealizada = "Tipo eliminado";
                        }
                        else
                        {
                            // The replacement creates the new type, moves users and may delete the
                            // old type. The row's data is then forced onto the new type, looked up
                            // again by its id.
                            SystemSyncResult reemplazo = SustituirYEliminarTipo(
                                documento,
                                tipoSistema,
                                clasificacion,
                                solicitudActual,
                                avisosOperacion);
                            AplicarDatosTipo(
                                documento.GetElement(new ElementId(reemplazo.NewSystemTypeId)) as PipingSystemType,
                                nuevo,
                                avisosOperacion,
                                true);
                            idPlanDestino = reemplazo.NewSystemTypeId;
                            accionRealizada = Strings.COd();
                            // Adds one report line per replacement: old and new classification
                            // labels, the new name, the before count with its category breakdown,
                            // each moved and remaining counter, the copied-parameter count, and
                            // whether the old type was deleted.
                            detallesReasignacion.Add(
                                "- " + solicitudActual.DisplayName() + Strings.eF() + TextHelpers.GetClassificationLabel(nuevo.Source.Classification) +
                                Strings.COE() + reemplazo.NewSystemName +
                                Strings.aMP() + TextHelpers.GetClassificationLabel(nuevo.Classification) +
                                Strings.COe() + reemplazo.ElementCount.ToString() +
                                (reemplazo.ElementSummary.Length > 0 ? Strings.sS() + reemplazo.ElementSummary + Strings.ss() : "") +
                                Strings.COF() + reemplazo.MovedPipes.ToString() +
                                Strings.COf() + reemplazo.MovedFlexPipes.ToString() +
                                Strings.COG() + reemplazo.ReassignedElements.ToString() +
                                Strings.COg() + reemplazo.MovedPipingSystems.ToString() +
                                Strings.COH() + reemplazo.RemainingOldSystems.ToString() +
                                Strings.COh() + reemplazo.RemainingSystems.ToString() +
                                Strings.COI() + reemplazo.RemainingTypes.ToString() +
                                Strings.COi() + (reemplazo.WasDeleted ? Strings.akd() : Strings.BIW()));
                        }

                        // Reads the resulting type back inside the still-open transaction so the
                        // result can be checked before committing.
                        PipingSystemType tipoPlan = idPlanDestino != 0
                            ? documento.GetElement(new ElementId(idPlanDestino)) as PipingSystemType
                            : null;
                        string validacionTransaccional = null;

                        // For every status except deletion, the resulting type must exist, carry
                        // the requested classification, and carry the trimmed requested name. The
                        // exception is a Strings.BeP row whose type kept its UniqueName.
                        if (solicitudActual.Status != Strings.Beo())
                        {
                            if (tipoPlan == null)
                            {
                                validacionTransaccional = "No se pudo leer el tipo propuesto por la operación.";
                            }
                            else
                            {
                                MEPSystemClassification clasificacionPlan = tipoPlan.SystemClassification;

                                // The classification is compared as enum name against the row's
                                // text, which is the same form Enum.TryParse accepted earlier.
                                if (clasificacionPlan.ToString() != nuevo.Classification)
                                {
                                    validacionTransaccional = "La clasificación propuesta no se ha aplicado: " + clasificacionPlan.ToString();
                                }
                                else if (tipoPlan.Name != nuevo.Name.Trim())
                                {
                                    if (!(solicitudActual.Status == Strings.BeP() &&
                                        tipoPlan.Name == solicitudActual.UniqueName))
                                    {
                                        validacionTransaccional = "El nombre no se ha aplicado: " + tipoPlan.Name + Strings.aMJ();
                                    }
                                }
                            }
                        }

                        // A failed check rolls back only this row's transaction and logs the row
                        // as failed. The group and the other rows are not affected.
                        if (validacionTransaccional != null)
                        {
                            transaccion.RollBack();
                            Registrar("Error: " + validacionTransaccional);
                            fallidos.Add(solicitudActual.DisplayName() + ": " + validacionTransaccional);
                            continue;
                        }

                        // Any status other than Committed is turned into an exception, so the
                        // generic catch logs it like any other failure.
                        TransactionStatus estadoConfirmacion = transaccion.Commit();
                        if (estadoConfirmacion != TransactionStatus.Committed)
                        {
                            throw new System.InvalidOperationException("La transacción no se confirmó: " + estadoConfirmacion.ToString() + Strings.dt());
                        }
                        Registrar(solicitud.MostrarVistaPrevia ? accionRealizada + Strings.COL() : accionRealizada);
                        exitosos.Add(new KeyValuePair<ChangeReport.ChangeEntry, long>(
                            solicitudActual,
                            idPlanDestino));
                    }
                    catch (ArgumentsInconsistentException ex)
                    {
                        // Rolls back only if the transaction is still active, and ignores errors
                        // while doing so, so the original error is the one that gets reported.
                        try
                        {
                            if (transaccion.HasStarted() && !transaccion.HasEnded())
                            {
                                transaccion.RollBack();
                            }
                        }
                        catch
                        {
                        }

                        // Argument-consistency errors are reported with the requested
                        // classification's label, because they are logged as a classification
                        // problem.
                        string mensajeArgumento = "Revit devolvió una clasificación interna inesperada (" +
                            TextHelpers.GetClassificationLabel(nuevo.Classification) + Strings.eF() + ex.Message + Strings.dt();
                        Registrar("Error: " + mensajeArgumento);
                        fallidos.Add(solicitudActual.DisplayName() + ": " + mensajeArgumento);
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            if (transaccion.HasStarted() && !transaccion.HasEnded())
                            {
                                transaccion.RollBack();
                            }
                        }
                        catch
                        {
                        }

                        Registrar("Error: " + ex.Message);
                        fallidos.Add(solicitudActual.DisplayName() + ": " + ex.Message);
                    }
                    finally
                    {
                        // Disposed for every row, whether it committed, rolled back or threw.
                        transaccion.Dispose();
                    }
                }

                // The after snapshot is taken while the group is still open, so in preview mode it
                // shows the simulated state before the rollback.
                despuesPorId = CountElementsPerSystemType(documento);
                contadorElementosDespues = despuesPorId.Values.Sum();

                foreach (KeyValuePair<ChangeReport.ChangeEntry, long> exito in exitosos)
                {
                    ChangeReport.ChangeEntry entrada = exito.Key;
                    ChangeReport.ChangeItem cambio = entrada.Change;

                    // A successful deletion is flagged as a conflict only if the source type can
                    // still be found.
                    if (entrada.Status == Strings.Beo())
                    {
                        if (documento.GetElement(new ElementId(cambio.Source.Id)) != null)
                        {
                            conflictos.Add(entrada.DisplayName() + Strings.COM());
                        }
                        continue;
                    }

                    // For other rows, the type whose id was recorded at commit time must still
                    // exist after all later rows have run.
                    PipingSystemType tipoFinal = documento.GetElement(new ElementId(exito.Value)) as PipingSystemType;
                    if (tipoFinal == null)
                    {
                        conflictos.Add(entrada.DisplayName() + Strings.COm());
                        continue;
                    }

                    if (tipoFinal.SystemClassification.ToString() != cambio.Classification)
                    {
                        conflictos.Add(
                            entrada.DisplayName() + Strings.CON() + tipoFinal.SystemClassification.ToString() +
                            Strings.COn() + cambio.Classification + Strings.dt());
                    }

                    // A Strings.BeP row whose type still carries its UniqueName is expected to
                    // keep it. Every other row is expected to carry the trimmed requested name.
                    string nombreEsperado = entrada.Status == Strings.BeP() && tipoFinal.Name == entrada.UniqueName
                        ? entrada.UniqueName
                        : cambio.Name.Trim();
                    if (tipoFinal.Name != nombreEsperado)
                    {
                        conflictos.Add(entrada.DisplayName() + Strings.COO() + tipoFinal.Name + Strings.COo() + nombreEsperado + Strings.aMJ());
                    }

                    // The abbreviation is checked only when the row asked for a non-empty one,
                    // which matches AplicarDatosTipo never blanking it in forced mode.
                    if ((cambio.Code ?? "").Trim().Length > 0)
                    {
                        if ((tipoFinal.Abbreviation ?? "") != cambio.Code.Trim())
                        {
                            conflictos.Add(entrada.DisplayName() + Strings.COP() + tipoFinal.Abbreviation + Strings.COp() + cambio.Code.Trim() + Strings.aMJ());
                        }
                    }

                    int cuentaAntes = 0;
                    int cuentaDespues = 0;
                    // For a replacement, the new type's count plus whatever remains on the old
                    // type must equal the old type's count before the run. For example, 10 before,
                    // 8 moved and 2 left passes, while 10 before and 7 plus 2 is a conflict.
                    if (entrada.Status == Strings.BeP())
                    {
                        antesPorId.TryGetValue(cambio.Source.Id, out cuentaAntes);
                        despuesPorId.TryGetValue(exito.Value, out cuentaDespues);
                        int cuentaRestante = 0;
                        despuesPorId.TryGetValue(cambio.Source.Id, out cuentaRestante);
                        if (cuentaDespues + cuentaRestante != cuentaAntes)
                        {
                            conflictos.Add(
                                entrada.DisplayName() + ": " + cuentaAntes.ToString() + Strings.COQ() +
                                cuentaDespues.ToString() + Strings.COq() + cuentaRestante.ToString() + Strings.COR());
                        }
                    }
                    else if (entrada.Status == Strings.Bep())
                    {
                        // An edit must not change how many elements use the edited type.
                        antesPorId.TryGetValue(cambio.Source.Id, out cuentaAntes);
                        despuesPorId.TryGetValue(cambio.Source.Id, out cuentaDespues);
                        if (cuentaAntes != cuentaDespues)
                        {
                            conflictos.Add(
                                entrada.DisplayName() + ": " + cuentaAntes.ToString() + Strings.COQ() +
                                cuentaDespues.ToString() + Strings.COr());
                        }
                    }
                }

                // The total number of instances across all system types must also be the same
                // before and after.
                if (contadorElementosDespues != contadorElementosAntes)
                {
                    conflictos.Add(Strings.COS() + contadorElementosAntes.ToString() + Strings.COs() + contadorElementosDespues.ToString() + Strings.COr());
                }

                // Preview discards every committed row. A real run merges them into one undo
                // entry.
                if (solicitud.MostrarVistaPrevia)
                {
                    grupo.RollBack();
                }
                else
                {
                    grupo.Assimilate();
                }
            }
            catch (Exception ex)
            {
                // Errors outside the per-row handling still close the group with the same preview
                // rule, so a started group is not left open.
                fallidos.Add("Error general de edición: " + ex.Message);
                try
                {
                    // Only a group that started and has not ended is closed here.
                    if (grupo != null && grupo.HasStarted() && !grupo.HasEnded())
                    {
                        if (solicitud.MostrarVistaPrevia)
                        {
                            grupo.RollBack();
                        }
                        else
                        {
                            grupo.Assimilate();
                        }
                    }
                }
                catch
                {
                }
            }
            finally
            {
                try
                {
                    // Each cleanup step has its own try, so a failure in one does not skip the
                    // others.
                    uiapp.Application.FailuresProcessing -= manejarFallosSoloAdvertencias;
                }
                catch
                {
                }

                try
                {
                    barra.Close();
                    barra.Dispose();
                }
                catch
                {
                }

                try
                {
                    grupo?.Dispose();
                }
                catch
                {
                }
            }

            // Counts log lines whose fifth '|'-separated field (index 4) starts with the given
            // prefix. Lines with fewer than five fields are not counted.
            Func<string, int> contarMensajes = prefijo => registro.Count(linea =>
                linea.Split('|').Length > 4 &&
                linea.Split('|')[4].Trim().StartsWith(prefijo, StringComparison.Ordinal));

            string carpetaLog;
            // The report path is the export folder plus a name built from the timestamp and the
            // preview flag. The out value is the log location shown near the end of the report,
            // and it is printed only when it is not null.
            string rutaBase = Path.Combine(
                ExportPipingSystemsCommand.GetOrCreateExportFolder(out carpetaLog),
                ChangeReport.DecorateName(fecha, solicitud.MostrarVistaPrevia) + Strings.oP());

            List<string> lineasResumen = new List<string>();
            lineasResumen.Add(version);
            // The mode line shows whether this was a preview and whether the run was cancelled.
            lineasResumen.Add("Modo: " + (solicitud.MostrarVistaPrevia ? "Simulación" : "Solo edición") + (cancelado ? Strings.COu() : ""));
            lineasResumen.Add("Proyecto: " + documento.PathName);
            lineasResumen.Add("Fecha/hora: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
            // The diagnostic line prints one of two values depending on IncludeDetails.
            lineasResumen.Add("Diagnóstico: " + (solicitud.IncludeDetails ? Strings.akd() : Strings.BIW()));
            lineasResumen.Add("");
            lineasResumen.Add(
                Strings.COW() + solicitud.Rows.Count.ToString() +
                Strings.COw() + solicitud.Rows.Count(s => s.Status == Strings.BDj()).ToString() +
                Strings.COX() + solicitud.Rows.Count(s => s.Status == Strings.Bep()).ToString() +
                Strings.COx() + solicitud.Rows.Count(s => s.Status == Strings.BeP()).ToString() +
                Strings.COY() + solicitud.Rows.Count(s => s.Status == Strings.Beo()).ToString() +
                Strings.COy() + exitosos.Count.ToString() +
                Strings.COZ() + contarMensajes(Strings.COz()).ToString() +
                Strings.CoA() + contarMensajes(Strings.Coa()).ToString() +
                Strings.CoB() + contarMensajes(Strings.sr()).ToString());
            // The totals line shows the before and after instance counts and either the number of
            // conflicts or a fallback text when there are none. If the loop never finished, the
            // after count is printed as -1.
            lineasResumen.Add(
                Strings.Cob() + contadorElementosAntes.ToString() +
                Strings.sM() + contadorElementosDespues.ToString() +
                Strings.IM() +
                (conflictos.Count != 0 ? conflictos.Count.ToString() + Strings.CoC() : Strings.FN()));
            // The deleted-warning count is printed only when the handler removed at least one
            // warning.
            if (avisosRevitEliminados > 0)
                lineasResumen.Add("Avisos de Revit tolerados: " + avisosRevitEliminados.ToString());
            lineasResumen.Add(Strings.BWU() + ((int)cronometro.Elapsed.TotalSeconds).ToString() + Strings.BWu());
            lineasResumen.Add("");
            lineasResumen.Add(Strings.CoD());
            lineasResumen.AddRange(registro);

            if (detallesReasignacion.Count > 0)
            {
                lineasResumen.Add("");
                lineasResumen.Add(Strings.Cod());
                lineasResumen.AddRange(detallesReasignacion);
                lineasResumen.Add(Strings.CoE());
            }

            if (despuesPorId != null)
            {
                // Keeps only the type ids whose count changed or that exist on just one side. For
                // example, a deleted type with 3 users is listed as 3 changing to the
                // missing-after marker, and a new type shows the missing-before marker with its
                // new count.
                List<long> tiposCambiados = antesPorId.Keys
                    .Union(despuesPorId.Keys)
                    .ToList()
                    .Where(clave =>
                    {
                        int cuentaAntes;
                        antesPorId.TryGetValue(clave, out cuentaAntes);
                        int cuentaDespues;
                        despuesPorId.TryGetValue(clave, out cuentaDespues);
                        return cuentaAntes != cuentaDespues || !antesPorId.ContainsKey(clave) || !despuesPorId.ContainsKey(clave);
                    })
                    .ToList();

                if (tiposCambiados.Count > 0)
                {
                    lineasResumen.Add("");
                    lineasResumen.Add(Strings.Coe() + (solicitud.MostrarVistaPrevia ? Strings.CoF() : "") + Strings.Qq());
                    foreach (long id in tiposCambiados)
                    {
                        int cuentaAntes;
                        int cuentaDespues;
                        bool existiaAntes = antesPorId.TryGetValue(id, out cuentaAntes);
                        bool existeDespues = despuesPorId.TryGetValue(id, out cuentaDespues);
                        string nombreTipo;
                        // Names come from the snapshot taken before the run, so a type created
                        // during the run has no entry there.
                        nombresActuales.TryGetValue(id, out nombreTipo);
                        // A type without a snapshot name is labelled with the requested name of
                        // the row that produced it, plus a suffix, or with a fallback text and its
                        // raw id.
                        if (nombreTipo == null)
                        {
                            KeyValuePair<ChangeReport.ChangeEntry, long> creado = exitosos.FirstOrDefault(par => par.Value == id);
                            nombreTipo = creado.Key != null
                                ? creado.Key.Change.Name.Trim() + Strings.Beq()
                                : Strings.Cof() + id.ToString();
                        }
                        lineasResumen.Add(
                            "- " + nombreTipo + ": " +
                            (existiaAntes ? cuentaAntes.ToString() : Strings.pw()) +
                            Strings.sM() +
                            (existeDespues ? cuentaDespues.ToString() : Strings.BeQ()));
                    }
                }
            }

            if (conflictos.Count > 0)
            {
                lineasResumen.Add("");
                lineasResumen.Add(Strings.CoG());
                lineasResumen.AddRange(conflictos.Select(conflicto => "- " + conflicto));
            }

            if (fallidos.Count > 0)
            {
                lineasResumen.Add("");
                lineasResumen.Add(Strings.Cog());
                lineasResumen.AddRange(fallidos.Select(error => "- " + error));
            }

            lineasResumen.Add("");
            lineasResumen.Add(Strings.CoH());
            lineasResumen.AddRange(TextHelpers.ClassificationHints.Values.Select(valor => "- " + valor));
            lineasResumen.Add("");

            // The closing lines depend only on the preview flag.
            if (solicitud.MostrarVistaPrevia)
            {
                lineasResumen.Add("PROYECTO INTACTO");
            }
            else
            {
                lineasResumen.Add(Strings.CoI());
                lineasResumen.Add(Strings.Coi());
            }

            if (carpetaLog != null)
                lineasResumen.Add("Archivo log: " + carpetaLog);
            lineasResumen.Add(Strings.BRN() + rutaBase);

            // Lines are joined with Strings.Kc() and passed through
            // FamilyCleaner.RemoveExcludedWords before being written and returned.
            string reporte = FamilyCleaner.RemoveExcludedWords(string.Join(Strings.Kc(), lineasResumen));
            try
            {
                // The report is written as UTF-8 with a byte-order mark, replacing any file
                // already at that path.
                File.WriteAllText(rutaBase, reporte, new System.Text.UTF8Encoding(true));
            }
            catch (Exception ex)
            {
                // If the write fails, the error is appended to the returned text instead of being
                // thrown, so the caller still gets the report.
                reporte = reporte + "No se pudo crear el registro: " + ex.Message;
            }

            return reporte;
        }
    }
}
