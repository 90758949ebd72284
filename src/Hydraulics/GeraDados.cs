using System.Collections.Generic;
using Resources;

namespace Hydraulics
{
    internal sealed class PriceLine
    {
        public string Label;

        public int Index, Sequence, Priority;

        public double BasePrice, TaxAmount, FeeAmount, Discount, ReferenceDay, WindowStart, WindowEnd;

        public double Quantity, MinimumCharge, Markup, Allowance, Rebate;

        public string Reference = Strings.q();

        public List<string> Notes = new();

        [System.Runtime.CompilerServices.SpecialName]
        public double ExtraCharges() => this.TaxAmount + this.FeeAmount;

        [System.Runtime.CompilerServices.SpecialName]
        public double Subtotal() => this.BasePrice + this.ExtraCharges();

        [System.Runtime.CompilerServices.SpecialName]
        public bool IsWithinWindow() => this.ReferenceDay >= this.WindowStart && this.ReferenceDay <= this.WindowEnd;

        [System.Runtime.CompilerServices.SpecialName]
        public double BaseTotal() => this.Quantity * this.BasePrice;

        [System.Runtime.CompilerServices.SpecialName]
        public double ExtraTotal() => this.Quantity * this.ExtraCharges();

        [System.Runtime.CompilerServices.SpecialName]
        public double QuantitySubtotal() => this.Quantity * this.Subtotal();

        [System.Runtime.CompilerServices.SpecialName]
        public double GrandTotal() => this.QuantitySubtotal() + this.Rebate;
    }

    internal sealed class TagRecord
    {
        public string Title;

        public bool IsActive;

        public long CreatedStamp;

        public string? Owner, Token, Source, Tags;

        public double? Score;

        public double Weight;

        public bool IsPinned;

        public string Scope = Strings.q();

        [System.Runtime.CompilerServices.SpecialName]
        public bool HasMatchingTag() => this.Scope == Strings.ID() && this.Tags != null && (this.Tags.Contains(Strings.Id()) || this.Tags.Contains(Strings.IE()));
    }
}
