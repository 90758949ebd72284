using System;
using System.Collections.Generic;
using System.Linq;
using Charting;
using Xunit;
using S = Resources.Strings;

namespace Program.Tests.ShapeBuilder2Tests
{
    /// <summary>The component catalogue, sizing a type and its geometry model.</summary>
    public class CatalogueTests
    {
        // The 22.5° ductile-iron bend registered by RegisterTemplates: its bqe column is 2·DN + 40.
        private static ComponentType Bend => ShapeBuilder2.FindItemByName(S.bqC());

        [Fact]
        public void TypeIsFoundByName()
        {
            Assert.Contains(Bend, ShapeBuilder2.Items);
            Assert.Equal(S.bqC(), Bend.Identifier);
            Assert.Null(ShapeBuilder2.FindItemByName("no such type"));
        }

        [Fact]
        public void SizeIsEvaluatedToItsDimensions()
        {
            EvaluationContext size100 = ShapeBuilder2.CreateEvaluation(Bend, 100);
            Assert.Equal(S.bQq(), size100.Source);
            Assert.Equal(240, size100.Variables[S.bqe()]);
            // An unknown key falls back to the first default key.
            Assert.Equal(140, ShapeBuilder2.CreateEvaluation(Bend, 50, key: "unknown").Variables[S.bqe()]);
        }

        [Fact]
        public void ModelIsBuiltWithItsSolidsAndConnectors()
        {
            ChartSettings model = ShapeBuilder2.Evaluate(ShapeBuilder2.CreateEvaluation(Bend, 100));
            Assert.Contains(model.Sectors, s => !s.IsVoid);
            Assert.Contains(model.Sectors, s => s.IsVoid);
            // Two ports whose directions are 157.5° apart: a 22.5° bend.
            Assert.Equal(2, model.Series.Count);
            Vector3 a = Vector3.FromArray(model.Series[0].DefaultValues), b = Vector3.FromArray(model.Series[1].DefaultValues);
            Assert.Equal(157.5, Math.Acos(a.Dot(b)) * 180 / Math.PI, 3);
        }

        [Fact]
        public void FlowResizesTheDerivedColumnsAndKeepsEnteredOnes()
        {
            // The small-bore pit is sized by its flow column: its diameter and height follow the flow.
            var context = new EvaluationContext { Name = S.zW(), Value = 100 };
            ShapeBuilder2.ApplyFlow(context, 0, true);
            Assert.Empty(context.Variables);
            ShapeBuilder2.ApplyFlow(context, 400, true);
            Assert.Equal(774, context.Variables[S.bAw()], 6);
            Assert.Equal(S.Bmx(), context.Messages[S.BTF()]);
            Assert.Equal(S.Bqo(), context.Messages[S.baH()]);
            // An entered diameter survives the next flow, which is then marked as derived.
            context.Messages[S.bAw()] = S.Bmx();
            ShapeBuilder2.ApplyFlow(context, 200, false);
            Assert.Equal(774, context.Variables[S.bAw()], 6);
            Assert.Equal(1072.2, context.Variables[S.baH()], 6);
            Assert.Equal(S.Bqo(), context.Messages[S.BTF()]);
        }

        [Fact]
        public void DefaultTankModelTakesItsOverrides()
        {
            ChartSettings model = ShapeBuilder2.BuildDefaultModel(new Dictionary<string, double> { [S.CGy()] = 1200, [S.CgA()] = 20 });
            Assert.Equal(1200, model.Sectors.Single(s => s.Key == S.bai()).Values[S.BNQ()]);
            // The hidden inner body is the width less a wall on each side.
            Assert.Equal(1160, model.Sectors.Single(s => s.Key == S.bhr()).Values[S.BNQ()]);
        }

        [Fact]
        public void EvaluateRejectsBadSizes()
        {
            Assert.Throws<ArgumentException>(() => ShapeBuilder2.Evaluate(new EvaluationContext { Name = "no such type", Value = 100 }));
            ComponentType reducer = ShapeBuilder2.FindItemByName(S.BqU());
            // An enabled two-size type needs its second size, and it must be the smaller one.
            Assert.Throws<ArgumentException>(() => ShapeBuilder2.Evaluate(ShapeBuilder2.CreateEvaluation(reducer, 100)));
            Assert.Throws<ArgumentException>(() => ShapeBuilder2.Evaluate(ShapeBuilder2.CreateEvaluation(reducer, 100, weight: 100)));
            Assert.NotEmpty(ShapeBuilder2.Evaluate(ShapeBuilder2.CreateEvaluation(reducer, 100, weight: 50)).Sectors);
        }

        [Fact]
        public void NameIsClassified()
        {
            ShapeBuilder2.LabelInfo label = ShapeBuilder2.Parse("x " + S.bli() + " " + S.blj());
            Assert.Equal(S.bda(), label.Name);
            Assert.Equal(S.Sd(), label.Title);
            Assert.Null(ShapeBuilder2.Parse(S.bli()).Title);
            Assert.Null(ShapeBuilder2.Parse("unknown text"));
        }
    }
}
