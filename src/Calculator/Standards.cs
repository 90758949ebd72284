/*
 * Holds the fixed data the calculator reads: named constants, a catalog of priced items, numeric
 * lookup tables keyed by ascending thresholds or small integer keys, and a list of profile rows.
 * Everything is static and built once, when the class is first used. Static field initializers run
 * in textual order at that point, so every Resources.Strings call for the labels, catalog and
 * profiles runs then. Two nested classes carry the catalog and profile rows, and the plain number
 * tables are two-dimensional double arrays or a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Calculator
{
    internal static class Standards
    {
        public const string StandardCode = "ABNT NBR 17076:2024";
        public const string StandardStatusText = "confirmado NBR 17076:2024";

        public const double MaxSpanLength = 12000.0;
        public const double HighSafetyFactor = 3.8;

        public const double BaseFactorB = 4.5;

        /// <summary>
        /// Each constant is its own name even where the values match: HalfRatio, HalfRatioI and
        /// HalfRatioM are all 0.5, and NominalLengthH and NominalLengthP are both 30. Editing one
        /// leaves the others unchanged.
        /// </summary>
        public const double NominalLengthB = 70.0;
        public const double HalfRatio = 0.5;
        public const double SecondaryFactorC = 1.1;
        public const double BaseFactorD = 0.8;
        public const double MinimumCountD = 2.0;
        public const double LargeCountE = 4.0;
        public const double ReducedFactorE = 1.6;
        public const double ReferenceLoadF = 1000.0;

        public const double ModerateFactorF = 1.2;
        public const double FactorG = 0.6;
        public const double NearUnityFactorG = 0.95;
        public const double FactorH = 0.85;
        public const double NominalLengthH = 30.0;
        public const double HalfRatioI = 0.5;
        public const double NominalLengthI = 25.0;
        public const double AngleJ = 45.0;
        public const double FactorJ = 0.65;
        public const double RatioK = 0.12;
        public const double LimitK = 200.0;
        public const double FactorL = 1.2;
        public const double FactorLowerL = 0.6;
        public const double HalfRatioM = 0.5;
        public const double UnitCountM = 1.0;
        public const double FactorN = 3.5;
        public const double FactorLowerN = 1.5;
        public const double FactorO = 3.0;
        public const double FactorLowerO = 0.8;
        public const double FactorP = 0.3;
        public const double NominalLengthP = 30.0;
        public const double CountQ = 2.0;
        public const double FactorLowerQ = 1.5;
        public const string ConfigurationLabel = "2x100";
        public const string ContributionLabel = "contribuicao_A2";
        public const double RatioR = 0.1;
        public const double FactorLowerR = 0.3;
        public const double UnitCountS = 1.0;
        public const double SmallFactorS = 0.02;
        public const double RatioT = 0.1;
        public const double SmallRatio = 0.05;
        public const double ZeroU = 0.0;
        public const double SmallRatioU = 0.1;
        public const double RatioV = 0.1;
        public const double FactorLowerV = 4.5;
        public const double FactorW = 0.6;
        public const double CountW = 5.0;
        public const double FactorX = 7.5;

        /// <summary>
        /// These three labels are read from Resources.Strings during static initialization rather
        /// than written as constants, so they are fixed only once the class loads.
        /// </summary>
        public static readonly string PrimaryLabel = Resources.Strings.ajQ();
        public static readonly string SecondaryLabel = Resources.Strings.ajq();
        public static readonly string TertiaryLabel = Resources.Strings.ajR();

        /// <summary>
        /// Twenty-three rows, each ending with price, weight and limit. The unit argument is
        /// Resources.Strings.aHg() in all but four rows. readonly fixes only the array reference,
        /// so an element can still be replaced by index.
        /// </summary>
        public static readonly CatalogItem[] CatalogItems =
        {
            new CatalogItem(Resources.Strings.ajr(), Resources.Strings.ajS(), Resources.Strings.aHg(), 160, 1.0, 50),
            new CatalogItem(Resources.Strings.ajs(), Resources.Strings.ajT(), Resources.Strings.aHg(), 130, 1.0, 45),
            new CatalogItem(Resources.Strings.ajt(), Resources.Strings.ajU(), Resources.Strings.aHg(), 100, 1.0, 40),
            new CatalogItem(Resources.Strings.aju(), Resources.Strings.ajV(), Resources.Strings.aHg(), 100, 1.0, 30),
            new CatalogItem(Resources.Strings.ajv(), Resources.Strings.ajW(), Resources.Strings.aHg(), 240, 1.0, 30),
            new CatalogItem(Resources.Strings.ajw(), Resources.Strings.ajX(), Resources.Strings.aHg(), 360, 1.0, 30),
            new CatalogItem(Resources.Strings.ajx(), Resources.Strings.ajY(), Resources.Strings.aHg(), 80, 1.0, 30),
            new CatalogItem(Resources.Strings.ajy(), Resources.Strings.ajZ(), Resources.Strings.aHg(), 120, 1.0, 40),
            new CatalogItem(Resources.Strings.ajz(), Resources.Strings.aKA(), Resources.Strings.aHg(), 150, 1.0, 40),
            new CatalogItem(Resources.Strings.aKa(), Resources.Strings.aKB(), Resources.Strings.aHg(), 240, 1.0, 40),
            new CatalogItem(Resources.Strings.aKb(), Resources.Strings.aKC(), Resources.Strings.aHg(), 120, 1.0, 40),
            new CatalogItem(Resources.Strings.aKc(), Resources.Strings.aKD(), Resources.Strings.aHg(), 100, 1.0, 40),
            new CatalogItem(Resources.Strings.aKd(), Resources.Strings.aKE(), Resources.Strings.aHg(), 70, 0.3, 25),
            new CatalogItem(Resources.Strings.aKe(), Resources.Strings.aKF(), Resources.Strings.aHg(), 50, 0.2, 25),
            new CatalogItem(Resources.Strings.aKf(), Resources.Strings.aKG(), Resources.Strings.aHg(), 50, 0.2, 25),
            new CatalogItem(Resources.Strings.aKg(), Resources.Strings.aKH(), Resources.Strings.aHg(), 50, 0.2, 20),
            new CatalogItem(Resources.Strings.aKh(), Resources.Strings.aKI(), Resources.Strings.aHg(), 100, 0.3, 30),
            new CatalogItem(Resources.Strings.aKi(), Resources.Strings.aKJ(), Resources.Strings.aHg(), 6, 0.1, 6),
            new CatalogItem(Resources.Strings.aKj(), Resources.Strings.aKK(), Resources.Strings.aHH(), 25, 0.1, 25),
            new CatalogItem(Resources.Strings.aKk(), Resources.Strings.aKL(), Resources.Strings.aHh(), 2, 0.02, 1),
            new CatalogItem(Resources.Strings.aKl(), Resources.Strings.aKM(), Resources.Strings.aHg(), 25, 0.2, 20),
            new CatalogItem(Resources.Strings.aKm(), Resources.Strings.aKN(), Resources.Strings.aHI(), 25, 0.2, 20),
            new CatalogItem(Resources.Strings.aKn(), Resources.Strings.aKO(), Resources.Strings.zI(), 480, 4.0, 120),
        };

        /// <summary>
        /// Each row is {upper bound, factor}. Bounds ascend and factors fall from 1.0 to 0.50. The
        /// last finite bound, 12000, equals MaxSpanLength. The closing PositiveInfinity row puts
        /// every finite value at or below some bound, and it repeats the 0.50 factor of the 12000
        /// row.
        /// </summary>
        public static readonly double[,] LoadFactorTable =
        {
            { 1500, 1.0 },
            { 3000, 0.92 },
            { 4500, 0.83 },
            { 6000, 0.75 },
            { 7500, 0.67 },
            { 9000, 0.58 },
            { 12000, 0.50 },
            { double.PositiveInfinity, 0.50 },
        };

        /// <summary>
        /// Keys run 1 to 5, and every tuple component grows by 40 per key. For example, key 1 gives
        /// (94, 65, 57) and key 2 gives (134, 105, 97). Within a tuple the gaps stay at 29 and 8.
        /// Any other key is absent, so the dictionary indexer throws KeyNotFoundException for it.
        /// </summary>
        public static readonly Dictionary<int, Tuple<double, double, double>> GroupDimensionTable =
            new Dictionary<int, Tuple<double, double, double>>
        {
            { 1, Tuple.Create(94.0, 65.0, 57.0) },
            { 2, Tuple.Create(134.0, 105.0, 97.0) },
            { 3, Tuple.Create(174.0, 145.0, 137.0) },
            { 4, Tuple.Create(214.0, 185.0, 177.0) },
            { 5, Tuple.Create(254.0, 225.0, 217.0) },
        };

        /// <summary>
        /// Rows ascend by the first column: 6, 10, then PositiveInfinity as a catch-all. The second
        /// and third columns each rise by 0.3 per row and stay exactly 1.0 apart.
        /// </summary>
        public static readonly double[,] ClassFactorTable =
        {
            { 6.0, 1.2, 2.2 },
            { 10.0, 1.5, 2.5 },
            { double.PositiveInfinity, 1.8, 2.8 },
        };

        /// <summary>
        /// This table uses the same bounds as LoadFactorTable, and its third column (index 2) holds
        /// the same factors. The fourth column is that column shifted up one row: 0.92 at 1500
        /// matches the 3000 factor. The second column runs two rows behind: 1.00 at 4500 matches
        /// the 1500 factor. It stays at 0.75 from 9000 on.
        /// </summary>
        public static readonly double[,] MultiplierTable =
        {
            { 1500, 1.17, 1.00, 0.92 },
            { 3000, 1.08, 0.92, 0.83 },
            { 4500, 1.00, 0.83, 0.75 },
            { 6000, 0.92, 0.75, 0.67 },
            { 7500, 0.83, 0.67, 0.58 },
            { 9000, 0.75, 0.58, 0.50 },
            { 12000, 0.75, 0.50, 0.50 },
            { double.PositiveInfinity, 0.75, 0.50, 0.50 },
        };

        /// <summary>
        /// Pairs of {bound, rate}. Bounds ascend from 40 to 2400 while rates fall from 0.20 to
        /// 0.024. This table has no PositiveInfinity row; its last bound is 2400.
        /// </summary>
        public static readonly double[,] RateTable =
        {
            { 40, 0.20 },
            { 80, 0.14 },
            { 120, 0.12 },
            { 160, 0.10 },
            { 200, 0.09 },
            { 400, 0.065 },
            { 600, 0.053 },
            { 1200, 0.037 },
            { 1400, 0.032 },
            { 2400, 0.024 },
        };

        /// <summary>
        /// In every row DepthValue equals WidthValue minus twice HeightValue. For example, 600 -
        /// 2*35 = 530 and 2500 - 2*70 = 2360. Widths ascend from 600 to 3000.
        /// </summary>
        public static readonly ProfileEntry[] ProfileEntries =
        {
            new ProfileEntry(Resources.Strings.aKo(), 600, 35, 530),
            new ProfileEntry(Resources.Strings.aKP(), 800, 35, 730),
            new ProfileEntry(Resources.Strings.aKp(), 1000, 35, 930),
            new ProfileEntry(Resources.Strings.aKQ(), 1100, 45, 1010),
            new ProfileEntry(Resources.Strings.aKq(), 1200, 45, 1110),
            new ProfileEntry(Resources.Strings.aKR(), 1300, 45, 1210),
            new ProfileEntry(Resources.Strings.aKr(), 1500, 45, 1410),
            new ProfileEntry(Resources.Strings.aKS(), 1800, 55, 1690),
            new ProfileEntry(Resources.Strings.aKs(), 2000, 60, 1880),
            new ProfileEntry(Resources.Strings.aKT(), 2500, 70, 2360),
            new ProfileEntry(Resources.Strings.aKt(), 3000, 70, 2860),
        };

        /// <summary>
        /// An immutable row of catalog data. Private setters mean only the constructor assigns the
        /// six values, so the shared CatalogItems rows cannot be changed through their properties.
        /// </summary>
        public sealed class CatalogItem
        {
            public CatalogItem(
                string code,
                string description,
                string unit,
                double price,
                double weight,
                double limit)
            {
                Code = code;
                Description = description;
                Unit = unit;
                Price = price;
                Weight = weight;
                Limit = limit;
            }

            public string Code { get; private set; }

            public string Description { get; private set; }

            public string Unit { get; private set; }

            public double Price { get; private set; }

            public double Weight { get; private set; }

            public double Limit { get; private set; }

            public override string ToString()
            {
                // The culture and the format string both come from Resources.Strings. Only
                // Description, Price, Unit and Weight are passed, as indices 0 to 3, so Code and
                // Limit never appear in the text. A format item of index 4 or higher would throw
                // FormatException.
                return string.Format(
                    CultureInfo.GetCultureInfo(Resources.Strings.CQ()),
                    Resources.Strings.cMF(),
                    Description, Price, Unit, Weight);
            }
        }

        /// <summary>
        /// Unlike CatalogItem, this row exposes public writable fields. Any code holding an entry
        /// from ProfileEntries can change it in place for every other reader.
        /// </summary>
        public sealed class ProfileEntry
        {
            public string Name;
            public int WidthValue;
            public int HeightValue;
            public int DepthValue;

            public ProfileEntry(string name, int widthValue, int heightValue, int depthValue)
            {
                Name = name;
                WidthValue = widthValue;
                HeightValue = heightValue;
                DepthValue = depthValue;
            }

            /// <summary>
            /// Copies all four fields into a new object. The copy can then be edited without
            /// touching the shared entry. Name is a string, so sharing the reference cannot let one
            /// copy alter the other's text.
            /// </summary>
            public ProfileEntry Clone()
            {
                return new ProfileEntry(Name, WidthValue, HeightValue, DepthValue);
            }
        }
    }
}
