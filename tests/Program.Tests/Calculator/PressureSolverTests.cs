using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Calculator;
using Program.Tests.Common;
using RevitBridge;
using Xunit;
using Strings = Resources.Strings;

namespace Program.Tests.CalculatorTests
{
    public class PressureSolverTests
    {
        /// <summary>
        /// The pressure routine on a host's model as it stands once its constructor's licence checks
        /// have passed: the collections made before them, then the settings read after them.
        /// </summary>
        private static ReportBuilder Solver(Host host, out RevitProvider provider, IList<object> settings = null)
        {
            // Creating the object with nonPublic set to true skips the public constructor, which
            // refuses without a licence.
            var solver = (ReportBuilder)Activator.CreateInstance(typeof(ReportBuilder), true);
            provider = new RevitProvider(host.Document, "Pressão");
            // Configure does the setup that follows the constructor's licence checks.
            Call(solver, "Configure", provider, settings, Path.GetTempPath(), false);
            return solver;
        }

        private static object Call(object target, string name, params object[] args)
        {
            // A null argument matches any parameter type, so among overloads with the same count,
            // the first one listed wins.
            MethodInfo method = typeof(ReportBuilder).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .First(m => m.Name == name && m.GetParameters().Length == args.Length
                    && m.GetParameters().Zip(args, (p, a) => a == null || p.ParameterType.IsInstanceOfType(a)).All(ok => ok));
            // The inner exception is rethrown with its own stack, so Assert.Throws sees the real
            // type and not TargetInvocationException. The bare throw after it is never reached.
            try { return method.Invoke(target, args); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
        }

        private static T Field<T>(object target, string name) =>
            (T)typeof(ReportBuilder).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        [Fact]
        public void ConstructingTheRoutineIsRefusedWithoutALicence()
        {
            var host = new Host();
            Assert.Throws<LicenseException>(() => Host.BehindLicence(() => new ReportBuilder(new RevitProvider(host.Document, "Pressão"), null, Path.GetTempPath())));
        }

        [Fact]
        public void RunOnAModelCompletesWithAReport()
        {
            var host = new Host();
            host.Pipe(0, 0, 3, 10, 0, 3, 25);
            ReportBuilder solver = Solver(host, out _);
            var steps = new List<int>();
            solver.Progress = (text, percent) => steps.Add(percent);
            solver.Run();
            // Progress is reported at exactly these four percentages, in this order.
            Assert.Equal(new[] { 5, 25, 60, 95 }, steps);
            Assert.Contains(ReportBuilder.RoutineTitle, solver.Notes[0]);
            Assert.NotNull(solver.Alerts);
        }

        [Fact]
        public void PipeSegmentTakesItsFlowFromTheRolledUpLoadAndItsLossFromThePipeFormula()
        {
            var host = new Host();
            Pipe pipe = host.Pipe(0, 0, 3, 10, 0, 3, 25);
            // The diameter is stored in feet: 0.025 m / 0.3048 ≈ 0.082 ft.
            pipe.AddParameter(Strings.amA(), StorageType.Double).Set(0.025 / 0.3048);
            ReportBuilder solver = Solver(host, out RevitProvider provider);
            Calculator.Z item = provider.GetElementItem(pipe);
            // The roll-up credits the pipe with the weights of the outlets it feeds.
            Field<Catalog.OrderedDictionary<long, double>>(solver, "accumulatedCosts").Set(item.Id, 9);

            var segment = (ReportBuilder.ApproachParameters)Call(solver, "GetPipeSegment", item, Strings.Ij());

            // Flow is 0.3 × √(rolled-up weights): 0.3 × √9 = 0.9, which becomes 0.0009 after the
            // division by 1000 below.
            double flow = 0.3 * Math.Sqrt(9);
            Assert.Equal(flow, segment.designFlow, 9);
            Assert.Equal(0.025, segment.diameter, 9);
            Assert.Equal(10, segment.length, 6);
            // Velocity is flow over the bore area: 0.0009 / (π × 0.025² / 4 ≈ 4.91e-4) ≈ 1.83.
            Assert.Equal(flow / 1000 / (Math.PI * 0.025 * 0.025 / 4), segment.velocity, 9);
            // Loss per unit length is 0.0008695 × Q^1.75 / D^4.75: with Q = 0.0009 and D = 0.025
            // this is about 0.166.
            Assert.Equal(0.0008695 * Math.Pow(flow / 1000, 1.75) / Math.Pow(0.025, 4.75), segment.unitHeadLoss, 12);
        }

        [Fact]
        public void FittingTermFollowsTheTurnOfTheFlow()
        {
            var host = new Host();
            ReportBuilder solver = Solver(host, out RevitProvider provider);
            string Term(XYZ entry, XYZ exit)
            {
                FamilyInstance fitting = host.Fitting(BuiltInCategory.OST_PipeFitting, 0, 0, 0, 25, entry, exit);
                Connector[] ends = fitting.MEPModel.ConnectorManager.Connectors.Cast<Connector>().ToArray();
                return (string)Call(solver, "ClassifyAlignment", provider.GetElementItem(fitting), provider.GetConnectorItem(ends[0]), provider.GetConnectorItem(ends[1]));
            }
            // The connectors at right angles, at 135° to each other, and facing opposite ways must
            // each give a different term.
            Assert.Equal(Strings.To(), Term(XYZ.BasisX, XYZ.BasisY));
            Assert.Equal(Strings.TP(), Term(XYZ.BasisX, new XYZ(-1, 1, 0).Normalize()));
            Assert.Equal(Strings.SE(), Term(XYZ.BasisX, -XYZ.BasisX));
        }

        [Fact]
        public void LossTableRowIsTheSizeClassAndSizesOutsideTheTableAreNoted()
        {
            ReportBuilder solver = Solver(new Host(), out _);
            var notes = new List<string>();
            // A size of 30 falls inside the table, so it gets row 1 and adds no note.
            Assert.Equal(1, Call(solver, "FindSizeRow", 30.0, Strings.Kn(), notes));
            Assert.Empty(notes);
            // 20 and 200 lie outside the table. They still get rows 0 and 8, and each adds one
            // note.
            Assert.Equal(0, Call(solver, "FindSizeRow", 20.0, Strings.Kn(), notes));
            Assert.Equal(8, Call(solver, "FindSizeRow", 200.0, Strings.Kn(), notes));
            Assert.Equal(2, notes.Count);
        }

        [Fact]
        public void PipeFormulaAndLossTableComeFromTheWordsOfThePipeType()
        {
            var host = new Host();
            ReportBuilder solver = Solver(host, out RevitProvider provider);
            Calculator.Z Pipe(string typeName)
            {
                Pipe pipe = host.Pipe(0, 0, 0, 1, 0, 0);
                pipe.PipeType = new PipeType(host.Document, typeName);
                return provider.GetElementItem(pipe);
            }
            // The formula and the loss table are chosen from words in the type name. A name with
            // neither word gets no formula.
            Calculator.Z plastic = Pipe("PVC " + Strings.tb()), metal = Pipe("Aço " + Strings.th()), unknown = Pipe("Cobre");

            Assert.Equal(Strings.akf(), ((dynamic)Call(solver, "FindPipeFormula", plastic)).Name);
            Assert.Equal((Strings.SN(), Strings.TypeScope()), Call(solver, "ResolveLossTable", metal));
            Assert.Null(Call(solver, "FindPipeFormula", unknown));
        }

        [Fact]
        public void FittingsWithoutARuleAreGenericAndOtherDevicesGiveTheReason()
        {
            var host = new Host();
            ReportBuilder solver = Solver(host, out RevitProvider provider);
            Calculator.Z fitting = provider.GetElementItem(host.Fitting(BuiltInCategory.OST_PipeFitting, 0, 0, 0, 25, XYZ.BasisX, XYZ.BasisY));
            var notes = new List<string>();

            // With true the fitting falls back to S.alP() and no reason. With false no term is
            // given and the reason is filled instead.
            Assert.Equal((Strings.alP(), (string)null), Call(solver, "ResolveFittingTerm", fitting, true, notes));
            var (term, reason) = ((string, string))Call(solver, "ResolveFittingTerm", fitting, false, notes);
            Assert.Null(term);
            Assert.NotEmpty(reason);
        }
    }
}
