/*
 * Registers grouped component entries, then draws chart parts from the dimensions those entries
 * define. Each entry pairs a builder method with column formulas that turn the context's Value
 * into named dimensions. ResolveDimension links the two halves: it finds the entry for
 * context.Name and applies that entry's formula for a key only when the entry's option list
 * contains the key; otherwise it returns the context's own variable. The drawing methods read each
 * dimension both as a rounded double and as a Quantity from ResolveMeasure. They then lay out
 * pieces along an axis, each piece mostly starting 0.5 units before the previous one ends.
 */
namespace Charting
{
    internal static partial class ShapeBuilder2
    {
        /// <summary>
        /// Fills one GroupedEntries value with sixteen entries, in a fixed order, by calling
        /// AddGroupedEntry once per builder method. Each call passes three resource strings, a
        /// flag, the option keys the entry exposes, the builder delegate and a ColumnFormula array.
        /// The same context goes through every call by ref, so whatever AddGroupedEntry changes in
        /// it carries into the next call.
        /// </summary>
        private static void DrawPumpCurves(System.Collections.Generic.List<ComponentType> definitions)
        {
            // The local is declared without new and filled field by field. This compiles only
            // because GroupedEntries is a struct and Items is its only field to assign. Adding
            // a field means starting from default instead.
            GroupedEntries context;
            // Items refers to the caller's list itself, because List is a reference type and
            // nothing here copies it.
            context.Items = definitions;
            // Twelve of the sixteen entries share these four keys. The BuildFront3, BuildHeader,
            // BuildFooter and BuildCanopy entries get their own shorter arrays. The first key,
            // bRd, also appears in three of those four arrays; the BuildCanopy array holds btB
            // instead.
            string[] sizeKeys = new string[]{Resources.Strings.bRd(), Resources.Strings.bsG(), Resources.Strings.bRe(), Resources.Strings.bRf()};
            // Every delegate argument follows one pattern. The static field is read, and only
            // while it is still null is a new Func created over the CachedDelegates.Instance
            // method and stored in it. Later calls, including later runs of this method, then
            // reuse that one delegate object. The numeric pairs given to the Create...Symbol
            // factories are passed through as written.
            AddGroupedEntry(Resources.Strings.bsg(), Resources.Strings.bsH(), Resources.Strings.bsh(), true, sizeKeys, BuildBody, new ColumnFormula[]{CreateSquareSymbol(1.8, 120d), CreateSeries(Resources.Strings.bRl(), Resources.Strings.bsI(), CachedDelegates.ScaleAC34Func ?? (CachedDelegates.ScaleAC34Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAC34)), Resources.Strings.q()), CreateSeries(Resources.Strings.bRM(), Resources.Strings.bsi(), CachedDelegates.ScaleAC11Func ?? (CachedDelegates.ScaleAC11Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAC11)), Resources.Strings.q()), CreateSeries(Resources.Strings.bRm(), Resources.Strings.bsJ(), CachedDelegates.ScaleAD09Func ?? (CachedDelegates.ScaleAD09Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAD09)), Resources.Strings.q()), CreateSeries(Resources.Strings.bRN(), Resources.Strings.bsj(), CachedDelegates.ScaleAD23Func ?? (CachedDelegates.ScaleAD23Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAD23)), Resources.Strings.bsK()), CreateSeries(Resources.Strings.bsk(), Resources.Strings.bsL(), CachedDelegates.ScaleAE25Func ?? (CachedDelegates.ScaleAE25Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAE25)), Resources.Strings.q()), CreateSeries(Resources.Strings.bsl(), Resources.Strings.bsM(), CachedDelegates.ScaleAE12Func ?? (CachedDelegates.ScaleAE12Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAE12)), Resources.Strings.q()), CreateBaseSymbol(2.6, 80d), CreateOutlineSymbol(4d, 180d), CreateCrossSymbol(9.6, 520d), CreateBarSymbol(2.6, 180d), CreateDiamondSymbol(0.2, 20d)}, ref context);
            AddGroupedEntry(Resources.Strings.bsm(), Resources.Strings.bsN(), Resources.Strings.bsn(), true, sizeKeys, BuildWheels, new ColumnFormula[]{CreateSquareSymbol(2.2, 150d), CreateSeries(Resources.Strings.bsO(), Resources.Strings.bso(), CachedDelegates.ScaleAF3Func ?? (CachedDelegates.ScaleAF3Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAF3)), Resources.Strings.q()), CreateSeries(Resources.Strings.bsP(), Resources.Strings.bsp(), CachedDelegates.ScaleAF22Func ?? (CachedDelegates.ScaleAF22Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAF22)), Resources.Strings.q()), CreateSeries(Resources.Strings.bqy(), Resources.Strings.bqZ(), CachedDelegates.ScaleAG46Func ?? (CachedDelegates.ScaleAG46Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAG46)), Resources.Strings.bsQ()), CreateBaseSymbol(2.8, 90d), CreateOutlineSymbol(4.2, 200d), CreateCrossSymbol(8.8, 560d), CreateBarSymbol(3.2, 180d), CreateDiamondSymbol(0.2, 20d)}, ref context);
            // This entry exposes only bRd and has no square, cross or bar symbol. Its diamond
            // (0.2, 12) is smaller than the one in the BuildBody entry (0.2, 20).
            AddGroupedEntry(Resources.Strings.bsq(), Resources.Strings.bsR(), Resources.Strings.bsr(), true, new string[]{Resources.Strings.bRd()}, BuildFront3, new ColumnFormula[]{CreateSeries(Resources.Strings.bqx(), Resources.Strings.bqY(), CachedDelegates.ScaleAG1Func ?? (CachedDelegates.ScaleAG1Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAG1)), Resources.Strings.bCI()), CreateSeries(Resources.Strings.bqy(), Resources.Strings.bqZ(), CachedDelegates.ScaleAH36Func ?? (CachedDelegates.ScaleAH36Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAH36)), Resources.Strings.bqz()), CreateSeries(Resources.Strings.bAw(), Resources.Strings.bCd(), CachedDelegates.ScaleAH28Func ?? (CachedDelegates.ScaleAH28Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAH28)), Resources.Strings.q()), CreateSeries(Resources.Strings.bBK(), Resources.Strings.bsS(), CachedDelegates.ScaleAI12Func ?? (CachedDelegates.ScaleAI12Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAI12)), Resources.Strings.q()), CreateBaseSymbol(2.6, 70d), CreateOutlineSymbol(4d, 150d), CreateDiamondSymbol(0.2, 12d)}, ref context);
            // The bAw/bCd series opens the BuildRearSection, BuildRearSectionCompact and
            // BuildTrunk entries, each with a different scale delegate. So one key maps to a
            // different formula depending on the entry.
            AddGroupedEntry(Resources.Strings.bss(), Resources.Strings.bsT(), Resources.Strings.bst(), true, sizeKeys, BuildRearSection, new ColumnFormula[]{CreateSquareSymbol(1.4, 100d), CreateSeries(Resources.Strings.bAw(), Resources.Strings.bCd(), CachedDelegates.ScaleAI32Func ?? (CachedDelegates.ScaleAI32Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAI32)), Resources.Strings.q()), CreateSeries(Resources.Strings.bgp(), Resources.Strings.bsU(), CachedDelegates.ScaleAJ16Func ?? (CachedDelegates.ScaleAJ16Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAJ16)), Resources.Strings.q()), CreateSeries(Resources.Strings.bsu(), Resources.Strings.bsV(), CachedDelegates.ScaleAJ2Func ?? (CachedDelegates.ScaleAJ2Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAJ2)), Resources.Strings.q()), CreateSeries(Resources.Strings.bRm(), Resources.Strings.bsJ(), CachedDelegates.ScaleAK06Func ?? (CachedDelegates.ScaleAK06Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAK06)), Resources.Strings.q()), CreateBaseSymbol(2.4, 70d), CreateOutlineSymbol(3.6, 130d), CreateCrossSymbol(7d, 320d), CreateBarSymbol(2.4, 110d), CreateDiamondSymbol(0.15, 12d)}, ref context);
            AddGroupedEntry(Resources.Strings.bsv(), Resources.Strings.bsW(), Resources.Strings.bsw(), true, sizeKeys, BuildRearSectionCompact, new ColumnFormula[]{CreateSquareSymbol(1.2, 80d), CreateSeries(Resources.Strings.bAw(), Resources.Strings.bCd(), CachedDelegates.ScaleAK26Func ?? (CachedDelegates.ScaleAK26Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAK26)), Resources.Strings.q()), CreateSeries(Resources.Strings.bgp(), Resources.Strings.bsU(), CachedDelegates.ScaleAL09Func ?? (CachedDelegates.ScaleAL09Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAL09)), Resources.Strings.q()), CreateSeries(Resources.Strings.bRm(), Resources.Strings.bsJ(), CachedDelegates.ScaleAL06Func ?? (CachedDelegates.ScaleAL06Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAL06)), Resources.Strings.q()), CreateSeries(Resources.Strings.bRN(), Resources.Strings.bsj(), CachedDelegates.ScaleAM17Func ?? (CachedDelegates.ScaleAM17Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAM17)), Resources.Strings.bsX()), CreateBaseSymbol(2.2, 60d), CreateOutlineSymbol(3.2, 110d), CreateCrossSymbol(6d, 260d), CreateBarSymbol(2.2, 90d), CreateDiamondSymbol(0.12, 8d)}, ref context);
            AddGroupedEntry(Resources.Strings.bsx(), Resources.Strings.bsY(), Resources.Strings.bsy(), true, sizeKeys, BuildCabin2, new ColumnFormula[]{CreateSquareSymbol(1.4, 110d), CreateSeries(Resources.Strings.bRl(), Resources.Strings.bsI(), CachedDelegates.ScaleAM28Func ?? (CachedDelegates.ScaleAM28Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAM28)), Resources.Strings.q()), CreateSeries(Resources.Strings.bRM(), Resources.Strings.bsi(), CachedDelegates.ScaleAN1Func ?? (CachedDelegates.ScaleAN1Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAN1)), Resources.Strings.q()), CreateSeries(Resources.Strings.bsZ(), Resources.Strings.bsz(), CachedDelegates.ScaleAN28Func ?? (CachedDelegates.ScaleAN28Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAN28)), Resources.Strings.q()), CreateSeries(Resources.Strings.bTA(), Resources.Strings.bTa(), CachedDelegates.ScaleAO16Func ?? (CachedDelegates.ScaleAO16Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAO16)), Resources.Strings.q()), CreateBaseSymbol(2.4, 80d), CreateOutlineSymbol(3.8, 150d), CreateCrossSymbol(9.4, 400d), CreateBarSymbol(2.8, 130d), CreateDiamondSymbol(0.15, 12d)}, ref context);
            AddGroupedEntry(Resources.Strings.bTB(), Resources.Strings.bTb(), Resources.Strings.bTC(), true, sizeKeys, BuildTrunk, new ColumnFormula[]{CreateSquareSymbol(1.4, 100d), CreateSeries(Resources.Strings.bAw(), Resources.Strings.bCd(), CachedDelegates.ScaleAO3Func ?? (CachedDelegates.ScaleAO3Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAO3)), Resources.Strings.q()), CreateSeries(Resources.Strings.bgp(), Resources.Strings.bsU(), CachedDelegates.ScaleAP12Func ?? (CachedDelegates.ScaleAP12Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAP12)), Resources.Strings.q()), CreateSeries(Resources.Strings.bTc(), Resources.Strings.bTD(), CachedDelegates.ScaleAP16Func ?? (CachedDelegates.ScaleAP16Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAP16)), Resources.Strings.q()), CreateSeries(Resources.Strings.bTd(), Resources.Strings.bTE(), CachedDelegates.ScaleAQ18Func ?? (CachedDelegates.ScaleAQ18Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAQ18)), Resources.Strings.q()), CreateSeries(Resources.Strings.bRm(), Resources.Strings.bsJ(), CachedDelegates.ScaleAQ05Func ?? (CachedDelegates.ScaleAQ05Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAQ05)), Resources.Strings.q()), CreateBaseSymbol(2.4, 70d), CreateOutlineSymbol(3.6, 130d), CreateCrossSymbol(8d, 360d), CreateBarSymbol(2.4, 110d), CreateDiamondSymbol(0.15, 12d)}, ref context);
            // This is one of only two entries registered with the flag set to false; the other is
            // the next call. Its option keys bRd and bTG each have a matching series here. Its
            // list holds series only, as does the BuildCanopy entry.
            AddGroupedEntry(Resources.Strings.bTe(), Resources.Strings.bTF(), Resources.Strings.bTf(), false, new string[]{Resources.Strings.bRd(), Resources.Strings.bTG()}, BuildHeader, new ColumnFormula[]{CreateSeries(Resources.Strings.bAw(), Resources.Strings.biF(), CachedDelegates.ScaleAR12Func ?? (CachedDelegates.ScaleAR12Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAR12)), Resources.Strings.q()), CreateSeries(Resources.Strings.bRd(), Resources.Strings.bRE(), CachedDelegates.ScaleAR8Func ?? (CachedDelegates.ScaleAR8Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAR8)), Resources.Strings.q()), CreateSeries(Resources.Strings.bTG(), Resources.Strings.bTg(), CachedDelegates.ScaleAS10Func ?? (CachedDelegates.ScaleAS10Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAS10)), Resources.Strings.bRC())}, ref context);
            // The flag is false here, as in the BuildHeader entry. The option keys bTi and bTJ
            // have matching series here, but bRd, the third option key, has no series in this
            // entry. The first series ends with bCI instead of q.
            AddGroupedEntry(Resources.Strings.bTH(), Resources.Strings.bTh(), Resources.Strings.bTI(), false, new string[]{Resources.Strings.bTi(), Resources.Strings.bTJ(), Resources.Strings.bRd()}, BuildFooter, new ColumnFormula[]{CreateSeries(Resources.Strings.bTj(), Resources.Strings.bTK(), CachedDelegates.ScaleAs24Func ?? (CachedDelegates.ScaleAs24Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAs24)), Resources.Strings.bCI()), CreateSeries(Resources.Strings.bTk(), Resources.Strings.bTL(), CachedDelegates.ScaleAT26Func ?? (CachedDelegates.ScaleAT26Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAT26)), Resources.Strings.q()), CreateSeries(Resources.Strings.bTl(), Resources.Strings.bTM(), CachedDelegates.ScaleAT18Func ?? (CachedDelegates.ScaleAT18Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAT18)), Resources.Strings.q()), CreateSeries(Resources.Strings.bTi(), Resources.Strings.bTm(), CachedDelegates.ScaleAU15Func ?? (CachedDelegates.ScaleAU15Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAU15)), Resources.Strings.bTN()), CreateSeries(Resources.Strings.bTn(), Resources.Strings.bTO(), CachedDelegates.ScaleAU12Func ?? (CachedDelegates.ScaleAU12Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAU12)), Resources.Strings.q()), CreateSeries(Resources.Strings.bTJ(), Resources.Strings.bTo(), CachedDelegates.ScaleAV5Func ?? (CachedDelegates.ScaleAV5Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAV5)), Resources.Strings.bRC()), CreateSeries(Resources.Strings.bTP(), Resources.Strings.bTp(), CachedDelegates.ScaleAV24Func ?? (CachedDelegates.ScaleAV24Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAV24)), Resources.Strings.q()), CreateBaseSymbol(2.8, 90d), CreateOutlineSymbol(4.2, 200d), CreateBarSymbol(3.4, 220d), CreateDiamondSymbol(0.2, 20d)}, ref context);
            // BuildBodyOutline has the largest cross symbol (13.2, 600) after the BuildEmblemGroup
            // entry.
            AddGroupedEntry(Resources.Strings.bTQ(), Resources.Strings.bTq(), Resources.Strings.bTR(), true, sizeKeys, BuildBodyOutline, new ColumnFormula[]{CreateSquareSymbol(1.5, 110d), CreateSeries(Resources.Strings.bAw(), Resources.Strings.bTr(), CachedDelegates.ScaleAW26Func ?? (CachedDelegates.ScaleAW26Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAW26)), Resources.Strings.q()), CreateSeries(Resources.Strings.bTS(), Resources.Strings.bTs(), CachedDelegates.ScaleAW12Func ?? (CachedDelegates.ScaleAW12Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAW12)), Resources.Strings.q()), CreateSeries(Resources.Strings.bTJ(), Resources.Strings.bTo(), CachedDelegates.ScaleAX5Func ?? (CachedDelegates.ScaleAX5Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAX5)), Resources.Strings.bRC()), CreateSeries(Resources.Strings.bRA(), Resources.Strings.bRa(), CachedDelegates.ScaleAX21Func ?? (CachedDelegates.ScaleAX21Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAX21)), Resources.Strings.q()), CreateSeries(Resources.Strings.bRm(), Resources.Strings.bsJ(), CachedDelegates.ScaleAY06Func ?? (CachedDelegates.ScaleAY06Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAY06)), Resources.Strings.q()), CreateSeries(Resources.Strings.bRN(), Resources.Strings.bsj(), CachedDelegates.ScaleAY19Func ?? (CachedDelegates.ScaleAY19Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAY19)), Resources.Strings.bsK()), CreateBaseSymbol(2.6, 70d), CreateOutlineSymbol(4d, 150d), CreateCrossSymbol(13.2, 600d), CreateBarSymbol(2.6, 130d), CreateDiamondSymbol(0.2, 18d)}, ref context);
            // This entry exposes the shared size keys but has no square symbol. Like the
            // BuildFront3, BuildFooter, BuildCanopy and BuildFrontScroll entries, its first series
            // ends with bCI rather than q.
            AddGroupedEntry(Resources.Strings.bTT(), Resources.Strings.bTt(), Resources.Strings.bTU(), true, sizeKeys, BuildWheelSet, new ColumnFormula[]{CreateSeries(Resources.Strings.bTu(), Resources.Strings.bTV(), CachedDelegates.ScaleAZ12Func ?? (CachedDelegates.ScaleAZ12Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAZ12)), Resources.Strings.bCI()), CreateSeries(Resources.Strings.bTv(), Resources.Strings.bTW(), CachedDelegates.ScaleAZ4Func ?? (CachedDelegates.ScaleAZ4Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleAZ4)), Resources.Strings.q()), CreateSeries(Resources.Strings.bTw(), Resources.Strings.bTX(), CachedDelegates.ScaleBA14Func ?? (CachedDelegates.ScaleBA14Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleBA14)), Resources.Strings.q()), CreateSeries(Resources.Strings.bTx(), Resources.Strings.bTY(), CachedDelegates.ScaleBa1Func ?? (CachedDelegates.ScaleBa1Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleBa1)), Resources.Strings.q()), CreateSeries(Resources.Strings.bTy(), Resources.Strings.bTZ(), CachedDelegates.ScaleBB22Func ?? (CachedDelegates.ScaleBB22Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleBB22)), Resources.Strings.q()), CreateBaseSymbol(2.4, 80d), CreateOutlineSymbol(3.8, 150d), CreateCrossSymbol(9.8, 460d), CreateBarSymbol(4.4, 200d), CreateDiamondSymbol(0.2, 18d)}, ref context);
            // This entry exposes only btB, which is also the key of its last series. Like the
            // BuildHeader entry, its formula list holds series alone, with no symbol factories.
            AddGroupedEntry(Resources.Strings.bTz(), Resources.Strings.btA(), Resources.Strings.bta(), true, new string[]{Resources.Strings.btB()}, BuildCanopy, new ColumnFormula[]{CreateSeries(Resources.Strings.bTu(), Resources.Strings.bTV(), CachedDelegates.ScaleBb1Func ?? (CachedDelegates.ScaleBb1Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleBb1)), Resources.Strings.bCI()), CreateSeries(Resources.Strings.btb(), Resources.Strings.btC(), CachedDelegates.ScaleBC36Func ?? (CachedDelegates.ScaleBC36Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleBC36)), Resources.Strings.q()), CreateSeries(Resources.Strings.btc(), Resources.Strings.btD(), CachedDelegates.ScaleBc3Func ?? (CachedDelegates.ScaleBc3Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleBc3)), Resources.Strings.q()), CreateSeries(Resources.Strings.btB(), Resources.Strings.btd(), CachedDelegates.ScaleBD09Func ?? (CachedDelegates.ScaleBD09Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleBD09)), Resources.Strings.q())}, ref context);
            AddGroupedEntry(Resources.Strings.btE(), Resources.Strings.bte(), Resources.Strings.btF(), true, sizeKeys, BuildBaseCompound, new ColumnFormula[]{CreateSquareSymbol(2.4, 120d), CreateSeries(Resources.Strings.btf(), Resources.Strings.btG(), CachedDelegates.ScaleBd18Func ?? (CachedDelegates.ScaleBd18Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleBd18)), Resources.Strings.q()), CreateSeries(Resources.Strings.bgp(), Resources.Strings.bsU(), CachedDelegates.ScaleBE14Func ?? (CachedDelegates.ScaleBE14Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleBE14)), Resources.Strings.q()), CreateBaseSymbol(2.4, 70d), CreateOutlineSymbol(3.6, 140d), CreateCrossSymbol(8d, 400d), CreateBarSymbol(2.6, 130d), CreateDiamondSymbol(0.15, 14d)}, ref context);
            // The cross symbol here (22, 900) is larger than in any other entry.
            AddGroupedEntry(Resources.Strings.btg(), Resources.Strings.btH(), Resources.Strings.bth(), true, sizeKeys, BuildEmblemGroup, new ColumnFormula[]{CreateSquareSymbol(1.6, 110d), CreateSeries(Resources.Strings.btI(), Resources.Strings.bti(), CachedDelegates.ScaleBe22Func ?? (CachedDelegates.ScaleBe22Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleBe22)), Resources.Strings.q()), CreateSeries(Resources.Strings.btJ(), Resources.Strings.btj(), CachedDelegates.ScaleBF24Func ?? (CachedDelegates.ScaleBF24Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleBF24)), Resources.Strings.q()), CreateSeries(Resources.Strings.btK(), Resources.Strings.btk(), CachedDelegates.ScaleBf8Func ?? (CachedDelegates.ScaleBf8Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleBf8)), Resources.Strings.q()), CreateSeries(Resources.Strings.btL(), Resources.Strings.btl(), CachedDelegates.ScaleBG16Func ?? (CachedDelegates.ScaleBG16Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleBG16)), Resources.Strings.q()), CreateSeries(Resources.Strings.btM(), Resources.Strings.btm(), CachedDelegates.ScaleBg1Func ?? (CachedDelegates.ScaleBg1Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleBg1)), Resources.Strings.q()), CreateSeries(Resources.Strings.bsk(), Resources.Strings.bsL(), CachedDelegates.ScaleBH2Func ?? (CachedDelegates.ScaleBH2Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleBH2)), Resources.Strings.q()), CreateBaseSymbol(2.4, 70d), CreateOutlineSymbol(3.6, 140d), CreateCrossSymbol(22d, 900d), CreateBarSymbol(2.4, 120d), CreateDiamondSymbol(0.15, 14d)}, ref context);
            AddGroupedEntry(Resources.Strings.btN(), Resources.Strings.btn(), Resources.Strings.btO(), true, sizeKeys, BuildFrontScroll, new ColumnFormula[]{CreateSeries(Resources.Strings.bto(), Resources.Strings.btP(), CachedDelegates.ScaleBh24Func ?? (CachedDelegates.ScaleBh24Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleBh24)), Resources.Strings.bCI()), CreateSeries(Resources.Strings.btp(), Resources.Strings.btQ(), CachedDelegates.ScaleBI36Func ?? (CachedDelegates.ScaleBI36Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleBI36)), Resources.Strings.q()), CreateSeries(Resources.Strings.btq(), Resources.Strings.btR(), CachedDelegates.ScaleBi14Func ?? (CachedDelegates.ScaleBi14Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleBi14)), Resources.Strings.q()), CreateSeries(Resources.Strings.btr(), Resources.Strings.btS(), CachedDelegates.ScaleBJ16Func ?? (CachedDelegates.ScaleBJ16Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleBJ16)), Resources.Strings.q()), CreateBaseSymbol(2.2, 70d), CreateOutlineSymbol(3.2, 120d), CreateCrossSymbol(7d, 330d), CreateBarSymbol(3.8, 160d), CreateDiamondSymbol(0.15, 12d)}, ref context);
            // The bgp/bsU series also appears in the BuildRearSection, BuildRearSectionCompact,
            // BuildTrunk and BuildBaseCompound entries, each time with its own scale delegate.
            AddGroupedEntry(Resources.Strings.bts(), Resources.Strings.btT(), Resources.Strings.btt(), true, sizeKeys, BuildBackScroll, new ColumnFormula[]{CreateSquareSymbol(2.2, 130d), CreateSeries(Resources.Strings.btU(), Resources.Strings.btu(), CachedDelegates.ScaleBj18Func ?? (CachedDelegates.ScaleBj18Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleBj18)), Resources.Strings.q()), CreateSeries(Resources.Strings.bgp(), Resources.Strings.bsU(), CachedDelegates.ScaleBK13Func ?? (CachedDelegates.ScaleBK13Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleBK13)), Resources.Strings.q()), CreateSeries(Resources.Strings.btV(), Resources.Strings.btv(), CachedDelegates.ScaleBk16Func ?? (CachedDelegates.ScaleBk16Func = new System.Func<double, double>(CachedDelegates.Instance.ScaleBk16)), Resources.Strings.q()), CreateBaseSymbol(2.4, 70d), CreateOutlineSymbol(3.6, 140d), CreateCrossSymbol(8.4, 420d), CreateBarSymbol(2.6, 130d), CreateDiamondSymbol(0.15, 14d)}, ref context);
        }
        /// <summary>
        /// Returns one named dimension for the current context. The entry's own formula is used
        /// when it applies; otherwise the context's variable is returned.
        /// </summary>
        private static double ResolveDimension(EvaluationContext context, string key)
        {
            // When no item matches context.Name, type is null and the null-conditional call makes
            // formula null. The fallback therefore covers both a missing item and a missing
            // formula.
            ComponentType type = FindItemByName(context.Name);
            ColumnFormula formula = type?.FindById(key);
            if (formula == null)
            {
                return context.GetVariable(key);
            }
            // A formula alone is not enough: the key must also be in the list that the item's
            // DefaultOptionsProvider builds for this context. The provider is invoked on each
            // call, so its answer can differ between two contexts that share a name.
            if (!System.Linq.Enumerable.Contains<string>((System.Collections.Generic.IEnumerable<string>)type.DefaultOptionsProvider.Invoke(context), key))
            {
                return context.GetVariable(key);
            }
            // Only this branch passes its value through RoundToTenth. The two GetVariable branches
            // return the variable exactly as the context holds it.
            return RoundToTenth(formula.Transform.Invoke(context.Value));
        }
        /// <summary>
        /// Adds the lane annotations with the given title and color, then four fixed annotations
        /// whose last arguments are 40, 40, 70 and 30. Callers that omit title or color get the
        /// literal defaults in the signature.
        /// </summary>
        private static void DrawPumpFrame(ChartSettings chart, string title = "Corpo da bomba (ferro fundido)", string color = "#3D6E9E")
        {
            AddLaneAnnotations(chart, title, color);
            AddAnnotation(chart, Resources.Strings.bRh(), Resources.Strings.brh(), Resources.Strings.brI(), 40);
            AddAnnotation(chart, Resources.Strings.bri(), Resources.Strings.brJ(), Resources.Strings.brj(), 40);
            AddAnnotation(chart, Resources.Strings.tK(), Resources.Strings.btW(), Resources.Strings.bpA(), 70);
            AddAnnotation(chart, Resources.Strings.btw(), Resources.Strings.btX(), Resources.Strings.btx(), 30);
        }
        /// <summary>
        /// Draws a main segment and a flange segment end to end along direction from origin. It
        /// also adds a void segment spanning almost the full length, then a marker series at the
        /// far end. heavyFlange switches only the DrawBarbSymbol coefficients and the id suffix,
        /// label suffix and style of the flange piece.
        /// </summary>
        private static void DrawBodyWithFlanges(ChartSettings chart, EvaluationContext context, string id, string label, string seriesName, string seriesLabel, bool filled, Vector3 direction, Vector3 origin, global::Geometry.Quantity start, global::Geometry.Quantity end, bool heavyFlange)
        {
            // BarbState starts from default, and only IsFilled and Context are set. Each
            // DrawBarbSymbol call below receives it by ref, so all the calls share this one state
            // in the order they run.
            BarbState state = default;
            state.IsFilled = filled;
            state.Context = context;
            // Filled bodies take their outer size from BuildRange and hollow ones from
            // BuildAmount. The value is used only for the void segment below.
            global::Geometry.Quantity outerSize = state.IsFilled ? BuildRange(state.Context) : BuildAmount(state.Context);
            SeriesConfig series;
            if (heavyFlange)
            {
                // flangeLength is computed once and used by both segments. The main segment ends
                // 0.5 past the flange's start, so the two overlap. Example: start 0, end 100 and
                // flangeLength 10 give a main segment from 0 to 90.5 and a flange from 90 to 100.
                global::Geometry.Quantity flangeLength = DrawBarbSymbol(0.5, 8d, ref state);
                AddSegmentedPart(chart, id, label, Resources.Strings.bai(), direction, origin, start, end - flangeLength + (global::Geometry.Quantity)0.5, DrawBarbSymbol(1.35, 14d, ref state));
                // In the heavy branch the flange gets its own style, tO, and the suffixes bjc for
                // the id and bnj for the label.
                AddSegmentedPart(chart, id + Resources.Strings.bjc(), label + Resources.Strings.bnj(), Resources.Strings.tO(), direction, origin, end - flangeLength, end, DrawBarbSymbol(1.12, 6d, ref state));
            }
            else
            {
                // The light branch uses a much smaller first coefficient for the flange length
                // (0.12 against 0.5). Its flange keeps the main style bai but uses a larger size
                // factor (1.9, 40) than the main segment (1.25, 12).
                global::Geometry.Quantity flangeLength = DrawBarbSymbol(0.12, 8d, ref state);
                AddSegmentedPart(chart, id, label, Resources.Strings.bai(), direction, origin, start, end - flangeLength + (global::Geometry.Quantity)0.5, DrawBarbSymbol(1.25, 12d, ref state));
                AddSegmentedPart(chart, id + Resources.Strings.bJW(), label + Resources.Strings.btY(), Resources.Strings.bai(), direction, origin, end - flangeLength, end, DrawBarbSymbol(1.9, 40d, ref state));
            }
            // The void part starts 1 unit after start and ends 0.01 beyond end, with outerSize as
            // its size. IsVoid is set on the part that AddSegmentedPart returns.
            AddSegmentedPart(chart, id + Resources.Strings.bdR(), label + Resources.Strings.brp(), Resources.Strings.q(), direction, origin, start + (global::Geometry.Quantity)1d, end + (global::Geometry.Quantity)0.01, outerSize).IsVoid = true;
            // The marker sits at origin + direction × end.Value, the far end of the flange.
            // Example: origin (0, 0, 5), direction (0, 0, −1) and end 20 place it at (0, 0, −15).
            series = CreateMarker(seriesName, seriesLabel, origin + direction * end.Value, direction, end);
            series.IsFilled = state.IsFilled;
            // The caption gets the same bam suffix that CreateTextAnnotation adds to parts with a
            // nonzero offset.
            series.Caption += Resources.Strings.bam();
            chart.Series.Add(series);
        }
        /// <summary>
        /// Builds a body that runs downward from elevation. It adds a segment lengthSize long
        /// starting at startLevel, a ring along it, and three end pieces that narrow step by step.
        /// It then places parts beside the axis at fractions of the length, plus two supports that
        /// reach down to floorLevel.
        /// </summary>
        private static void DrawBaseplate(ChartSettings chart, EvaluationContext context, double elevation, global::Geometry.Quantity centerLevel, double depthOffset, global::Geometry.Quantity startLevel, global::Geometry.Quantity floorLevel)
        {
            // diameter and length are doubles used for radii and offsets. diameterSize and
            // lengthSize are Quantities used for extents and sizes, so each key is read in both
            // forms.
            double diameter = ResolveDimension(context, Resources.Strings.bRc());
            double length = ResolveDimension(context, Resources.Strings.bRd());
            global::Geometry.Quantity diameterSize = ResolveMeasure(context, Resources.Strings.bRc());
            global::Geometry.Quantity lengthSize = ResolveMeasure(context, Resources.Strings.bRd());
            // Negating UpAxis makes every segment here run downward from origin, so a larger level
            // lies lower.
            Vector3 direction = UpAxis * -1d;
            Vector3 origin = new Vector3(0d, 0d, elevation);
            AddSegmentedPart(chart, Resources.Strings.brZ(), Resources.Strings.bty(), Resources.Strings.brZ(), direction, origin, startLevel, startLevel + lengthSize, diameterSize);
            // The ring stops short of both ends of the body. It starts ScaledOffset(context, 0.06,
            // 6) past startLevel, ends ScaledOffset(context, 0.02, 2) before the body end, and is
            // 5% of the diameter thick. Its radius is half the diameter, rounded.
            AddCircleRing(chart, Resources.Strings.bRg(), Resources.Strings.bRH(), Resources.Strings.bRh(), direction, origin, RoundToTenth(0.5 * diameter), startLevel + ScaledOffset(context, 0.06, 6d), startLevel + lengthSize - ScaledOffset(context, 0.02, 2d), diameterSize * (global::Geometry.Quantity)0.05, 12, 15d);
            // Each of the three end pieces starts 0.5 before the previous one ends, and each is
            // narrower: 0.98, 0.88 and 0.55 of the diameter. For a diameter of 40 the widths are
            // 39.2, 35.2 and 22. The last piece then runs from 5.9 to 7.2 past the body end (0.16
            // × 40 − 0.5 to 0.18 × 40).
            AddSegmentedPart(chart, Resources.Strings.bSB(), Resources.Strings.btZ(), Resources.Strings.brZ(), direction, origin, startLevel + lengthSize - (global::Geometry.Quantity)0.5, startLevel + lengthSize + ScaledOffset(context, 0.04, 3d), diameterSize * (global::Geometry.Quantity)0.98);
            AddSegmentedPart(chart, Resources.Strings.bri(), Resources.Strings.bSC(), Resources.Strings.bri(), direction, origin, startLevel + lengthSize + ScaledOffset(context, 0.04, 3d) - (global::Geometry.Quantity)0.5, startLevel + lengthSize + diameterSize * (global::Geometry.Quantity)0.16, diameterSize * (global::Geometry.Quantity)0.88);
            AddSegmentedPart(chart, Resources.Strings.bSc(), Resources.Strings.bSD(), Resources.Strings.bri(), direction, origin, startLevel + lengthSize + diameterSize * (global::Geometry.Quantity)0.16 - (global::Geometry.Quantity)0.5, startLevel + lengthSize + diameterSize * (global::Geometry.Quantity)0.18, diameterSize * (global::Geometry.Quantity)0.55);
            // Parts beside the axis are placed at −(depthOffset + fraction × length), a plain
            // double rather than a Quantity. With depthOffset 10 and length 100 this part sits at
            // −55.
            AddSizedPart(chart, Resources.Strings.bSA(), Resources.Strings.bSa(), Resources.Strings.brZ(), centerLevel + diameterSize * (global::Geometry.Quantity)0.45, centerLevel + diameterSize * (global::Geometry.Quantity)0.66, diameterSize * (global::Geometry.Quantity)0.42, diameterSize * (global::Geometry.Quantity)0.38, -(depthOffset + 0.45 * length), 0d);
            // The second offset is half the diameter plus half of 0.02 × Value + 1.5, which
            // repeats the coefficients given to ScaledOffset for this part's thickness. Example:
            // diameter 40 and Value 25 give 20 + 1 = 21, negated to −21.
            AddSizedPart(chart, Resources.Strings.bRI(), Resources.Strings.bRi(), Resources.Strings.tO(), centerLevel - diameterSize * (global::Geometry.Quantity)0.1, centerLevel + diameterSize * (global::Geometry.Quantity)0.1, diameterSize * (global::Geometry.Quantity)0.32, ScaledOffset(context, 0.02, 1.5), -(depthOffset + 0.62 * length), -RoundToTenth(0.5 * diameter + 0.5 * (0.02 * context.Value + 1.5)));
            // index is incremented before use, so the two supports get the suffixes 1 and 2.
            int index = 0;
            foreach (double fraction in new double[]{0.18, 0.82})
            {
                index++;
                // Each support runs from 0.5 below floorLevel up to 0.3 of the diameter below
                // centerLevel. With depthOffset 10 and length 100, the fractions 0.18 and 0.82
                // give offsets of −28 and −92.
                AddSizedPart(chart, Resources.Strings.btz() + index.ToString(), Resources.Strings.bUA() + index.ToString(), Resources.Strings.brZ(), floorLevel - (global::Geometry.Quantity)0.5, centerLevel - diameterSize * (global::Geometry.Quantity)0.3, diameterSize * (global::Geometry.Quantity)0.16, diameterSize * (global::Geometry.Quantity)0.82, -(depthOffset + fraction * length), 0d);
            }
        }
        /// <summary>
        /// Lays out the same kinds of parts along ForwardVector from start, reusing most of
        /// DrawBaseplate's ids. The axial pieces use AddPlaneItem instead of directional segments,
        /// and the side parts sit at fractions of lengthSize along the axis.
        /// </summary>
        private static void DrawBaseFrame(ChartSettings chart, EvaluationContext context, global::Geometry.Quantity start)
        {
            double diameter = ResolveDimension(context, Resources.Strings.bRc());
            global::Geometry.Quantity diameterSize = ResolveMeasure(context, Resources.Strings.bRc());
            global::Geometry.Quantity lengthSize = ResolveMeasure(context, Resources.Strings.bRd());
            // The body begins ScaledOffset(context, 0.06, 4) after start. That gap is taken by a
            // collar 1.06 times the diameter, which starts 0.5 before start and so overlaps what
            // lies ahead of it.
            global::Geometry.Quantity bodyStart = start + ScaledOffset(context, 0.06, 4d);
            global::Geometry.Quantity bodyEnd = start + lengthSize;
            AddPlaneItem(chart, Resources.Strings.brY(), Resources.Strings.bry(), Resources.Strings.brZ(), ForwardVector, start - (global::Geometry.Quantity)0.5, bodyStart, diameterSize * (global::Geometry.Quantity)1.06, null);
            AddPlaneItem(chart, Resources.Strings.brZ(), Resources.Strings.bty(), Resources.Strings.brZ(), ForwardVector, bodyStart - (global::Geometry.Quantity)0.5, bodyEnd, diameterSize, null);
            // This ring starts ScaledOffset(context, 0.04, 4) past bodyStart, not the (0.06, 6)
            // used in DrawBaseplate. It is placed from the shared Origin rather than from an
            // elevation.
            AddCircleRing(chart, Resources.Strings.bRg(), Resources.Strings.bRH(), Resources.Strings.bRh(), ForwardVector, Origin, RoundToTenth(0.5 * diameter), bodyStart + ScaledOffset(context, 0.04, 4d), bodyEnd - ScaledOffset(context, 0.02, 2d), diameterSize * (global::Geometry.Quantity)0.05, 12, 15d);
            // This part spans 0.55 to 0.8 of the length and is pushed sideways by RoundToTenth(0.5
            // × diameter + 0.17 × diameter). For a diameter of 40 that offset is 26.8.
            AddSizedPart(chart, Resources.Strings.bSA(), Resources.Strings.bSa(), Resources.Strings.brZ(), start + lengthSize * (global::Geometry.Quantity)0.55, start + lengthSize * (global::Geometry.Quantity)0.8, diameterSize * (global::Geometry.Quantity)0.38, diameterSize * (global::Geometry.Quantity)0.42, 0d, RoundToTenth(0.5 * diameter + 0.17 * diameter));
            // The sideways offset repeats DrawBaseplate's formula, negated: half the diameter plus
            // half of 0.02 × Value + 1.5. Here it goes in the first offset instead of the second.
            AddSizedPart(chart, Resources.Strings.bRI(), Resources.Strings.bRi(), Resources.Strings.tO(), start + lengthSize * (global::Geometry.Quantity)0.3, start + lengthSize * (global::Geometry.Quantity)0.5, ScaledOffset(context, 0.02, 1.5), diameterSize * (global::Geometry.Quantity)0.3, -RoundToTenth(0.5 * diameter + 0.5 * (0.02 * context.Value + 1.5)), 0d);
            // The end pieces repeat DrawBaseplate's sequence after bodyEnd, each starting 0.5
            // before the previous one ends.
            AddPlaneItem(chart, Resources.Strings.bSB(), Resources.Strings.bSb(), Resources.Strings.brZ(), ForwardVector, bodyEnd - (global::Geometry.Quantity)0.5, bodyEnd + ScaledOffset(context, 0.04, 3d), diameterSize * (global::Geometry.Quantity)0.98, null);
            AddPlaneItem(chart, Resources.Strings.bri(), Resources.Strings.bSC(), Resources.Strings.bri(), ForwardVector, bodyEnd + ScaledOffset(context, 0.04, 3d) - (global::Geometry.Quantity)0.5, bodyEnd + diameterSize * (global::Geometry.Quantity)0.16, diameterSize * (global::Geometry.Quantity)0.88, null);
            AddPlaneItem(chart, Resources.Strings.bSc(), Resources.Strings.bSD(), Resources.Strings.bri(), ForwardVector, bodyEnd + diameterSize * (global::Geometry.Quantity)0.16 - (global::Geometry.Quantity)0.5, bodyEnd + diameterSize * (global::Geometry.Quantity)0.18, diameterSize * (global::Geometry.Quantity)0.55, null);
        }
        /// <summary>
        /// Adds a block sized by three of the shared size keys and centered at (centerX, centerY),
        /// then four void bolt parts near its corners.
        /// </summary>
        private static void DrawFlangeBolts(ChartSettings chart, EvaluationContext context, double centerX, double centerY = 0d)
        {
            // Width and depth are read twice. The Quantities size the block, and the rounded
            // doubles from ResolveDimension place the bolts.
            global::Geometry.Quantity width = ResolveMeasure(context, Resources.Strings.bsG());
            global::Geometry.Quantity depth = ResolveMeasure(context, Resources.Strings.bRe());
            global::Geometry.Quantity height = ResolveMeasure(context, Resources.Strings.bRf());
            double widthValue = ResolveDimension(context, Resources.Strings.bsG());
            double depthValue = ResolveDimension(context, Resources.Strings.bRe());
            AddSizedPart(chart, Resources.Strings.Bnh(), Resources.Strings.bUa(), Resources.Strings.tO(), (global::Geometry.Quantity)0d, height, width, depth, centerX, centerY);
            int index = 0;
            // The corners are visited in the order (−1,−1), (1,−1), (1,1), (−1,1), so bolt ids 1
            // to 4 follow that sequence.
            foreach (System.ValueTuple<int, int> corner in new System.ValueTuple<int, int>[]{new System.ValueTuple<int, int>(-1, -1), new System.ValueTuple<int, int>(1, -1), new System.ValueTuple<int, int>(1, 1), new System.ValueTuple<int, int>(-1, 1)})
            {
                int signX = corner.Item1;
                int signY = corner.Item2;
                index++;
                // Bolts sit 44% of the width and 36% of the depth away from the center. Example:
                // width 50, depth 30 and center (0, 0) give x = ±22 and y = ±10.8.
                Vector3 position = new Vector3(RoundToTenth(centerX + signX * 0.44 * widthValue), RoundToTenth(centerY + signY * 0.36 * depthValue), 0d);
                // Each bolt runs from −0.5 to height + 0.5, so it overshoots the block by 0.5 at
                // both ends. Its size is ScaledOffset(context, 0.1, 12).
                SectorConfig bolt = AddSegmentedPart(chart, Resources.Strings.bRz() + index.ToString(), Resources.Strings.brA() + index.ToString() + Resources.Strings.bez(), Resources.Strings.q(), ForwardVector, position, (global::Geometry.Quantity)(-0.5), height + (global::Geometry.Quantity)0.5, ScaledOffset(context, 0.1, 12d));
                bolt.IsVoid = true;
                // Kind is overwritten after creation with the q resource string.
                bolt.Kind = Resources.Strings.q();
            }
        }
        /// <summary>
        /// Wraps AddRange and appends bam to the label only when the part is offset from the axis.
        /// </summary>
        private static SectorConfig CreateTextAnnotation(ChartSettings chart, string id, string label, string style, global::Geometry.Quantity first, global::Geometry.Quantity second, global::Geometry.Quantity third, double offsetX, double offsetY)
        {
            // The test sums the absolute offsets against 1e-09. Tiny floating residues such as (0,
            // 1e-12) count as no offset, while (0, −0.5) counts as offset.
            return AddRange(chart, id, label + (System.Math.Abs(offsetX) + System.Math.Abs(offsetY) > 1e-09 ? Resources.Strings.bam() : Resources.Strings.q()), style, first, second, third, offsetX, offsetY);
        }
        /// <summary>
        /// Adds one downward segment from −0.5 to length + 0.5 along the negated UpAxis, 62% of the
        /// diameter wide. For a diameter of 40 the width is 24.8.
        /// </summary>
        private static void DrawShaft(ChartSettings chart, EvaluationContext context, double elevation, global::Geometry.Quantity length)
        {
            global::Geometry.Quantity diameterSize = ResolveMeasure(context, Resources.Strings.bRc());
            AddSegmentedPart(chart, Resources.Strings.bRO(), Resources.Strings.bUB(), Resources.Strings.bai(), UpAxis * -1d, new Vector3(0d, 0d, elevation), (global::Geometry.Quantity)(-0.5), length + (global::Geometry.Quantity)0.5, diameterSize * (global::Geometry.Quantity)0.62);
        }
    }
}
