/*
 * A fixed catalog of material entries, each with a key, display texts, a category, optional
 * aliases and code, and a mandatory flag. Find looks an entry up by key with case ignored.
 * ComponentType uses the result for option lists and display names, and MaterialStore.Save and
 * Import refuse user material names equal to any entry's Description or DisplayName.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Charting
{
    internal sealed class MaterialInfo
    {
        public string Key = Resources.Strings.q();
        public string DisplayName = Resources.Strings.q();
        public string Category = Resources.Strings.q();
        public string Description = Resources.Strings.q();
        public string Detail = Resources.Strings.q();
        /// <summary>
        /// Left null unless set; only some catalog entries assign it, unlike the text fields, which
        /// default to a resource value.
        /// </summary>
        public string Code;
        /// <summary>
        /// Starts as an empty array rather than null, so entries without aliases return an empty
        /// array through ComponentType.GetOptions.
        /// </summary>
        public string[] Aliases = Array.Empty<string>();

        /// <summary>
        /// Set only on the last three catalog entries.
        /// </summary>
        public bool IsMandatory;
        /// <summary>
        /// Holds 16 entries in a fixed order that Find relies on: for duplicate keys, the earlier
        /// entry wins. The readonly field and IReadOnlyList prevent reassignment and list edits,
        /// but the entries are shared mutable objects, so changing a field changes it for every
        /// caller. The seventh to thirteenth entries set Code, and the eighth and ninth share the
        /// same Code value, so Code is not a unique key. Eight entries share the single alias
        /// Resources.Strings.BYh(). The last three are mandatory and alias the same two values that
        /// ComponentType.DefaultOptions holds.
        /// </summary>
        public static readonly IReadOnlyList<MaterialInfo> Catalog = new List<MaterialInfo>
        {
            new MaterialInfo
            {
                // The first entry sets only Key, DisplayName and Category. Its key is the single
                // value in ComponentType.DefaultKeys, and ComponentType's lookups treat a match on
                // it as no match. This entry and the fifth and sixth set no Aliases, so they keep
                // the empty array.
                Key = Resources.Strings.yx(),
                DisplayName = Resources.Strings.CKL(),
                Category = Resources.Strings.q()
            },
            new MaterialInfo
            {
                Key = Resources.Strings.Bmm(),
                DisplayName = Resources.Strings.CKl(),
                Category = Resources.Strings.bAv(),
                Description = Resources.Strings.baz(),
                Detail = Resources.Strings.bBA(),
                Aliases = new[]{Resources.Strings.BYh()}
            },
            new MaterialInfo
            {
                Key = Resources.Strings.tD(),
                DisplayName = Resources.Strings.CKM(),
                Category = Resources.Strings.ZD(),
                Description = Resources.Strings.ZD(),
                Detail = Resources.Strings.CJS(),
                Aliases = new[]{Resources.Strings.BYh()}
            },
            new MaterialInfo
            {
                Key = Resources.Strings.tA(),
                DisplayName = Resources.Strings.CKm(),
                Category = Resources.Strings.Zd(),
                Description = Resources.Strings.Zd(),
                Detail = Resources.Strings.CJs(),
                Aliases = new[]{Resources.Strings.BYh()}
            },
            new MaterialInfo
            {
                Key = Resources.Strings.Cgu(),
                DisplayName = Resources.Strings.CKN(),
                Category = Resources.Strings.Cgu(),
                Description = Resources.Strings.CHQ(),
                Detail = Resources.Strings.CHR()
            },
            new MaterialInfo
            {
                Key = Resources.Strings.bhz(),
                DisplayName = Resources.Strings.CKn(),
                Category = Resources.Strings.bhz(),
                Description = Resources.Strings.CIn(),
                Detail = Resources.Strings.CIF()
            },
            new MaterialInfo
            {
                Key = Resources.Strings.bDy(),
                DisplayName = Resources.Strings.CKO(),
                Category = Resources.Strings.CKo(),
                Description = Resources.Strings.bFo(),
                Detail = Resources.Strings.bFP(),
                Aliases = new[]{Resources.Strings.BYh()},
                Code = Resources.Strings.CKP()
            },
            new MaterialInfo
            {
                Key = Resources.Strings.bFN(),
                DisplayName = Resources.Strings.CKp(),
                Category = Resources.Strings.CKQ(),
                Description = Resources.Strings.CKq(),
                Detail = Resources.Strings.CKR(),
                Aliases = new[]{Resources.Strings.BYh()},
                Code = Resources.Strings.CKr()
            },
            new MaterialInfo
            {
                Key = Resources.Strings.bFn(),
                DisplayName = Resources.Strings.CKS(),
                Category = Resources.Strings.CKs(),
                Description = Resources.Strings.CKq(),
                Detail = Resources.Strings.CKT(),
                Aliases = new[]{Resources.Strings.BYh()},
                Code = Resources.Strings.CKr()
            },
            new MaterialInfo
            {
                Key = Resources.Strings.bFO(),
                DisplayName = Resources.Strings.CKt(),
                Category = Resources.Strings.bkR(),
                Description = Resources.Strings.CKU(),
                Detail = Resources.Strings.CKu(),
                Aliases = new[]{Resources.Strings.BYh()},
                Code = Resources.Strings.CKV()
            },
            new MaterialInfo
            {
                Key = Resources.Strings.boU(),
                DisplayName = Resources.Strings.CKv(),
                Category = Resources.Strings.CKW(),
                Description = Resources.Strings.CKw(),
                Detail = Resources.Strings.bmD(),
                Aliases = new[]{Resources.Strings.Bme()},
                Code = Resources.Strings.CKX()
            },
            new MaterialInfo
            {
                Key = Resources.Strings.bQq(),
                DisplayName = Resources.Strings.CKx(),
                Category = Resources.Strings.bqD(),
                Description = Resources.Strings.CKY(),
                Detail = Resources.Strings.bqi(),
                Aliases = new[]{Resources.Strings.bPN(), Resources.Strings.bQR()},
                Code = Resources.Strings.CKy()
            },
            new MaterialInfo
            {
                Key = Resources.Strings.bou(),
                DisplayName = Resources.Strings.CKZ(),
                Category = Resources.Strings.bPU(),
                Description = Resources.Strings.bpC(),
                Detail = Resources.Strings.bpc(),
                Aliases = new[]{Resources.Strings.BYh()},
                Code = Resources.Strings.CKz()
            },
            new MaterialInfo
            {
                Key = Resources.Strings.bOv(),
                DisplayName = Resources.Strings.CkA(),
                Category = Resources.Strings.Cka(),
                Description = Resources.Strings.CkB(),
                Detail = Resources.Strings.Ckb(),
                Aliases = new[]{Resources.Strings.Bmf(), Resources.Strings.Bme()},
                IsMandatory = true
            },
            new MaterialInfo
            {
                Key = Resources.Strings.bOU(),
                DisplayName = Resources.Strings.CkC(),
                Category = Resources.Strings.Ckc(),
                Description = Resources.Strings.CkD(),
                Detail = Resources.Strings.Ckd(),
                Aliases = new[]{Resources.Strings.Bmf(), Resources.Strings.Bme()},
                IsMandatory = true
            },
            new MaterialInfo
            {
                Key = Resources.Strings.bOu(),
                DisplayName = Resources.Strings.CkE(),
                Category = Resources.Strings.Cke(),
                Description = Resources.Strings.CkF(),
                Detail = Resources.Strings.Ckd(),
                Aliases = new[]{Resources.Strings.Bmf(), Resources.Strings.Bme()},
                IsMandatory = true
            }
        };

        /// <summary>
        /// Returns DisplayName, so string conversion yields the display text rather than the key.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }

        /// <summary>
        /// Performs a linear search over Catalog, comparing Key ordinally with case ignored, so an
        /// upper-cased key still finds its entry. Returns the first match, or null when nothing
        /// matches; a null tipo matches only an entry whose Key is null.
        /// </summary>
        public static MaterialInfo Find(string tipo)
        {
            return Catalog.FirstOrDefault(info => string.Equals(info.Key, tipo, StringComparison.OrdinalIgnoreCase));
        }
    }
}
