/*
 * Plain data holders: PriceLine collects counts, lengths and flow values for one line and derives
 * its losses from them on each call, while TagRecord carries element details with a single tag
 * test.
 */
using System.Collections.Generic;
using Resources;

namespace Hydraulics
{
    internal sealed class PriceLine
    {
        public string Label;

        public int PipeCount, FittingCount, AccessoryCount;

        public double PipeLength, FittingLength, AccessoryLength, DiameterMm, Velocity, MinVelocity, MaxVelocity;

        public double UnitHeadLoss, Reynolds, FrictionFactor, StaticHeight, StaticHead;

        public string Regime = Strings.q();

        public List<string> Notes = new();

        [System.Runtime.CompilerServices.SpecialName]
        public double EquivalentLength() => this.FittingLength + this.AccessoryLength;

        [System.Runtime.CompilerServices.SpecialName]
        public double TotalLength() => this.PipeLength + this.EquivalentLength();

        [System.Runtime.CompilerServices.SpecialName]
        public bool IsVelocityWithinLimits() => this.Velocity >= this.MinVelocity && this.Velocity <= this.MaxVelocity;

        [System.Runtime.CompilerServices.SpecialName]
        public double PipeLoss() => this.UnitHeadLoss * this.PipeLength;

        [System.Runtime.CompilerServices.SpecialName]
        public double EquivalentLengthLoss() => this.UnitHeadLoss * this.EquivalentLength();

        [System.Runtime.CompilerServices.SpecialName]
        public double HeadLoss() => this.UnitHeadLoss * this.TotalLength();

        [System.Runtime.CompilerServices.SpecialName]
        public double TotalHead() => this.HeadLoss() + this.StaticHead;
    }

    internal sealed class TagRecord
    {
        public string Title;

        public bool IsAccessory;

        public long ElementIdValue;

        public string? Owner, Token, Error, Tags;

        public double? Score;

        public double Weight;

        public bool IsPinned;

        public string Scope = Strings.q();

        [System.Runtime.CompilerServices.SpecialName]
        public bool HasMatchingTag() => this.Scope == Strings.ID() && this.Tags != null && (this.Tags.Contains(Strings.Id()) || this.Tags.Contains(Strings.IE()));
    }
}
