using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Charting;
using Strings = Resources.Strings;

namespace Geometry
{
    /// <summary>
    /// Turns the definitions accepted in the family generator into families. Each one becomes a
    /// family document made from the template named by its category key, holding a form for each
    /// panel of its model (solid or void), a pipe connector for each anchor, its materials and its
    /// family parameters; it is saved in the add-in's families folder under the definition's name,
    /// then loaded into the project and opened as the editor's choices ask.
    /// </summary>
    internal static class FamilyWriter
    {
        private const double MillimetresPerFoot = 304.8;

        /// <summary>The name the definition is known by: its file name, or its code without one.</summary>
        internal static string NameOf(ChartSettings settings) => string.IsNullOrEmpty(settings.DefaultName) ? settings.DefaultCode : settings.DefaultName;

        /// <summary>
        /// A definition whose family the host refuses counts as an error, with its name and the
        /// host's reason, and the others are still made. project is null when no project is open.
        /// </summary>
        internal static FamilyCounts CreateFamilies(UIApplication application, Document project, IEnumerable<ChartSettings> definitions, ReportOptions options)
        {
            var counts = new FamilyCounts { label = Catalog.AppConfig.DataFolder() };
            Directory.CreateDirectory(counts.label);
            foreach (ChartSettings settings in definitions)
            {
                Document family = null;
                try
                {
                    family = application.Application.NewFamilyDocument(Path.Combine(application.Application.FamilyTemplatePath, settings.CurrencyCode + ".rft"));
                    using (var transaction = new Transaction(family, NameOf(settings)))
                    {
                        transaction.Start();
                        Build(family, settings);
                        transaction.Commit();
                    }
                    string path = Path.Combine(counts.label, NameOf(settings) + ".rfa");
                    family.SaveAs(path);
                    if (options != null && options.confirm && project != null)
                        family.LoadFamily(project);
                    family.Close(false);
                    family = null;
                    if (options != null && options.IncludeViews)
                        application.OpenAndActivateDocument(path);
                    counts.count++;
                }
                catch (Exception ex)
                {
                    counts.errors.Add(NameOf(settings) + Strings.eg() + FamilyCleaner.RemoveExcludedWords(ex.Message));
                }
                finally
                {
                    family?.Close(false);
                }
            }
            return counts;
        }

        private static void Build(Document family, ChartSettings settings)
        {
            Model model = ShapeBuilder.BuildModelCore(settings);
            FamilyManager manager = family.FamilyManager;
            FamilyType type = manager.CurrentType ?? manager.NewType(NameOf(settings));

            Dictionary<HexColor, ElementId> materials = settings.Colors.ToDictionary(color => color, color => Material.Create(family, color.Name));
            foreach (KeyValuePair<HexColor, ElementId> material in materials)
                ((Material)family.GetElement(material.Value)).Color = new Color(material.Key.Red(), material.Key.Green(), material.Key.Blue());

            // Locked panels only mark the connectors in the preview; the other panels are the
            // family's forms, voids where the panel is flagged visible (ShapeBuilder's IsVoid).
            var forms = new List<KeyValuePair<string, Element>>();
            foreach (Panel2 panel in model.Panels.Where(panel => !panel.IsLocked))
            {
                GenericForm form = NewForm(family, panel);
                HexColor color = settings.FindColor(panel.Description);
                if (color != null)
                    form.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM).Set(materials[color]);
                forms.Add(new KeyValuePair<string, Element>(panel.Label, form));
            }

            var connectors = new List<ConnectorElement>();
            foreach (Anchor anchor in model.Anchors)
            {
                // The anchor's keyword names the connector's system; one that names none leaves it undefined.
                Enum.TryParse(anchor.Group, true, out PipeSystemType system);
                ConnectorElement connector = ConnectorElement.CreatePipeConnector(family, system, Plane.CreateByNormalAndOrigin(Direction(anchor.Tangent), Feet(anchor.Position)));
                connector.get_Parameter(BuiltInParameter.CONNECTOR_DIAMETER).Set(anchor.Weight / MillimetresPerFoot);
                connectors.Add(connector);
            }

            foreach (UnitCatalog unit in settings.Units.Where(unit => unit.Prefix.Trim().Length > 0))
            {
                FamilyParameter parameter = manager.AddParameter(unit.Prefix.Trim(), ParameterGroupHelper.ParseGroupType(unit.Category) ?? GroupTypeId.General, Analysis.FamilySession.SpecOf(unit.Symbol), unit.IsDerived);
                if (unit.Caption.Trim().Length > 0)
                    Analysis.FamilySession.SetValue(manager, parameter, type, unit.Caption.Trim());
            }
            // Groups, formulas and links, as the editor checked them. Sectors are found by their
            // key and connectors by their number from 1.
            foreach (ColumnItem rule in QueryHelpers.BuildValidation(settings).Items)
                ParameterGroupHelper.ApplyParameterRule(family, manager, rule,
                    key => forms.Where(form => form.Key == key).Select(form => form.Value).ToList(),
                    number => int.TryParse(number, out int index) && index >= 1 && index <= connectors.Count ? connectors[index - 1] : null);
        }

        /// <summary>One form for a panel, by its kind: revolve, blend, sweep, or else extrusion.</summary>
        private static GenericForm NewForm(Document family, Panel2 panel)
        {
            SketchPlane plane = SketchPlane.Create(family, Plane.CreateByOriginAndBasis(Feet(panel.StartPoint), Direction(panel.Origin), Direction(panel.Target)));
            bool solid = !panel.IsVoid;
            if (panel.Code == Strings.BnM())
                return family.FamilyCreate.NewRevolution(solid, Loops(panel.Loops), plane, Line.CreateBound(Feet(panel.Offset), Feet(panel.Shift)), panel.Width, panel.Height);
            if (panel.Code == Strings.BnT())
                return family.FamilyCreate.NewBlend(solid, Curves(panel.Segments), Curves(panel.Loops[0]), plane);
            if (panel.Code == Strings.Bpb())
            {
                // The sections are drawn across the path's start: x along tangent × normal, y
                // along the normal, as the preview sweeps them.
                Vector3 start = panel.Edges[0].From;
                Vector3 across = (panel.Edges[0].To - start).Normalized.Cross(panel.ComputeNormal).Normalized;
                List<List<Segment2>> sections = panel.SegmentGroups.Select(section => section.Select(segment => new Segment2
                {
                    HasVia = segment.HasVia,
                    From = start + across * segment.From.X + panel.ComputeNormal * segment.From.Y,
                    To = start + across * segment.To.X + panel.ComputeNormal * segment.To.Y,
                    Via = start + across * segment.Via.X + panel.ComputeNormal * segment.Via.Y
                }).ToList()).ToList();
                return family.FamilyCreate.NewSweep(solid, Curves(panel.Edges), plane, Loops(sections));
            }
            return family.FamilyCreate.NewExtrusion(solid, Loops(panel.Loops), plane, panel.Thickness / MillimetresPerFoot);
        }

        private static CurveArrArray Loops(List<List<Segment2>> loops)
        {
            var profile = new CurveArrArray();
            foreach (List<Segment2> loop in loops)
                profile.Append(Curves(loop));
            return profile;
        }

        private static CurveArray Curves(List<Segment2> segments)
        {
            var curves = new CurveArray();
            foreach (Segment2 segment in segments)
                curves.Append(segment.HasVia ? (Curve)Arc.Create(Feet(segment.From), Feet(segment.To), Feet(segment.Via)) : Line.CreateBound(Feet(segment.From), Feet(segment.To)));
            return curves;
        }

        /// <summary>The definition is drawn in millimetres, the host works in feet.</summary>
        private static XYZ Feet(Vector3 point) => new XYZ(point.X / MillimetresPerFoot, point.Y / MillimetresPerFoot, point.Z / MillimetresPerFoot);

        private static XYZ Direction(Vector3 vector) => new XYZ(vector.X, vector.Y, vector.Z);
    }
}
