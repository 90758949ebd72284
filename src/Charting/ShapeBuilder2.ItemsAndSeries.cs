/*
 * Builds chart settings for catalog items and wires builder delegates onto catalog entries, sizing
 * every shape from the context's nominal value and named variables. The bind methods find entries
 * by owner or reference key and assign Resolver or Evaluator delegates. Most of these delegates
 * are created once through `??=`-style caching on CachedDelegates and then reused. Each builder
 * starts from a base model, appends ranges, splines, offset symbols or void shapes, tags selected
 * shapes, and adds result tags last. The series helpers produce ColumnFormula objects whose
 * transforms pass through a rounding curve, and ReadValue and FindItemByName resolve values
 * against a lazily built item list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Geometry;
using Resources;

namespace Charting;

internal static partial class ShapeBuilder2
{
    /// <summary>
    /// Wraps the catalog list in OwnerEntries once and passes it by ref to every lookup, so all six
    /// keys are searched in the same list. Each cached delegate field is filled on first use and
    /// reused by later binds.
    /// </summary>
    private static void BindPrimaryChart(List<ComponentType> Catalogos)
    {
        var Donos = new OwnerEntries { Items = Catalogos };
        // The method group creates a fresh delegate on each bind, while the other five resolvers
        // come from the shared cache.
        FindFirstByOwner(Strings.CeP(), ref Donos).Resolver = BuildPrimaryChart;
        FindFirstByOwner(Strings.bbz(), ref Donos).Resolver = CachedDelegates.CalcBKAttributeFunc ?? (CachedDelegates.CalcBKAttributeFunc = new Func<EvaluationContext, ChartSettings>(CachedDelegates.Instance.CalcBKAttribute));
        FindFirstByOwner(Strings.bCa(), ref Donos).Resolver = CachedDelegates.CalcBkAttributeFunc ?? (CachedDelegates.CalcBkAttributeFunc = new Func<EvaluationContext, ChartSettings>(CachedDelegates.Instance.CalcBkAttribute));
        FindFirstByOwner(Strings.agq(), ref Donos).Resolver = CachedDelegates.CalcBLAttributeFunc ?? (CachedDelegates.CalcBLAttributeFunc = new Func<EvaluationContext, ChartSettings>(CachedDelegates.Instance.CalcBLAttribute));
        FindFirstByOwner(Strings.Cep(), ref Donos).Resolver = CachedDelegates.CalcBlAttributeFunc ?? (CachedDelegates.CalcBlAttributeFunc = new Func<EvaluationContext, ChartSettings>(CachedDelegates.Instance.CalcBlAttribute));
        FindFirstByOwner(Strings.bCB(), ref Donos).Resolver = CachedDelegates.CalcBMAttributeFunc ?? (CachedDelegates.CalcBMAttributeFunc = new Func<EvaluationContext, ChartSettings>(CachedDelegates.Instance.CalcBMAttribute));
        FindFirstByOwner(Strings.bCb(), ref Donos).Resolver = CachedDelegates.CalcBmAttributeFunc ?? (CachedDelegates.CalcBmAttributeFunc = new Func<EvaluationContext, ChartSettings>(CachedDelegates.Instance.CalcBmAttribute));
    }
    /// <summary>
    /// Builds on the main run and derives every size from Contexto.Value. For example, with Value
    /// 100: Raio and Raio2 are 75, Raio1 is 50, Raio3 is 20 and Alfange is 35. With Value 0, Raio1
    /// is held at its floor of 40.
    /// </summary>
    private static ChartSettings BuildPrimaryChart(EvaluationContext Contexto)
    {
        var Catalogo = BuildMainRun(Contexto);
        AddAnnotation(Catalogo, Strings.bIV(), Strings.CeQ(), Strings.baf(), 50);
        var Altura = ReadValue(Contexto, Strings.BUI());
        var Diametro = ReadValue(Contexto, Strings.BNp());
        var Profundidade = ReadValue(Contexto, Strings.bsu());
        var Profundidade2 = ReadValue(Contexto, Strings.CDR());
        double Cota = Contexto.GetVariable(Strings.bCn());
        double Cota1 = Contexto.GetVariable(Strings.Ceq());
        double Cota2 = Contexto.GetVariable(Strings.CDr());
        double Deslocamento = Contexto.GetVariable(Strings.CeR());
        double Valor = Contexto.Value;
        double Raio = RoundToTenth(0.05 * Valor + 70);
        double Raio1 = RoundToTenth(Math.Max(40, 0.1 * Valor + 40));
        double Raio2 = RoundToTenth(0.05 * Valor + 70);
        double Raio3 = RoundToTenth(0.02 * Valor + 18);
        double Alfange = RoundToTenth(0.05 * Valor + 30);
        // Radial base for the outer bands: Altura plus twice Diametro, kept as a Quantity so its
        // expression form is carried along.
        var RaioTotal = Altura + Diametro * (Quantity)2d;
        // Cumulative axial stations, each adding the next offset to the previous one.
        // Profundidade6 is the station above the final Raio1 step and anchors the last tagged
        // shapes.
        var Profundidade3 = Profundidade + (Quantity)Cota;
        var Profundidade4 = Profundidade3 + (Quantity)Cota1;
        var Profundidade5 = Profundidade4 + Profundidade2;
        var Profundidade6 = Profundidade5 + (Quantity)Raio1;
        // Lowest band, from 0 up to 0.6 times Cota, sized RaioTotal plus twice Raio2.
        AddRange(Catalogo, Strings.BOh(), Strings.biH(), Strings.bai(), (Quantity)0d, (Quantity)RoundToTenth(0.6 * Cota), RaioTotal + (Quantity)RoundToTenth(2 * Raio2), 0, 0);
        // Three bands centred at a quarter, half and three quarters of Profundidade, shifted up by
        // Cota, each Alfange wide. For example, with Profundidade 400, Cota 50 and Alfange 35, the
        // centres are 150, 250 and 350, and the first band spans 132.5 to 167.5.
        for (int i = 1; i <= 3; i++)
        {
            var Angulo = Profundidade * (Quantity)(0.25 * i) + (Quantity)Cota;
            AddRange(
                Catalogo,
                Strings.Cer() + i.ToString(),
                Strings.CeS() + i.ToString(),
                Strings.bai(),
                Angulo - (Quantity)(Alfange / 2),
                Angulo + (Quantity)(Alfange / 2),
                RaioTotal + (Quantity)RoundToTenth(2 * Raio3),
                0,
                0);
        }
        // Band spans Alfange below Profundidade3 and half of Cota1 above it, so it is not centred
        // on the station.
        AddRange(
                Catalogo,
                Strings.Ces(),
                Strings.CeT(),
                Strings.bai(),
                Profundidade3 - (Quantity)Alfange,
                Profundidade3 + (Quantity)RoundToTenth(0.5 * Cota1),
                RaioTotal + (Quantity)RoundToTenth(2 * Raio3),
                0,
                0);
        // From here on, sizes are plain doubles converted to Quantity rather than built on
        // RaioTotal. Every shape now passes Deslocamento as its first offset.
        var A1 = RoundToTenth(Cota2 + 2 * Raio);
        AddRange(
            Catalogo,
                Strings.Cet(),
                Strings.CeU(),
                Strings.bai(),
                Profundidade4,
                Profundidade4 + (Quantity)Alfange,
                (Quantity)RoundToTenth(A1 + 2 * Raio3),
                Deslocamento,
                0);
        // Ends exactly at Profundidade5 and reaches twice Alfange below it.
        AddRange(
                Catalogo,
                Strings.Ceu(),
                Strings.CeV(),
                Strings.bai(),
                Profundidade5 - (Quantity)RoundToTenth(2 * Alfange),
                Profundidade5,
                (Quantity)RoundToTenth(A1 + 2 * Raio3),
                Deslocamento,
                0);
        // B1 adds 60 to A1's base and sizes the four tagged shapes below; B2 is 35 percent of
        // Raio1 and sets the height of the upper pieces.
        var B1 = RoundToTenth(Cota2 + 2 * Raio + 60);
        var B2 = RoundToTenth(0.35 * Raio1);
        // TagShape receives the shape returned by AddRange; all four following shapes share the
        // same tag string.
        TagShape(AddRange(
            Catalogo,
                Strings.Cev(),
                Strings.CeW(),
                Strings.bIV(),
                Profundidade5 - (Quantity)RoundToTenth(0.3 * Raio1),
                Profundidade5 + (Quantity)RoundToTenth(0.5 * Raio1),
                (Quantity)RoundToTenth(B1 + 30),
                Deslocamento,
                0), Strings.Cew());
        TagShape(AddRange(
            Catalogo,
                Strings.CeX(),
                Strings.Cex(),
                Strings.bIV(),
                Profundidade6,
                Profundidade6 + (Quantity)B2,
                (Quantity)RoundToTenth(0.3 * B1),
                Deslocamento,
                0), Strings.Cew());
        // This spline and the next use the same axial span but swap their two size arguments (0.82
        // and 0.06 of B1).
        TagShape(AddSpline(
            Catalogo,
                Strings.CeY(),
                Strings.Cey(),
                Strings.bIV(),
                Profundidade6,
                Profundidade6 + (Quantity)RoundToTenth(0.6 * B2),
                (Quantity)RoundToTenth(0.82 * B1),
                (Quantity)RoundToTenth(0.06 * B1),
                Deslocamento,
                0), Strings.Cew());
        TagShape(AddSpline(
            Catalogo,
                Strings.CeZ(),
                Strings.Cez(),
                Strings.bIV(),
                Profundidade6,
                Profundidade6 + (Quantity)RoundToTenth(0.6 * B2),
                (Quantity)RoundToTenth(0.06 * B1),
                (Quantity)RoundToTenth(0.82 * B1),
                Deslocamento,
                0), Strings.Cew());
        // Result tags are added only after every shape is in place.
        Catalogo.Tags.Add(Strings.CFA());
        Catalogo.Tags.Add(Strings.CFa());
        return Catalogo;
    }
    /// <summary>
    /// Sizes come from the fitting model. Tipo equal to Strings.bCb() takes a short path that
    /// returns early; all other types share the offset-symbol body and the neck and cap stacks.
    /// Ponte decides whether sizes come from a diameter or from width and depth.
    /// </summary>
    private static ChartSettings BuildGauge(EvaluationContext Contexto, string Tipo)
    {
        var Catalogo = BuildFittingModel(Contexto, Tipo);
        bool Ponte = IsBridgeType(Contexto);
        bool Pequeno = Tipo == Strings.bCb();
        var Altura = ReadValue(Contexto, Strings.BNP());
        var Espessura = ReadValue(Contexto, Strings.BNp());
        double Valor = Contexto.Value;
        // Clearance above Altura. With Value 100 it is 10 for the small variant (max of 5 and 10)
        // and 70 otherwise (max of 50 and 70). With Value 0 it floors at 5 or 50.
        double Folga = Pequeno ? RoundToTenth(Math.Max(5, 0.06 * Valor + 4)) : RoundToTenth(Math.Max(50, 0.3 * Valor + 40));
        var Topo = Altura + (Quantity)Folga;
        // Evaluates the same item at the same value and code, then passes it through
        // PropagateSize. Positions below are measured from these reference variables instead of
        // the context's own.
        var Referencia = PropagateSize(Contexto, CreateEvaluation(FindItemByName(Contexto.Name), Valor, Contexto.Code, null, null, 0d));
        // When Ponte is set, the reference width and depth both fall back to the reference
        // diameter, so Menor later equals that diameter.
        double Diametro_Ref = Ponte ? Referencia.GetVariable(Strings.bAw()) : 0d;
        double Largura_Ref = Ponte ? Diametro_Ref : Referencia.GetVariable(Strings.BNQ());
        double Profundidade_Ref = Ponte ? Diametro_Ref : Referencia.GetVariable(Strings.bbF());
        // Only one kind of size is read: the diameter when Ponte, otherwise width and depth. The
        // unused ones are zero.
        var Diametro = Ponte ? ReadValue(Contexto, Strings.bAw()) : Quantity.FromNumber(0d);
        var Largura = Ponte ? Quantity.FromNumber(0d) : ReadValue(Contexto, Strings.BNQ());
        var Profundidade = Ponte ? Quantity.FromNumber(0d) : ReadValue(Contexto, Strings.bbF());
        // One state object is passed by ref to every CreateOffsetSymbol call, so all of them see
        // the same chart and sizes.
        var Simbolo = new OffsetSymbolState { Chart = Catalogo, UseRange = Ponte, Diameter = Diametro, Width = Largura, Height = Profundidade };
        if (Pequeno)
        {
            AddAnnotation(Catalogo, Strings.BNG(), Strings.CFB(), Strings.bmC(), 30);
            // Small-variant band height. For example, with Value 100 it is max(4, 9), which gives
            // 9.
            double Raio = RoundToTenth(Math.Max(4, 0.06 * Valor + 3));
            AddRange(Catalogo, Strings.Bnh(), Strings.CCQ(), Strings.bai(), (Quantity)0d, (Quantity)RoundToTenth(2 * Raio), Diametro * (Quantity)1.04, 0, 0);
            // Two bands centred at 35 and 65 percent of Altura, each Raio thick.
            AddRange(Catalogo, Strings.Ccc(), Strings.CcD(), Strings.bai(), Altura * (Quantity)0.35 - (Quantity)(Raio / 2), Altura * (Quantity)0.35 + (Quantity)(Raio / 2), Diametro * (Quantity)1.02, 0, 0);
            AddRange(Catalogo, Strings.Ccd(), Strings.CcE(), Strings.bai(), Altura * (Quantity)0.65 - (Quantity)(Raio / 2), Altura * (Quantity)0.65 + (Quantity)(Raio / 2), Diametro * (Quantity)1.02, 0, 0);
            AddRange(Catalogo, Strings.CCr(), Strings.CFb(), Strings.bai(), Altura - (Quantity)RoundToTenth(1.5 * Raio), Altura, Diametro * (Quantity)1.05, 0, 0);
            TagShape(AddRange(Catalogo, Strings.CCs(), Strings.CcF(), Strings.aIM(), Topo, Topo + (Quantity)Raio, Diametro * (Quantity)0.7, 0, 0), Strings.bcE());
            TagShape(AddSpline(Catalogo, Strings.bco(), Strings.bcP(), Strings.BNG(), Topo + (Quantity)Raio, Topo + (Quantity)RoundToTenth(2.5 * Raio), Diametro * (Quantity)0.45, (Quantity)RoundToTenth(1.5 * Raio), 0, 0), Strings.bcE());
            // Arm reach and a sideways shift of minus a quarter of the reference diameter. For
            // example, with Value 100 and reference diameter 200, Braco is 80 and Recuo is -50.
            var Braco = RoundToTenth(0.5 * Valor + 30);
            var Recuo = -RoundToTenth(0.25 * Diametro_Ref);
            TagShape(AddRange(Catalogo, Strings.CFC(), Strings.CFc(), Strings.bai(), Topo, Topo + (Quantity)RoundToTenth(Valor + 60), (Quantity)Braco, Recuo, 0), Strings.bcE());
            // The cap starts where the arm ends, Value plus 60 above Topo, and is 2 times Raio
            // tall and wider than the arm.
            TagShape(AddRange(Catalogo, Strings.CFD(), Strings.CFd(), Strings.BNG(), Topo + (Quantity)RoundToTenth(Valor + 60), Topo + (Quantity)RoundToTenth(Valor + 60 + 2 * Raio), (Quantity)RoundToTenth(Braco + 2 * Raio), Recuo, 0), Strings.bcE());
            AddBars(Catalogo, Contexto, false);
            Catalogo.Tags.Add(Strings.CFa());
            return Catalogo;
        }
        // Large variants. For example, with Value 100, Raio1 is 30, Raio2 is 70 and Raio3 is 20.
        AddAnnotation(Catalogo, Strings.bIV(), Strings.CFE(), Strings.biG(), 50);
        double Raio1 = RoundToTenth(Math.Max(20, 0.1 * Valor + 20));
        double Raio2 = RoundToTenth(0.1 * Valor + 60);
        double Raio3 = RoundToTenth(0.05 * Valor + 15);
        // This type gets a base symbol, two bands and twelve void holes, and its tag set is
        // rewritten afterwards.
        if (Tipo == Strings.agq())
        {
            CreateOffsetSymbol(Strings.CFe(), Strings.CFF(), Strings.bai(), (Quantity)0d, (Quantity)RoundToTenth(2 * Raio1), Raio1, ref Simbolo);
            for (int i = 1; i <= 2; i++)
            {
                // Band centres sit at 35 and 70 percent of Altura.
                var Posicao = Altura * (Quantity)(0.35 * i);
                CreateOffsetSymbol(Strings.Cer() + i.ToString(), Strings.CeS() + i.ToString(), Strings.bai(), Posicao - (Quantity)RoundToTenth(Raio3 / 2), Posicao + (Quantity)RoundToTenth(Raio3 / 2), RoundToTenth(0.4 * Raio3), ref Simbolo);
            }
            double Altura_Ref = Referencia.GetVariable(Strings.BNP());
            double Comprimento = RoundToTenth(Math.Max(40, 0.2 * Valor + 20));
            int Quantidade = 6;
            // Two rings of six holes. The second ring is turned half a step (30 degrees) and
            // raised: with a reference height of 1000, the rings sit at 200 and 400, with angles
            // 0, 60, 120 and so on, then 30, 90, 150 and so on.
            for (int Anel = 0; Anel < 2; Anel++)
            {
                for (int j = 0; j < Quantidade; j++)
                {
                    double Angulo = (j + 0.5 * Anel) * 2 * Math.PI / Quantidade;
                    double Cota = RoundToTenth(Altura_Ref * (0.2 + 0.2 * Anel));
                    // Rounding to nine places turns tiny residues, such as cos of 90 degrees
                    // (about 6e-17), into exact zeros.
                    var Direcao = new Vector3(Math.Round(Math.Cos(Angulo), 9), Math.Round(Math.Sin(Angulo), 9), 0d);
                    // The hole runs from one unit inside the inner wall to one unit outside the
                    // outer surface, so it cuts the whole wall. For example, with Diametro 500 and
                    // Espessura 10, it spans 239 to 251 and its length parameter is 12.
                    var Inicio = Diametro / (Quantity)2d - Espessura - (Quantity)1d;
                    var Fim = Diametro / (Quantity)2d + (Quantity)1d;
                    // Placed at height Cota along the hole direction at distance Inicio. Its name
                    // combines the ring and hole numbers, and it is marked as a void before it is
                    // added.
                    var Furo = MarkAsVoid(CreateShape(
                        Strings.bIp() + (Anel + 1).ToString() + Strings.S() + (j + 1).ToString(),
                        Strings.bIQ() + (Anel + 1).ToString() + Strings.F() + (j + 1).ToString() + Strings.bIq(),
                        Strings.BnL(),
                        Strings.q(),
                        ToDoubleArray(new Vector3(0d, 0d, Cota) + Direcao * Inicio.Value),
                        ComputeAngle(Direcao),
                        new (string, double)[] { (Strings.BNo(), Comprimento), (Strings.BNP(), (Fim - Inicio).Value) }));
                    // Range values are set before the hole is stored, and holes go into Sectors
                    // rather than being added through AddRange.
                    ResultWriter.SetRangeValues(Furo, Inicio, Fim);
                    Catalogo.Sectors.Add(Furo);
                }
            }
            // Removes every tag the cached predicate matches before adding this type's own tag.
            Catalogo.Tags.RemoveAll(CachedDelegates.StartsWithOtherPredicate ?? (CachedDelegates.StartsWithOtherPredicate = new Predicate<string>(CachedDelegates.Instance.StartsWithOther)));
            Catalogo.Tags.Add(Strings.CFf());
        }
        else
        {
            // All other large types get a single base symbol from 0 to 0.6 times Cota instead of
            // the holes.
            double Cota = Contexto.GetVariable(Strings.bCn());
            CreateOffsetSymbol(Strings.BOh(), Strings.biH(), Strings.bai(), (Quantity)0d, (Quantity)RoundToTenth(0.6 * Cota), Raio1, ref Simbolo);
        }
        // Top band ends at Altura and is Raio2 tall.
        CreateOffsetSymbol(Strings.bIR(), Strings.bIr(), Strings.bai(), Altura - (Quantity)Raio2, Altura, Raio3, ref Simbolo);
        double Menor = Math.Min(Largura_Ref, Profundidade_Ref);
        double[] Posicoes;
        double Abertura;
        // Picks the stack positions and the opening, both capped at 600. For example, with
        // reference width 1200 and depth 800: the first type uses -300 and 300 with opening 200;
        // Strings.CFG() uses -400, 0 and 400 with opening 240. A one-element array places a single
        // stack at offset 0.
        if (Tipo == Strings.aHx())
        {
            Posicoes = new double[] { -RoundToTenth(Largura_Ref / 4), RoundToTenth(Largura_Ref / 4) };
            Abertura = RoundToTenth(Math.Min(600, 0.25 * Menor));
        }
        else if (Tipo == Strings.CFG())
        {
            Posicoes = new double[] { -RoundToTenth(Largura_Ref / 3), 0d, RoundToTenth(Largura_Ref / 3) };
            Abertura = RoundToTenth(Math.Min(600, Math.Min(0.6 * Largura_Ref / 3, 0.5 * Profundidade_Ref)));
        }
        else if (Tipo == Strings.CFg())
        {
            Posicoes = new double[1];
            Abertura = RoundToTenth(Math.Min(600, 0.5 * Menor));
        }
        else if (Tipo == Strings.agq())
        {
            Posicoes = new double[1];
            Abertura = RoundToTenth(Math.Min(600, 0.3 * Menor));
        }
        else
        {
            Posicoes = new double[1];
            Abertura = RoundToTenth(Math.Min(600, 0.35 * Menor));
        }
        // For example, with Folga 70 the neck is 95 tall and the cap is 35 tall. With opening 200
        // and Raio3 20, the neck is 240 wide.
        double Altura_Pescoco = RoundToTenth(0.5 * Folga + 60);
        double Altura_Tampa = RoundToTenth(Math.Max(30, 0.5 * Folga));
        double Largura_Pescoco = RoundToTenth(Abertura + 2 * Raio3);
        for (int i = 0; i < Posicoes.Length; i++)
        {
            // Name and family suffixes are numbered only when there is more than one stack. A
            // single stack gets the plain suffix.
            string Nome = Posicoes.Length > 1 ? Strings.S() + (i + 1).ToString() : Strings.q();
            string Familia = Posicoes.Length > 1 ? Strings.es() + (i + 1).ToString() : Strings.q();
            // The Ponte case uses a single-size range. The other case uses a spline whose two
            // sizes are equal.
            if (Ponte)
            {
                TagShape(AddRange(Catalogo, Strings.bih() + Nome, Strings.CFH() + Familia + Strings.bzz(), Strings.bai(), Topo, Topo + (Quantity)Altura_Pescoco, (Quantity)Largura_Pescoco, Posicoes[i], 0), Strings.bcE());
                TagShape(AddRange(Catalogo, Strings.bGf() + Nome, Strings.bii() + Familia, Strings.aIM(), Topo + (Quantity)Altura_Pescoco, Topo + (Quantity)Altura_Pescoco + (Quantity)Altura_Tampa, (Quantity)RoundToTenth(Largura_Pescoco + 2 * Raio3), Posicoes[i], 0), Strings.bcE());
            }
            else
            {
                TagShape(AddSpline(Catalogo, Strings.bih() + Nome, Strings.CFH() + Familia + Strings.bzz(), Strings.bai(), Topo, Topo + (Quantity)Altura_Pescoco, (Quantity)Largura_Pescoco, (Quantity)Largura_Pescoco, Posicoes[i], 0), Strings.bcE());
                TagShape(AddSpline(Catalogo, Strings.bGf() + Nome, Strings.bii() + Familia, Strings.aIM(), Topo + (Quantity)Altura_Pescoco, Topo + (Quantity)Altura_Pescoco + (Quantity)Altura_Tampa, (Quantity)RoundToTenth(Largura_Pescoco + 2 * Raio3), (Quantity)RoundToTenth(Largura_Pescoco + 2 * Raio3), Posicoes[i], 0), Strings.bcE());
            }
            // Top piece of each stack, 0.6 times Raio3 tall, sitting on the cap.
            TagShape(AddSpline(Catalogo, Strings.biJ() + Nome, Strings.bii() + Familia + Strings.CFh(), Strings.bIV(), Topo + (Quantity)Altura_Pescoco + (Quantity)Altura_Tampa, Topo + (Quantity)Altura_Pescoco + (Quantity)Altura_Tampa + (Quantity)RoundToTenth(0.6 * Raio3), (Quantity)RoundToTenth(0.4 * Abertura), (Quantity)RoundToTenth(0.5 * Raio3), Posicoes[i], 0), Strings.bcE());
        }
        Catalogo.Tags.Add(Strings.CFa());
        return Catalogo;
    }
    /// <summary>
    /// Binds the resolvers by reference key, again through one ref-passed RefEntries wrapper.
    /// </summary>
    private static void BindSecondaryCharts(List<ComponentType> Catalogos)
    {
        var Referencias = new RefEntries { Items = Catalogos };
        FindFirstByRef(Strings.bMA(), ref Referencias).Resolver = BuildSecondaryChart;
        // For each of the two keys, the formula's Transform is copied into a ScaledCurve that
        // reads the key's other formula. The formula's evaluator is then replaced by that curve.
        // The transform must be copied before the evaluator is swapped.
        foreach (string Nome in new string[] { Strings.bzX(), Strings.bzx() })
        {
            var Curva = new ScaledCurve();
            var Formula = FindFirstByRef(Nome, ref Referencias).FindById(Strings.CAN());
            Curva.Source = FindFirstByRef(Nome, ref Referencias).FindById(Strings.bAw());
            Curva.Transform = Formula.Transform;
            Formula.Evaluator = new Func<EvaluationContext, double>(Curva.Evaluate);
        }
        FindFirstByRef(Strings.aTI(), ref Referencias).Resolver = CachedDelegates.CalcBNFalseFunc ?? (CachedDelegates.CalcBNFalseFunc = new Func<EvaluationContext, ChartSettings>(CachedDelegates.Instance.CalcBNFalse));
        FindFirstByRef(Strings.bbZ(), ref Referencias).Resolver = CachedDelegates.CalcBnMatchKindFunc ?? (CachedDelegates.CalcBnMatchKindFunc = new Func<EvaluationContext, ChartSettings>(CachedDelegates.Instance.CalcBnMatchKind));
    }
    /// <summary>
    /// Starts from the balcony model. Topo lies above Base plus Altura by a value-scaled offset,
    /// and every added shape starts at Topo.
    /// </summary>
    private static ChartSettings BuildSecondaryChart(EvaluationContext Contexto)
    {
        var Catalogo = BuildBalconyModel(Contexto);
        AddAnnotation(Catalogo, Strings.tO(), Strings.bmv(), Strings.bGN(), 60);
        var Altura = ReadValue(Contexto, Strings.BNP());
        var Base = ReadValue(Contexto, Strings.bmx());
        var Largura = ReadValue(Contexto, Strings.BNQ());
        var Profundidade = ReadValue(Contexto, Strings.BOk());
        var Topo = Base + Altura + ScaledOffset(Contexto, 0.08, 5);
        // The reference is evaluated without PropagateSize and without a code, unlike in
        // BuildGauge.
        var Referencia = CreateEvaluation(FindItemByName(Contexto.Name), Contexto.Value, null, null, null, 0d);
        double Largura_Ref = Referencia.GetVariable(Strings.BNQ());
        double Profundidade_Ref = Referencia.GetVariable(Strings.BOk());
        var Pe = ScaledOffset(Contexto, 0.06, 4);
        var Espessura = ScaledOffset(Contexto, 0.03, 2);
        string Sufixo = Strings.bam();
        int Indice = 0;
        // The four corners in order, with x at plus or minus 0.36 times the reference width and y
        // at plus or minus 0.34 times the reference depth. For example, with 1000 by 500 they are
        // (-360,-170), (360,-170), (360,170) and (-360,170), numbered 1 to 4.
        foreach (var (X, Y) in new (double, double)[] { (-1d, -1d), (1d, -1d), (1d, 1d), (-1d, 1d) })
        {
            Indice++;
            AddRange(Catalogo, Strings.CFI() + Indice.ToString(), Strings.CFi() + Indice.ToString() + Strings.dt() + Sufixo, Strings.tO(), Topo, Topo + Espessura, Pe, RoundToTenth(X * 0.36 * Largura_Ref), RoundToTenth(Y * 0.34 * Profundidade_Ref));
        }
        // Shifted along x by 24 percent of the reference width.
        AddRange(Catalogo, Strings.CFJ(), Strings.CFj() + Sufixo, Strings.BNG(), Topo, Topo + ScaledOffset(Contexto, 0.1, 6), ScaledOffset(Contexto, 0.16, 5), RoundToTenth(0.24 * Largura_Ref), 0);
        // Shifted along y to the negative side by 20 percent of the reference depth.
        AddSpline(Catalogo, Strings.CFK(), Strings.CFk() + Sufixo, Strings.bai(), Topo, Topo + ScaledOffset(Contexto, 0.015, 1), Largura * (Quantity)0.3, Profundidade * (Quantity)0.16, 0, -RoundToTenth(0.2 * Profundidade_Ref));
        Catalogo.Tags.Add(Strings.CFL());
        return Catalogo;
    }
    /// <summary>
    /// Adds two splines to the quaternary scene. For example, with Value 100, Raio is 30, Raio1 is
    /// 20 and Raio2 is 45.
    /// </summary>
    private static ChartSettings BuildOverlayChart(EvaluationContext Contexto, bool Alternativo)
    {
        var Catalogo = BuildQuaternaryScene(Contexto, Alternativo);
        var Body_Height = ReadValue(Contexto, Strings.BNP());
        var Marco_Largura = ReadValue(Contexto, Strings.BNQ());
        var Tampa_Altura = ReadValue(Contexto, Strings.bbF());
        var Valor = Contexto.Value;
        var Cota = Contexto.GetVariable(Strings.bCn());
        var Raio = RoundToTenth(Math.Max(20, 0.1 * Valor + 20));
        var Raio1 = RoundToTenth(0.05 * Valor + 15);
        var Raio2 = RoundToTenth(0.05 * Valor + 40);
        // The base family name depends on whether the context name equals the Strings.aTI() key.
        var tNome = Contexto.Name == Strings.aTI() ? Strings.biH() : Strings.big();
        // Base spline from 0 to 0.6 times Cota, grown by 2 times Raio in both sizes.
        AddSpline(Catalogo, Strings.BOh(), tNome, Strings.bai(), (Quantity)0d, (Quantity)RoundToTenth(0.6 * Cota), Marco_Largura + (Quantity)RoundToTenth(2 * Raio), Tampa_Altura + (Quantity)RoundToTenth(2 * Raio), 0, 0);
        // Top band ends at the body height, Raio2 tall, grown by 2 times Raio1 in both sizes.
        AddSpline(Catalogo, Strings.bIR(), Strings.bIr(), Strings.bai(), Body_Height - (Quantity)Raio2, Body_Height, Marco_Largura + (Quantity)RoundToTenth(2 * Raio1), Tampa_Altura + (Quantity)RoundToTenth(2 * Raio1), 0, 0);
        return Catalogo;
    }
    /// <summary>
    /// Combines the user's application data folder with three fixed segments.
    /// </summary>
    public static string DefaultStoragePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Strings.Ky(), Strings.Bxa(), Strings.CFl());
    /// <summary>
    /// A non-null CurrentFamilyName overrides the default path.
    /// </summary>
    private static string StoragePath => CurrentFamilyName ?? DefaultStoragePath;
    /// <summary>
    /// Math.Round with one digit rounds midpoints to even, so 2.25 becomes 2.2.
    /// </summary>
    private static double RoundToTenth(double V) => Math.Round(V, 1);
    /// <summary>
    /// The given transform is stored on a RoundedCurve, and the formula's Transform is that curve's
    /// Round method, not the raw transform.
    /// </summary>
    private static ColumnFormula CreateSeries(string Id, string Modelo, Func<double, double> Transformacao, string Rotulo = "")
    {
        var Arredondado = new RoundedCurve();
        Arredondado.Transform = Transformacao;
        var Formula = new ColumnFormula();
        Formula.Id = Id;
        Formula.Template = Modelo;
        Formula.Transform = new Func<double, double>(Arredondado.Round);
        Formula.Label = Rotulo;
        return Formula;
    }
    /// <summary>
    /// The Gain's Apply method, configured with slope and intercept, becomes the transform passed
    /// to CreateSeries.
    /// </summary>
    private static ColumnFormula CreateScaledSeries(double Inclinacao, double Intercepto)
    {
        var Ganho = new Gain();
        Ganho.Slope = Inclinacao;
        Ganho.Intercept = Intercepto;
        return CreateSeries(Strings.asr(), Strings.CFM(), new Func<double, double>(Ganho.Apply), Strings.CFm());
    }
    private static ColumnFormula CreateBaseSeries() => CreateSeries(Strings.bAQ(), Strings.bnL(), CachedDelegates.ScaleBa145Func ?? (CachedDelegates.ScaleBa145Func = new Func<double, double>(CachedDelegates.Instance.ScaleBa145)), Strings.q());
    private static ColumnFormula CreateOffsetSeries() => CreateSeries(Strings.baR(), Strings.CFN(), CachedDelegates.ScaleBB055Func ?? (CachedDelegates.ScaleBB055Func = new Func<double, double>(CachedDelegates.Instance.ScaleBB055)), Strings.q());
    /// <summary>
    /// Unlike the other helpers, this one also assigns an Evaluator after CreateSeries.
    /// </summary>
    private static ColumnFormula CreateTotalSeries()
    {
        var Formula = CreateSeries(Strings.BUI(), Strings.CFn(), CachedDelegates.Identity22Func ?? (CachedDelegates.Identity22Func = new Func<double, double>(CachedDelegates.Instance.Identity22)), Strings.q());
        Formula.Evaluator = CachedDelegates.CalcBOLimitedFunc ?? (CachedDelegates.CalcBOLimitedFunc = new Func<EvaluationContext, double>(CachedDelegates.Instance.CalcBOLimited));
        return Formula;
    }
    /// <summary>
    /// Cat is appended to the Id. dl chooses both the template and the evaluator. Condition
    /// restricts the series to contexts whose Type matches.
    /// </summary>
    private static ColumnFormula CreateLabeledSeries(string Cat = "", bool dl = false) => new ColumnFormula
    {
        Id = Strings.bAr() + Cat,
        Template = dl ? Strings.CFo() : Strings.CFO(),
        Transform = CachedDelegates.ApplyGlobalRoundFunc ?? (CachedDelegates.ApplyGlobalRoundFunc = new Func<double, double>(CachedDelegates.Instance.ApplyGlobalRound)),
        Evaluator = dl ? CachedDelegates.CalcBoPositiveFunc ?? (CachedDelegates.CalcBoPositiveFunc = new Func<EvaluationContext, double>(CachedDelegates.Instance.CalcBoPositive)) : CachedDelegates.CalcBPLevelFunc ?? (CachedDelegates.CalcBPLevelFunc = new Func<EvaluationContext, double>(CachedDelegates.Instance.CalcBPLevel)),
        Condition = IsKindMatch,
        Label = Strings.CFP()
    };
    internal static bool IsKindMatch(EvaluationContext Contexto) => Contexto.Type == Strings.BYh();
    /// <summary>
    /// Built once by BuildItemList on first access and stored in generatedFamilies; later reads
    /// reuse that list.
    /// </summary>
    private static List<ComponentType> ItemList => generatedFamilies ?? (generatedFamilies = BuildItemList());
    /// <summary>
    /// Exposes the same list instance through a read-only interface.
    /// </summary>
    public static IReadOnlyList<ComponentType> Items => ItemList;
    /// <summary>
    /// Returns the first item the matcher accepts, or null when none match.
    /// </summary>
    public static ComponentType FindItemByName(string Nome)
    {
        var Filtro = new NameEqualityMatcher();
        Filtro.Name = Nome;
        return ItemList.FirstOrDefault(Filtro.Matches);
    }
    /// <summary>
    /// The context is ignored; the same two keys are returned every time.
    /// </summary>
    private static string[] GetDefaultKeys(EvaluationContext E) => new string[]
    {
        Strings.bAx(),
        Strings.BUI()
    };
    /// <summary>
    /// A matching kind yields three keys, Strings.Bme() yields two, and any other type yields one.
    /// </summary>
    private static string[] GetKindKeys(EvaluationContext E) => IsKindMatch(E) ? [Strings.baR(), Strings.bAQ(), Strings.bAr()] : E.Type == Strings.Bme() ? [Strings.baR(), Strings.bAQ()] : [Strings.baR()];
    /// <summary>
    /// Returns a plain number when the item or parameter is not found, or when the parameter is not
    /// in the item's default options for this context. Otherwise it returns an expression built
    /// from the parameter's template. Both paths take the number from E.GetVariable. The null check
    /// on x also keeps the options call from running on a null item.
    /// </summary>
    internal static Quantity ReadValue(EvaluationContext E, string P)
    {
        var Familia = FindItemByName(E.Name);
        var x = Familia?.FindById(P);
        return x == null || !Familia.DefaultOptionsProvider(E).Contains(P) ? Quantity.FromNumber(E.GetVariable(P)) : Quantity.FromExpression(x.RenderTemplate, E.GetVariable(P));
    }
}
