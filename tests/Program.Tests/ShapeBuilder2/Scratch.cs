using System;
using System.Linq;
using Charting;
using Xunit;
using Xunit.Abstractions;

namespace Program.Tests.ShapeBuilder2Tests
{
    public class Scratch
    {
        private readonly ITestOutputHelper o;
        public Scratch(ITestOutputHelper o) { this.o = o; }
        [Fact]
        public void Dump()
        {
            o.WriteLine("items " + ShapeBuilder2.Items.Count);
            int ok = 0, ex = 0;
            foreach (var t in ShapeBuilder2.Items)
            {
                string res;
                try
                {
                    var ctx = ShapeBuilder2.CreateEvaluation(t, 100, null, null, null, t.Hint.Length > 0 ? 50 : 0);
                    var cs = ShapeBuilder2.Evaluate(ctx);
                    res = ctx.Variables.Count + " vars; " + cs.Sectors.Count + " sectors " + cs.Series.Count + " series";
                    ok++;
                }
                catch (Exception e) { res = "EX " + e.GetType().Name + ": " + e.Message + " @ " + e.StackTrace.Split('\n').FirstOrDefault(); ex++; }
                o.WriteLine(t.Identifier + " [" + t.Unit + "] keys=" + string.Join(",", t.DefaultKeys) + " mat=" + (MaterialInfo.Find(t.DefaultKeys[0]) != null) + " res=" + (t.Resolver != null) + " " + res);
            }
            o.WriteLine("ok " + ok + " ex " + ex);
            foreach (var s in new[] { "tubo_pvc_100", "joelho 90 esgoto", "bQq", "caixa", "" })
            {
                var l = ShapeBuilder2.Parse(s);
                o.WriteLine(s + " -> " + (l == null ? "null" : l.Name + "|" + l.Code + "|" + l.Title));
            }
        }
    }
}
