using System.Collections.Generic;

namespace Calculator
{
    // A model element, as Catalog.D hands it out.
    public interface Z
    {
        long Id { get; }

        string CategoryEnumName { get; }

        string CategoryDisplayName { get; }

        bool IsMepCurve { get; }

        bool IsPipe { get; }

        bool IsFamilyInstance { get; }

        bool IsMepSystem { get; }

        /// <summary>
        /// Typed as Z itself, so a type element answers the same members and may have its own
        /// TypeElement.
        /// </summary>
        Z TypeElement { get; }

        string FamilyName { get; }

        string Name { get; }

        IList<Catalog.A> Connectors { get; }

        IList<Catalog.a> Parameters { get; }

        Catalog.a LookupParameter(string name);

        Catalog.a GetBuiltInParameter(string name);

        Catalog.a GetParameterByGuid(string guid);

        string PartType { get; }

        z PipeSegment { get; }

        /// <summary>
        /// Nullable, so a missing length stays distinct from a length of zero; check HasValue
        /// before reading.
        /// </summary>
        double? CurveLength { get; }

        IList<long> MaterialIds { get; }

        string SystemTypeName { get; }
    }

    // The pipe segment of an element.
    public interface z
    {
        /// <summary>
        /// Null stays distinct from every id, zero included.
        /// </summary>
        long? MaterialId { get; }

        string Name { get; }
    }
}
