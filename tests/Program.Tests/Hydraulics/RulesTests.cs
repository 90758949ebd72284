using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ALVARIX.Norralin;
using Hydraulics;
using Xunit;
using S = Resources.Strings;

namespace Program.Tests.HydraulicsTests
{
    /// <summary>The rules the pump line rests on: friction, pump curves, the pump sizing refusal, JSON.</summary>
    public class RulesTests
    {
        [Fact]
        public void Pump_curves_are_fitted_and_crossed_at_a_given_head()
        {
            QuadraticModel single = Pump("B");
            Assert.True(single.TryFit());
            Assert.Equal((40, 0, -0.005), (Math.Round(single.ConstantTerm, 9), Math.Round(single.LinearTerm, 9), Math.Round(single.QuadraticTerm, 9)));
            Assert.Equal(40, single.FindCrossing(32), 2);
            Assert.Equal(8, single.Evaluate(80), 6);
            Assert.False(new QuadraticModel { Points = { new double[] { 0, 1 }, new double[] { 1, 1 } } }.TryFit());
        }

        // A pump whose head is 40 - 0.005 q^2.
        private static QuadraticModel Pump(string name) =>
            new QuadraticModel { ModelName = name, Points = { new double[] { 0, 40 }, new double[] { 40, 32 }, new double[] { 80, 8 } } };

        [Fact]
        public void Friction_is_laminar_below_2300_and_meets_Colebrook_White_above()
        {
            Assert.Equal(0.04, HydraulicCalculator.FrictionFactor(1600, 0.001, out string regime, out int passes), 12);
            Assert.Equal((S.RegimeLaminar(), 0), (regime, passes));
            Assert.Equal(0, HydraulicCalculator.FrictionFactor(0, 0.001, out regime, out _));
            Assert.Equal(S.RegimeUndefined(), regime);

            double f = HydraulicCalculator.FrictionFactor(1e5, 0.001, out regime, out passes);
            Assert.Equal(S.RegimeTurbulent(), regime);
            Assert.InRange(passes, 1, 100);
            Assert.Equal(1 / Math.Sqrt(f), -2 * Math.Log10(0.001 / 3.7 + 2.51 / (1e5 * Math.Sqrt(f))), 9);
            HydraulicCalculator.FrictionFactor(3000, 0.001, out regime, out _);
            Assert.Equal(S.RegimeTransition(), regime);
        }

        [Fact]
        public void Pump_sizing_is_refused_without_a_licence()
        {
            Assert.Throws<Calculator.LicenseException>(() => PumpCalculator.CalculatePump(30, 20, 0.7, 0.9));
        }

        [Fact]
        public void Json_reads_objects_as_dictionaries_and_arrays_as_object_arrays_within_its_limits()
        {
            var serializer = new JsonSerializer();
            var root = (Dictionary<string, object>)serializer.Deserialize("{\"lista\":[1,2.5,\"x\",true,null,{\"a\":{}}],\"n\":12345678901}");
            var list = (object[])root["lista"];
            Assert.Equal(new object[] { 1, 2.5m, "x", true, null }, list.Take(5));
            Assert.IsType<Dictionary<string, object>>(list[5]);
            Assert.Equal(12345678901L, root["n"]);
            Assert.Equal("{\"lista\":[1,2.5,\"x\",true,null,{\"a\":{}}],\"n\":12345678901}", serializer.Serialize(root));
            Assert.Equal("v", serializer.DeserializeAs<Dictionary<string, object>>("{\"k\":\"v\"}")["k"]);

            serializer.SetMaxRecursionDepth(2);
            Assert.ThrowsAny<Exception>(() => serializer.Deserialize("{\"a\":{\"b\":{\"c\":1}}}"));
            serializer.SetMaxJsonLength(10);
            Assert.ThrowsAny<Exception>(() => serializer.Serialize(root));
        }
    }
}
