// Stand-in for the host's API (Autodesk.Revit.DB.Plumbing): pipes, pipe types, segments, piping systems and
// their types, written from the add-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Plumbing
{
    public enum PipeSystemType
    {
        UndefinedSystemType, SupplyHydronic, ReturnHydronic, DomesticHotWater, DomesticColdWater, Sanitary, Vent,
        Storm, OtherPipe, FireProtectWet, FireProtectDry, FireProtectPreaction, FireProtectOther, Fitting,
    }

    public class Pipe : MEPCurve
    {
        public Pipe(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ start, XYZ end, double diameter)
            : base(document, BuiltInCategory.OST_PipeCurves, start, end, diameter)
        {
            TypeId = pipeTypeId;
            LevelId = levelId ?? ElementId.InvalidElementId;
            AddParameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, StorageType.ElementId).SetValue(systemTypeId);
            Parameter type = AddParameter(BuiltInParameter.ELEM_TYPE_PARAM, StorageType.ElementId);
            type.Getter = () => TypeId;
            type.Setter = value => TypeId = (ElementId)value;
            Parameter level = AddParameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, StorageType.ElementId);
            level.Getter = () => LevelId;
            level.Setter = value => LevelId = (ElementId)value;
            Name = PipeType?.Name ?? "Pipe";
        }

        /// <summary>Creates a pipe between two points; its size is the first size of its type's segment, else 1 inch.</summary>
        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            if (!(document.GetElement(pipeTypeId) is PipeType)) throw new Exceptions.ArgumentException("The pipe type is not valid.");
            if (!(document.GetElement(systemTypeId) is PipingSystemType)) throw new Exceptions.ArgumentException("The piping system type is not valid.");
            double diameter = (document.GetElement(pipeTypeId) as PipeType)?.Segment?.Sizes.FirstOrDefault()?.InnerDiameter ?? 1.0 / 12.0;
            return new Pipe(document, systemTypeId, pipeTypeId, levelId, startPoint, endPoint, diameter);
        }

        public PipeType PipeType
        {
            get => Document.GetElement(TypeId) as PipeType;
            set => TypeId = value.Id;
        }

        public PipeSegment PipeSegment => PipeType?.Segment;

        public void SetSystemType(ElementId systemTypeId)
        {
            if (!(Document.GetElement(systemTypeId) is PipingSystemType)) throw new Exceptions.ArgumentException("The piping system type is not valid.");
            get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).SetValue(systemTypeId);
            SystemRemoved = false;
        }
    }

    public class PipeType : ElementType
    {
        public PipeType(Document document, string name) : base(document, name, BuiltInCategory.OST_PipeCurves) { FamilyName = "Pipe Types"; }

        public PipeSegment Segment { get; set; }
    }

    public class PipeSegment : Segment
    {
        public PipeSegment(Document document, string name, ElementId materialId) : base(document, name, materialId) { }
    }

    public class FlexPipe : MEPCurve
    {
        public FlexPipe(Document document, ElementId systemTypeId, XYZ start, XYZ end, double diameter)
            : base(document, BuiltInCategory.OST_FlexPipeCurves, start, end, diameter)
        {
            AddParameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, StorageType.ElementId).SetValue(systemTypeId);
        }
    }

    public class PipingSystemType : ElementType
    {
        public PipingSystemType(Document document, string name, MEPSystemClassification classification)
            : base(document, name, BuiltInCategory.OST_PipingSystem)
        {
            SystemClassification = classification;
            FamilyName = "Piping System";
            Parameter abbreviation = AddParameter(BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM, StorageType.String);
            abbreviation.Getter = () => Abbreviation;
            abbreviation.Setter = value => Abbreviation = (string)value;
            AddParameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM, StorageType.String, true).Getter = () => SystemClassification.ToString();
        }

        public static PipingSystemType Create(Document document, MEPSystemClassification classification, string name)
        {
            if (document.OfType<PipingSystemType>().Any(t => string.Equals(t.Name, name, StringComparison.Ordinal)))
                throw new Exceptions.ArgumentException("The name is already in use.");
            return new PipingSystemType(document, name, classification);
        }

        public MEPSystemClassification SystemClassification { get; }

        public string Abbreviation { get; set; } = string.Empty;

        public Color LineColor { get; set; } = new Color(0, 0, 0);

        public ElementId LinePatternId { get; set; } = ElementId.InvalidElementId;

        public int LineWeight { get; set; } = 1;

        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;

        public ElementId FluidType { get; set; } = ElementId.InvalidElementId;

        public double FluidTemperature { get; set; } = 293.15;

        /// <summary>
        /// This stub finds only MEP curves and piping systems of this type, while Revit's
        /// GetDependentElements returns every dependent element.
        /// </summary>
        public ICollection<ElementId> GetDependentElements(ElementFilter filter) =>
            Document.Elements.Where(e => e is MEPCurve c && c.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)?.AsElementId() == Id
                                         || e is PipingSystem s && s.TypeId == Id)
                .Where(e => filter == null || filter.PassesElement(e)).Select(e => e.Id).ToList();
    }

    public class PipingSystem : MEPSystem
    {
        public PipingSystem(Document document, ElementId typeId) : base(document, BuiltInCategory.OST_PipingSystem, typeId) { }

        public ElementSet PipingNetwork => Elements;

        public PipeSystemType SystemType
        {
            get
            {
                MEPSystemClassification classification = (Document.GetElement(TypeId) as PipingSystemType)?.SystemClassification
                    ?? MEPSystemClassification.UndefinedSystemClassification;
                return Enum.TryParse(classification.ToString(), out PipeSystemType type) ? type : PipeSystemType.OtherPipe;
            }
        }

        public void ChangeTypeId(ElementId typeId)
        {
            if (!(Document.GetElement(typeId) is PipingSystemType)) throw new Exceptions.ArgumentException("The piping system type is not valid.");
            TypeId = typeId;
            foreach (Pipe pipe in Members.OfType<Pipe>()) pipe.SetSystemType(typeId);
        }
    }
}
