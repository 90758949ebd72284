using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ALVARIX.Norralin;
using Hydraulics;
using Program.Tests.Common;
using Xunit;
using S = Resources.Strings;

namespace Program.Tests.HydraulicsTests
{
    /// <summary>The rules the pump line and the rainwater zones rest on: friction, pump curves, the pump sizing refusal, zones, JSON.</summary>
    public class RulesTests
    {
        [Fact]
        public void Pump_curves_are_fitted_and_crossed_at_a_given_head()
        {
            QuadraticModel single = Pump("B");
            Assert.True(single.TryFit());
            // 40 - 0.005·40² = 32 and 40 - 0.005·80² = 8, so the fit is exact with no linear term.
            Assert.Equal((40, 0, -0.005), (Math.Round(single.ConstantTerm, 9), Math.Round(single.LinearTerm, 9), Math.Round(single.QuadraticTerm, 9)));
            // The flow at which the head falls to 32 is 40.
            Assert.Equal(40, single.FindCrossing(32), 2);
            Assert.Equal(8, single.Evaluate(80), 6);
            // Two points cannot fix three coefficients, so the fit fails.
            Assert.False(new QuadraticModel { Points = { new double[] { 0, 1 }, new double[] { 1, 1 } } }.TryFit());
        }

        // A pump whose head is 40 - 0.005 q^2.
        private static QuadraticModel Pump(string name) =>
            new QuadraticModel { ModelName = name, Points = { new double[] { 0, 40 }, new double[] { 40, 32 }, new double[] { 80, 8 } } };

        [Fact]
        public void Friction_is_laminar_below_2300_and_meets_Colebrook_White_above()
        {
            // Laminar flow gives 64/Re = 64/1600 = 0.04, with no iterations.
            Assert.Equal(0.04, HydraulicCalculator.FrictionFactor(1600, 0.001, out string regime, out int passes), 12);
            Assert.Equal((S.RegimeLaminar(), 0), (regime, passes));
            // A Reynolds number of 0 gives a factor of 0 and an undefined regime instead of a
            // division by zero.
            Assert.Equal(0, HydraulicCalculator.FrictionFactor(0, 0.001, out regime, out _));
            Assert.Equal(S.RegimeUndefined(), regime);

            double f = HydraulicCalculator.FrictionFactor(1e5, 0.001, out regime, out passes);
            Assert.Equal(S.RegimeTurbulent(), regime);
            // The iteration count stays between 1 and 100.
            Assert.InRange(passes, 1, 100);
            // The result satisfies Colebrook-White for a relative roughness of 0.001 to 9 places.
            Assert.Equal(1 / Math.Sqrt(f), -2 * Math.Log10(0.001 / 3.7 + 2.51 / (1e5 * Math.Sqrt(f))), 9);
            // 3000 lies between the laminar and turbulent ranges.
            HydraulicCalculator.FrictionFactor(3000, 0.001, out regime, out _);
            Assert.Equal(S.RegimeTransition(), regime);
        }

        [Fact]
        public void Pump_sizing_is_refused_without_a_licence()
        {
            // The call throws with no licence even when its inputs are valid.
            Assert.Throws<Calculator.LicenseException>(() => PumpCalculator.CalculatePump(30, 20, 0.7, 0.9));
        }

        [Fact]
        public void A_rainwater_zone_raises_a_low_pressure_to_70_flags_no_flow_and_takes_the_larger_outlet_count()
        {
            IrrigationDesigner.ZoneResult Zone(double pressure, double flow, double length, double spacing) =>
                (IrrigationDesigner.ZoneResult)PastLicence.Call(typeof(IrrigationDesigner), "CalculateZone",
                    new IrrigationDesigner.ZoneInput { Pressure = pressure, Flow = flow, UsesEmitters = length > 0, Length = length, Spacing = spacing }, 224.0, 1, "Z1 ");
            bool Failed(IrrigationDesigner.ZoneResult zone, string check) => zone.Checks.Any(c => c.Name == "Z1 " + check && !c.Passed);

            // 224 × 200 / 60 per minute needs 7 outlets at 70; a spacing of 0 counts as 15, so 45 m gives 3.
            IrrigationDesigner.ZoneResult low = Zone(50, 200, 45, 0);
            Assert.True(Failed(low, S.aAz()));
            Assert.Equal((70, 7, 3, 7, S.aaC()), (low.Pressure, low.MinOutlets, low.SpacedOutlets, low.OutletCount, low.Classification));
            Assert.Equal(7, low.Emitters.Count);

            IrrigationDesigner.ZoneResult spaced = Zone(70, 200, 150, 15);
            Assert.False(Failed(spaced, S.aAz()));
            Assert.Equal((10, 10, S.aac()), (spaced.SpacedOutlets, spaced.OutletCount, spaced.Classification));

            // With no flow, the flow check fails, yet one outlet is still counted.
            IrrigationDesigner.ZoneResult dry = Zone(70, 0, 0, 15);
            Assert.True(Failed(dry, S.aaB()));
            Assert.Equal((1, 0, S.aaC()), (dry.OutletCount, dry.SpacedOutlets, dry.Classification));
        }

        [Fact]
        public void Json_reads_objects_as_dictionaries_and_arrays_as_object_arrays_within_its_limits()
        {
            var serializer = new JsonSerializer();
            // 12345678901 exceeds int, so it reads as long. 1 stays int, and 2.5 reads as decimal.
            var root = (Dictionary<string, object>)serializer.Deserialize("{\"lista\":[1,2.5,\"x\",true,null,{\"a\":{}}],\"n\":12345678901}");
            var list = (object[])root["lista"];
            Assert.Equal(new object[] { 1, 2.5m, "x", true, null }, list.Take(5));
            Assert.IsType<Dictionary<string, object>>(list[5]);
            Assert.Equal(12345678901L, root["n"]);
            // Writing back keeps key order and number formatting.
            Assert.Equal("{\"lista\":[1,2.5,\"x\",true,null,{\"a\":{}}],\"n\":12345678901}", serializer.Serialize(root));
            Assert.Equal("v", serializer.DeserializeAs<Dictionary<string, object>>("{\"k\":\"v\"}")["k"]);

            // A depth limit of 2 refuses three nested objects.
            serializer.SetMaxRecursionDepth(2);
            Assert.ThrowsAny<Exception>(() => serializer.Deserialize("{\"a\":{\"b\":{\"c\":1}}}"));
            // The serialized root is longer than 10 characters, so writing it throws.
            serializer.SetMaxJsonLength(10);
            Assert.ThrowsAny<Exception>(() => serializer.Serialize(root));
        }
    }
}
