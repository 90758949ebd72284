/*
 * Describes three commands and carries them out against the Revit application: BuildCommandList
 * builds their request descriptions as nested dictionaries of resource strings, and ExecuteCommand
 * dispatches on the same three identifiers that open those descriptions. ExecuteCommand first
 * checks the environment, then hands the arguments to BuildCommandResult, to an inline summary
 * branch, or to RunSelectionDialog. BuildCommandResult resolves a Layer through
 * ResolveSheetSettings and opens the family editor with it, while the other two handlers work
 * inside a FamilySession that a using block disposes. The handlers report rejected input by
 * throwing AssistantException. BuildSetupRequests builds three further descriptions, and
 * ParseBuiltInCategory and GetElementLabel turn table rows and element ids into Revit values and
 * labels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using App.Saving;
using Catalog;
using Charting;
using Geometry;

#nullable disable
namespace Analysis;

internal static partial class CommandDispatch
{
  /// <summary>
  /// Each ToDictionary call below gets a flat array with an even number of entries, a resource
  /// string before each value, and the values may be strings, numbers, booleans, string arrays or
  /// further dictionaries. The lists drawn from ShapeBuilder2.Items and MaterialInfo.Catalog are
  /// read again every time this method runs, so the descriptions follow the current catalogs. The
  /// result holds three BuildRequest outputs, each given three resource strings, a nested
  /// dictionary, an optional string array and a flag.
  /// </summary>
  private static object[] BuildCommandList()
  {
    // Placed under the CFy key in both the second and third requests. CFy is the key whose value
    // both handlers read with ReadOptionalString2 and pass first to FamilySession.OpenSession.
    // Both requests share this same instance, so editing it changes both.
    Dictionary<string, object> options1 = ToDictionary(new object[]
    {
      Resources.Strings.yy(),
      Resources.Strings.CTX(),
      Resources.Strings.CTY(),
      new string[4]
      {
        Resources.Strings.CLf(),
        Resources.Strings.CLF(),
        Resources.Strings.WV(),
        Resources.Strings.BRS()
      },
      Resources.Strings.wN(),
      Resources.Strings.cab()
    });
    // Shared in the same way under the akK key, whose value is read with ReadOptionalString and
    // becomes the second text argument of FamilySession.OpenSession.
    Dictionary<string, object> options2 = ToDictionary(new object[]
    {
      Resources.Strings.yy(),
      Resources.Strings.CTX(),
      Resources.Strings.wN(),
      Resources.Strings.caC()
    });
    // The first string of each request is the identifier ExecuteCommand compares against: Cqs goes
    // to BuildCommandResult, Cqt to the summary branch, CqT to RunSelectionDialog. Every key
    // listed under a request also appears in its handler's ValidateKeys list. Several literals
    // mirror handler defaults: cae true and agD false as ReadOptionalBool reads them, cal with 1,
    // 300 and 150 as given to ReadOptionalLong, caR with the three accepted modes, and caS true.
    // Only the third request names a key array, BNV, without which RunSelectionDialog also refuses
    // to run.
    return new object[]
    {
      BuildRequest(Resources.Strings.Cqs(), Resources.Strings.cac(), Resources.Strings.caD() + string.Join(Resources.Strings.dr(), ShapeBuilder2.Items.Select<ComponentType, string>(DelegateCache.Instance.CatalogItemName)) + Resources.Strings.cad(), ToDictionary(new object[]
      {
        Resources.Strings.wm(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CTX(),
          Resources.Strings.wN(),
          Resources.Strings.caE()
        }),
        Resources.Strings.cae(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CtM(),
          Resources.Strings.yY(),
          true,
          Resources.Strings.wN(),
          Resources.Strings.caF()
        }),
        Resources.Strings.Bta(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CTX(),
          Resources.Strings.CTY(),
          ShapeBuilder2.Items.Select<ComponentType, string>(DelegateCache.Instance.CatalogItemCode).ToArray<string>(),
          Resources.Strings.wN(),
          Resources.Strings.caf()
        }),
        Resources.Strings.Zc(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CtA(),
          Resources.Strings.wN(),
          Resources.Strings.caG()
        }),
        Resources.Strings.BNG(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CTX(),
          Resources.Strings.CTY(),
          ShapeBuilder2.Items.SelectMany<ComponentType, string>(DelegateCache.Instance.CatalogItemOptions).Distinct<string>().ToArray<string>(),
          Resources.Strings.wN(),
          Resources.Strings.cag()
        }),
        Resources.Strings.BNf(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CTX(),
          Resources.Strings.CTY(),
          new string[3]
          {
            Resources.Strings.Bmf(),
            Resources.Strings.Bme(),
            Resources.Strings.BYh()
          },
          Resources.Strings.wN(),
          Resources.Strings.caH()
        }),
        Resources.Strings.BFF(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CTX(),
          Resources.Strings.CTY(),
          MaterialInfo.Catalog.Select<MaterialInfo, string>(DelegateCache.Instance.CatalogNameCode).ToArray<string>(),
          Resources.Strings.wN(),
          Resources.Strings.cah()
        }),
        Resources.Strings.BRC(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CtA(),
          Resources.Strings.wN(),
          Resources.Strings.caI()
        }),
        Resources.Strings.agD(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CtM(),
          Resources.Strings.yY(),
          false,
          Resources.Strings.wN(),
          Resources.Strings.cai()
        }),
        Resources.Strings.BND(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CUv(),
          Resources.Strings.CXP(),
          12,
          Resources.Strings.wN(),
          Resources.Strings.caJ(),
          Resources.Strings.CUw(),
          ToDictionary(new object[]
          {
            Resources.Strings.yy(),
            Resources.Strings.CTt(),
            Resources.Strings.CTu(),
            false,
            Resources.Strings.CTU(),
            ToDictionary(new object[]
            {
              Resources.Strings.BNd(),
              ToDictionary(new object[]
              {
                Resources.Strings.yy(),
                Resources.Strings.CTX(),
                Resources.Strings.wN(),
                Resources.Strings.caj()
              }),
              Resources.Strings.BNE(),
              ToDictionary(new object[]
              {
                Resources.Strings.yy(),
                Resources.Strings.CtA()
              }),
              Resources.Strings.BNe(),
              ToDictionary(new object[]
              {
                Resources.Strings.yy(),
                Resources.Strings.CtA(),
                Resources.Strings.wN(),
                Resources.Strings.caK()
              }),
              Resources.Strings.BNF(),
              ToDictionary(new object[]
              {
                Resources.Strings.yy(),
                Resources.Strings.CtA()
              }),
              Resources.Strings.BNf(),
              ToDictionary(new object[]
              {
                Resources.Strings.yy(),
                Resources.Strings.CTX(),
                Resources.Strings.CTY(),
                new string[3]
                {
                  Resources.Strings.Bmf(),
                  Resources.Strings.Bme(),
                  Resources.Strings.BYh()
                }
              }),
              Resources.Strings.BNG(),
              ToDictionary(new object[]
              {
                Resources.Strings.yy(),
                Resources.Strings.CTX(),
                Resources.Strings.CTY(),
                ShapeBuilder2.Items.SelectMany<ComponentType, string>(DelegateCache.Instance.CatalogItemOptionList).Distinct<string>().ToArray<string>()
              }),
              Resources.Strings.BFF(),
              ToDictionary(new object[]
              {
                Resources.Strings.yy(),
                Resources.Strings.CTX(),
                Resources.Strings.CTY(),
                MaterialInfo.Catalog.Select<MaterialInfo, string>(DelegateCache.Instance.CatalogNameLabel).ToArray<string>()
              })
            })
          })
        })
      }), (string[]) null, false),
      BuildRequest(Resources.Strings.Cqt(), Resources.Strings.cak(), Resources.Strings.caL(), ToDictionary(new object[]
      {
        Resources.Strings.CFy(),
        options1,
        Resources.Strings.akK(),
        options2,
        Resources.Strings.cal(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.BTj(),
          Resources.Strings.CXV(),
          1,
          Resources.Strings.CXv(),
          300,
          Resources.Strings.yY(),
          150
        })
      }), (string[]) null, true),
      BuildRequest(Resources.Strings.CqT(), Resources.Strings.caM(), Resources.Strings.cam(), ToDictionary(new object[]
      {
        Resources.Strings.CFy(),
        options1,
        Resources.Strings.akK(),
        options2,
        Resources.Strings.BNV(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CUv(),
          Resources.Strings.CXo(),
          1,
          Resources.Strings.CXP(),
          200,
          Resources.Strings.CUw(),
          ToDictionary(new object[]
          {
            Resources.Strings.yy(),
            Resources.Strings.CTt(),
            Resources.Strings.CTu(),
            false,
            Resources.Strings.CTV(),
            new string[1]{ Resources.Strings.BMe() },
            Resources.Strings.CTU(),
            ToDictionary(new object[]
            {
              Resources.Strings.BMe(),
              ToDictionary(new object[]
              {
                Resources.Strings.yy(),
                Resources.Strings.CTX(),
                Resources.Strings.CTY(),
                Options2.DefaultKeys
              }),
              Resources.Strings.akK(),
              ToDictionary(new object[]
              {
                Resources.Strings.yy(),
                Resources.Strings.CTX(),
                Resources.Strings.wN(),
                Resources.Strings.caN()
              }),
              Resources.Strings.ZA(),
              ToDictionary(new object[]
              {
                Resources.Strings.yy(),
                Resources.Strings.CTX(),
                Resources.Strings.wN(),
                Resources.Strings.can()
              }),
              Resources.Strings.BPO(),
              ToDictionary(new object[]
              {
                Resources.Strings.yy(),
                Resources.Strings.CTX(),
                Resources.Strings.wN(),
                Resources.Strings.caO()
              }),
              Resources.Strings.SO(),
              ToDictionary(new object[]
              {
                Resources.Strings.yy(),
                Resources.Strings.CTX(),
                Resources.Strings.wN(),
                Resources.Strings.cao()
              }),
              Resources.Strings.BRV(),
              ToDictionary(new object[]
              {
                Resources.Strings.yy(),
                Resources.Strings.CTX(),
                Resources.Strings.CTY(),
                new string[4]
                {
                  Resources.Strings.asr(),
                  Resources.Strings.WM(),
                  Resources.Strings.RJ(),
                  Resources.Strings.BpN()
                }
              }),
              Resources.Strings.BRv(),
              ToDictionary(new object[]
              {
                Resources.Strings.yy(),
                Resources.Strings.CtM()
              }),
              Resources.Strings.aki(),
              ToDictionary(new object[]
              {
                Resources.Strings.yy(),
                Resources.Strings.BTj(),
                Resources.Strings.CXV(),
                1,
                Resources.Strings.wN(),
                Resources.Strings.caP()
              }),
              Resources.Strings.aTd(),
              ToDictionary(new object[]
              {
                Resources.Strings.yy(),
                Resources.Strings.CTX(),
                Resources.Strings.wN(),
                Resources.Strings.cap()
              }),
              Resources.Strings.Zc(),
              ToDictionary(new object[]
              {
                Resources.Strings.yy(),
                Resources.Strings.CtA(),
                Resources.Strings.wN(),
                Resources.Strings.caQ()
              }),
              Resources.Strings.wm(),
              ToDictionary(new object[]
              {
                Resources.Strings.yy(),
                Resources.Strings.CTX()
              })
            })
          }),
          Resources.Strings.wN(),
          Resources.Strings.caq()
        }),
        Resources.Strings.caR(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CTX(),
          Resources.Strings.CTY(),
          new string[3]
          {
            Resources.Strings.tr(),
            Resources.Strings.Bsm(),
            Resources.Strings.BSi()
          },
          Resources.Strings.wN(),
          Resources.Strings.car()
        }),
        Resources.Strings.caS(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CtM(),
          Resources.Strings.yY(),
          true
        })
      }), new string[1]{ Resources.Strings.BNV() }, false)
    };
  }

  /// <summary>
  /// Tests membership of name in ExcludedNames through Enumerable.Contains, which defers to the
  /// collection's own Contains when it implements ICollection&lt;string&gt;.
  /// </summary>
  private static bool IsExcluded(string name) => ExcludedNames.Contains<string>(name);

  /// <summary>
  /// Routes by ordinal string equality on command after the environment check; the owner window is
  /// built once and shared by the handlers that show dialogs.
  /// </summary>
  private static object ExecuteCommand(
    string command,
    Dictionary<string, object> arguments,
    RevitDispatcher.DispatchContext context)
  {
    // Only the Cqs command can bypass the environment check, and only when cas is present and
    // holds a boxed bool true; a string such as "true" or the number 1 fails the pattern match and
    // leaves validation on.
    bool skipValidation = command == Resources.Strings.Cqs() && arguments.ContainsKey(Resources.Strings.cas()) && arguments[Resources.Strings.cas()] is bool flag && flag;
    if (!skipValidation)
    {
      // ValidateEnvironment signals a problem by returning a message rather than throwing; a null
      // return lets the command proceed, and a message has each Br() occurrence replaced by es()
      // before it is thrown.
      string str = FamilyEditorCommand.ValidateEnvironment();
      if (str != null)
        throw new AssistantException(str.Replace(Resources.Strings.Br(), Resources.Strings.es()));
    }
    // Wraps the application's main window handle so dialogs shown with ShowDialog(owner) are owned
    // by the Revit window; it is created before dispatch, although the Cqt branch never uses it.
    OwnerWindow owner = new OwnerWindow(context.application.MainWindowHandle);
    if (command == Resources.Strings.Cqs())
      return BuildCommandResult(arguments, context, owner);
    if (command == Resources.Strings.Cqt())
    {
      // Checks the arguments against the three keys this branch reads, before any of them is read.
      ValidateKeys(arguments, new string[3]
      {
        Resources.Strings.CFy(),
        Resources.Strings.akK(),
        Resources.Strings.cal()
      });
      // Row limit for the summary: ReadOptionalLong gets a fallback of 150 and bounds of 1 and
      // 300, and GetValueOrDefault supplies 150 again if it still returns null. The cast to int
      // relies on the value staying within those bounds.
      int maxResultRows = (int) ReadOptionalLong(arguments, Resources.Strings.cal(), new long?(150L), 1L, 300L).GetValueOrDefault(150L);
      string error;
      // OpenSession returns null and fills error on failure; the using statement disposes a
      // non-null session on every exit from the block, including the throw and the return below.
      using (FamilySession session = FamilySession.OpenSession(context.application, ReadOptionalString2(arguments, Resources.Strings.CFy()), ReadOptionalString(arguments, Resources.Strings.akK()), out error))
      {
        if (session == null)
          throw new AssistantException(error);
        // BuildSummary receives the row limit and produces the dictionary that this branch
        // returns.
        Dictionary<string, object> dictionary = session.Target().BuildSummary(maxResultRows);
        // The CRd entry is overwritten with text built from the Records, Samples and Notes counts
        // of the same target, so any CRd value BuildSummary stored is replaced. For example, 40
        // records, 3 samples and 0 notes give caT() + "40" + cat() + "3" + caU() + "0" + cau().
        dictionary[Resources.Strings.CRd()] = Resources.Strings.caT() + session.Target().Records.Count.ToString() + Resources.Strings.cat() + session.Target().Samples.Count.ToString() + Resources.Strings.caU() + session.Target().Notes.Count.ToString() + Resources.Strings.cau();
        return dictionary;
      }
    }
    if (command == Resources.Strings.CqT())
      return RunSelectionDialog(arguments, context, owner);
    // Reached only for identifiers other than the three above; the message is Cqx() followed by
    // the raw command text.
    throw new AssistantException(Resources.Strings.Cqx() + command);
  }

  private static string ReadOptionalString(Dictionary<string, object> arguments, string key)
  {
    // Absent keys and explicit nulls both yield null, so callers cannot tell the two apart.
    if (!arguments.ContainsKey(key) || arguments[key] == null)
      return (string) null;
    // A non-string value, such as a number or bool, is rejected instead of being converted.
    string str = arguments[key] as string ?? throw new AssistantException(Resources.Strings.RB() + key + Resources.Strings.Cup());
    // The 500-character cap is applied before trimming, so 501 spaces are rejected rather than
    // treated as empty.
    if (str.Length > 500)
      throw new AssistantException(Resources.Strings.RB() + key + Resources.Strings.caV());
    // Whitespace-only text becomes null; otherwise surrounding whitespace is removed, so "  Wall A
    // " gives "Wall A".
    return str.Trim().Length != 0 ? str.Trim() : (string) null;
  }

  /// <summary>
  /// Handles Cqs. After the key checks it resolves a Layer from the arguments and the name, and it
  /// opens the family editor only when that Layer exists and is not active. The two other outcomes
  /// return a short status dictionary without showing any dialog.
  /// </summary>
  private static object BuildCommandResult(
    Dictionary<string, object> arguments,
    RevitDispatcher.DispatchContext context,
    IWin32Window owner)
  {
    // Fifteen accepted keys: the ten that the first request describes, plus cas, cav, caW, caw and
    // caX. These last five are the ones ValidateRequiredKeys then rejects when set.
    ValidateKeys(arguments, new string[15]
    {
      Resources.Strings.cas(),
      Resources.Strings.wm(),
      Resources.Strings.cav(),
      Resources.Strings.cae(),
      Resources.Strings.caW(),
      Resources.Strings.caw(),
      Resources.Strings.caX(),
      Resources.Strings.Bta(),
      Resources.Strings.Zc(),
      Resources.Strings.BNG(),
      Resources.Strings.BNf(),
      Resources.Strings.agD(),
      Resources.Strings.BND(),
      Resources.Strings.BFF(),
      Resources.Strings.BRC()
    });
    ValidateRequiredKeys(arguments);
    // Logo bytes come from ChatState.olr, a snapshot held outside this method. They are used only
    // when ReadOptionalBool reads cae as true, which is its fallback here, and the snapshot holds
    // data.
    byte[] logoData = (byte[]) null;
    ResponseSnapshot logo = ChatState.olr;
    if (ReadOptionalBool(arguments, Resources.Strings.cae(), true) && logo?.Data != null)
      logoData = logo.Data;
    // Read from wm. It is both the name ResolveSheetSettings parses and the name passed to the
    // editor.
    string name = ReadOptionalString(arguments, Resources.Strings.wm());
    // Cancellation is checked once, before any Layer work or dialog.
    if (context.IsCancelled())
      throw new AssistantException(Resources.Strings.cax());
    // Only a non-null logoData lets ResolveSheetSettings turn on IsActive from the name pattern.
    Layer layer = ResolveSheetSettings(arguments, name, logoData != null);
    // An active Layer ends the call here with the caY status and the cay message, so the editor is
    // not shown for it.
    if (layer != null && layer.IsActive)
      return ToDictionary(new object[4]
      {
        Resources.Strings.akS(),
        Resources.Strings.caY(),
        Resources.Strings.CRd(),
        Resources.Strings.cay()
      });
    // A null Layer means that neither a standard nor the active flag was resolved. The message
    // embeds the name, or cBA() when there is none, and the labels from
    // ProviderCatalog.JoinLabels.
    if (layer == null)
      return ToDictionary(new object[4]
      {
        Resources.Strings.akS(),
        Resources.Strings.caZ(),
        Resources.Strings.CRd(),
        Resources.Strings.caz() + (name ?? Resources.Strings.cBA()) + Resources.Strings.cBa() + ProviderCatalog.JoinLabels() + Resources.Strings.cBB()
      });
    string message;
    // The Layer goes to the editor with three null arguments, and the editor reports back through
    // its Result and an out message.
    Autodesk.Revit.UI.Result result = FamilyEditorCommand.ShowEditorWithOptions(context.application, owner, null, null, null, name, layer, out message);
    string status;
    // Cancelled and Succeeded get their own status strings; every other Result value, Failed
    // included, maps to sr().
    switch (result)
    {
      case Autodesk.Revit.UI.Result.Cancelled:
        status = Resources.Strings.cBb();
        break;
      case Autodesk.Revit.UI.Result.Succeeded:
        status = Resources.Strings.cBC();
        break;
      default:
        status = Resources.Strings.sr();
        break;
    }
    // Eight key/value pairs. IsActive is read again after the editor call and cBc is always false.
    // Null Tags or Aliases become empty arrays, so those entries are never null.
    return ToDictionary(new object[16]
    {
      Resources.Strings.akS(),
      status,
      Resources.Strings.Bta(),
      layer.Name,
      Resources.Strings.agD(),
      layer.IsActive,
      Resources.Strings.cBc(),
      false,
      Resources.Strings.cBD(),
      (layer.Tags ?? new List<string>()).ToArray(),
      Resources.Strings.cBd(),
      (layer.Aliases ?? new List<string>()).ToArray(),
      Resources.Strings.CRd(),
      message,
      Resources.Strings.azI(),
      Resources.Strings.cBE()
    });
  }

  /// <summary>
  /// Rejects the arguments when any of five keys, cav, cas, caW, caw and caX, passes
  /// ParameterLookup.IsTruthyFlag, which sees the whole argument dictionary through lookup.values.
  /// The message lists every offending key in that fixed order, followed by the display names of
  /// ShapeBuilder2.Items joined by dr().
  /// </summary>
  internal static void ValidateRequiredKeys(Dictionary<string, object> arguments)
  {
    // values must be set before Where runs, because the filter delegate is bound to this instance
    // and reads the arguments through it.
    ParameterLookup lookup = new ParameterLookup();
    lookup.values = arguments;
    List<string> list = ((IEnumerable<string>) new string[5]
    {
      Resources.Strings.cav(),
      Resources.Strings.cas(),
      Resources.Strings.caW(),
      Resources.Strings.caw(),
      Resources.Strings.caX()
    }).Where<string>(new Func<string, bool>(lookup.IsTruthyFlag)).ToList<string>();
    if (list.Count > 0)
      throw new AssistantException(Resources.Strings.cBe() + string.Join(Resources.Strings.dr(), (IEnumerable<string>) list) + Resources.Strings.cBF() + string.Join(Resources.Strings.dr(), ShapeBuilder2.Items.Select<ComponentType, string>(DelegateCache.Instance.CatalogItemDisplayName)) + Resources.Strings.cBf());
  }

  /// <summary>
  /// Produces the Layer for BuildCommandResult, or null when there is neither a standard name nor
  /// the active flag. Explicit arguments take priority over the values ShapeBuilder2.Parse derives
  /// from fileName, and that parse may return null. The standard must exist in ShapeBuilder2 and
  /// its material key must be one of that item's DefaultKeys. Both numeric limits must lie in the
  /// range (0, 2000].
  /// </summary>
  internal static Layer ResolveSheetSettings(
    Dictionary<string, object> arguments,
    string fileName,
    bool hasLogo)
  {
    // Bta is the explicit standard; an empty value falls through to the parsed name below.
    string standard = ReadOptionalString2(arguments, Resources.Strings.Bta());
    ShapeBuilder2.LabelInfo labelInfo = ShapeBuilder2.Parse(fileName);
    // Active when agD reads true, or when a logo exists and the normalized file name matches the
    // cBG() pattern; a null file name is normalized from q() instead.
    bool flag = ReadOptionalBool(arguments, Resources.Strings.agD(), false) || hasLogo && Regex.IsMatch(Codec.normalizarPadraoNomenclatura(fileName ?? Resources.Strings.q()), Resources.Strings.cBG());
    // IsNullOrEmpty also covers a null from ReadOptionalString2; if labelInfo is null too,
    // standard stays null.
    if (string.IsNullOrEmpty(standard))
      standard = labelInfo?.Name;
    // An explicit or parsed standard that FindItemByName cannot find is an error. This also
    // guarantees that the second lookup, at the DefaultKeys check below, returns an item.
    if (standard != null && ShapeBuilder2.FindItemByName(standard) == null)
      throw new AssistantException(Resources.Strings.cBg() + standard + Resources.Strings.CYq());
    List<ValueRecord> owners = (List<ValueRecord>) null;
    object obj;
    // BND entries need a standard to attach to and must arrive as an object[] or ArrayList. Any
    // other shape, a single string for instance, is refused before QuoteMatcher reads it.
    if (arguments.TryGetValue(Resources.Strings.BND(), out obj) && obj != null)
    {
      if (standard == null)
        throw new AssistantException(Resources.Strings.cBH());
      if (!(obj is object[]) && !(obj is ArrayList))
        throw new AssistantException(Resources.Strings.cBh());
      owners = QuoteMatcher.ReadItems(obj);
      // The whole list is rejected if even one item read from it passes HasOptionalValue.
      if (owners.Any<ValueRecord>(DelegateCache.Instance.HasOptionalValue))
        throw new AssistantException(Resources.Strings.cBI());
    }
    // This return comes before the BRC and Zc parsing, so invalid numbers are not reported when no
    // Layer is built.
    if (standard == null && !flag)
      return (Layer) null;
    // Each ?? puts an explicit BNG, BNf or BFF argument ahead of the parsed code, title or
    // category. Notes keeps the raw file name, and Density and Flags come only from the parse.
    Layer layer = new Layer()
    {
      Name = standard,
      IsActive = flag,
      Type = ReadOptionalString2(arguments, Resources.Strings.BNG()) ?? labelInfo?.Code,
      Grade = ReadOptionalString2(arguments, Resources.Strings.BNf()) ?? labelInfo?.Title,
      Standard = ReadOptionalString2(arguments, Resources.Strings.BFF()) ?? labelInfo?.Category,
      Owners = owners,
      Notes = fileName,
      Density = labelInfo?.Opacity,
      Flags = labelInfo?.Visibility
    };
    // The material check runs only when both a standard and a material are known, whichever source
    // supplied each. When the catalog item's DefaultKeys lack the value, the message lists the
    // allowed keys joined by dr().
    if (layer.Standard != null && standard != null)
    {
      ComponentType item = ShapeBuilder2.FindItemByName(standard);
      if (!item.DefaultKeys.Contains<string>(layer.Standard))
        throw new AssistantException(Resources.Strings.cBi() + standard + Resources.Strings.cBJ() + layer.Standard + Resources.Strings.cBj() + string.Join(Resources.Strings.dr(), item.DefaultKeys) + Resources.Strings.Lt());
    }
    // BRC sets MaxValue. When BRC is absent or null, the parsed MaxScale is used if it has a
    // value; otherwise MaxValue stays unset.
    if (arguments.TryGetValue(Resources.Strings.BRC(), out obj) && obj != null)
    {
      double result;
      try
      {
        result = Convert.ToDouble(obj, (IFormatProvider) CultureInfo.InvariantCulture);
      }
      catch
      {
        // Format errors and types with no conversion to double all end in the same cBK() message.
        throw new AssistantException(Resources.Strings.cBK());
      }
      // Written as a negated range test, so NaN, which fails both comparisons, is rejected too.
      // 2000 is accepted; 0 and 2000.01 are not.
      if (!(result > 0.0 && result <= 2000.0))
        throw new AssistantException(Resources.Strings.cBk());
      layer.MaxValue = new double?(result);
    }
    else if (labelInfo != null && labelInfo.MaxScale.HasValue)
      layer.MaxValue = labelInfo.MaxScale;
    // Zc fills MinValue with the same conversion, range and fallback rules as BRC, taking its
    // fallback from the parsed MinScale.
    if (arguments.TryGetValue(Resources.Strings.Zc(), out obj) && obj != null)
    {
      double result;
      try
      {
        result = Convert.ToDouble(obj, (IFormatProvider) CultureInfo.InvariantCulture);
      }
      catch
      {
        throw new AssistantException(Resources.Strings.cBL());
      }
      if (!(result > 0.0 && result <= 2000.0))
        throw new AssistantException(Resources.Strings.cBl());
      layer.MinValue = new double?(result);
    }
    else if (labelInfo != null && labelInfo.MinScale.HasValue)
      layer.MinValue = labelInfo.MinScale;
    return layer;
  }

  /// <summary>
  /// Handles CqT. It parses the rows under BNV, checks the optional mode and opens a FamilySession.
  /// The user then confirms the validated targets in ItemSelectionForm, and the choices are saved
  /// through SaveAndReport. It returns counts, target descriptions, parse errors, the saved path
  /// and a shortened report.
  /// </summary>
  private static object RunSelectionDialog(
    Dictionary<string, object> arguments,
    RevitDispatcher.DispatchContext context,
    IWin32Window owner)
  {
    ValidateKeys(arguments, new string[5]
    {
      Resources.Strings.CFy(),
      Resources.Strings.akK(),
      Resources.Strings.BNV(),
      Resources.Strings.caR(),
      Resources.Strings.caS()
    });
    // BNV is required. ContainsKey also accepts a key that is present with a null value, leaving
    // ParseRows to handle it.
    if (!arguments.ContainsKey(Resources.Strings.BNV()))
      throw new AssistantException(Resources.Strings.cBM());
    List<string> errors = new List<string>();
    // ParseRows collects messages for rows it cannot use into errors instead of throwing. Only an
    // empty result stops the command, and any messages are still returned alongside a successful
    // result.
    List<Options2> schedules = ImportService.ParseRows(arguments[Resources.Strings.BNV()], errors);
    if (schedules.Count == 0)
      throw new AssistantException(Resources.Strings.cBm() + string.Join(Resources.Strings.es(), (IEnumerable<string>) errors));
    // mode may be null or exactly one of tr(), Bsm() and BSi(), compared with ordinal equality.
    string mode = ReadOptionalString2(arguments, Resources.Strings.caR());
    if (mode != null && mode != Resources.Strings.tr() && mode != Resources.Strings.Bsm() && mode != Resources.Strings.BSi())
      throw new AssistantException(Resources.Strings.cBN());
    // includeExisting falls back to true, matching the caS default in the command description.
    bool includeExisting = ReadOptionalBool(arguments, Resources.Strings.caS(), true);
    string error;
    using (FamilySession session = FamilySession.OpenSession(context.application, ReadOptionalString2(arguments, Resources.Strings.CFy()), ReadOptionalString(arguments, Resources.Strings.akK()), out error))
    {
      if (session == null)
        throw new AssistantException(error);
      // Rows that pass IsNotBlankCondition move ahead of rows that pass IsBlankCondition, each
      // group keeping its original order, before ValidateRows checks them against the session's
      // target.
      schedules = schedules.Where<Options2>(DelegateCache.Instance.IsNotBlankCondition).Concat<Options2>(schedules.Where<Options2>(DelegateCache.Instance.IsBlankCondition)).ToList<Options2>();
      List<ViewState> targets = ImportService.ValidateRows(session.Target(), (IList<Options2>) schedules);
      // Cancellation is checked after validation and before the dialog, so a cancelled request
      // never shows the form.
      if (context.IsCancelled())
        throw new AssistantException(Resources.Strings.cBn());
      bool includeChecked;
      string selectionMode;
      // The third argument is true only when a family document exists and differs from the session
      // document.
      using (ItemSelectionForm form = new ItemSelectionForm(session.Target(), targets, session.FamilyDocument() != null && session.FamilyDocument() != session.SessionDocument(), mode, includeExisting, Resources.Strings.cBO()))
      {
        // Any dialog result other than OK returns before saving, and the result still describes
        // every target through DescribeFilterCondition.
        if (form.ShowDialog(owner) != DialogResult.OK)
          return ToDictionary(new object[6]
          {
            Resources.Strings.akS(),
            Resources.Strings.Bhp(),
            Resources.Strings.CRd(),
            Resources.Strings.cBo(),
            Resources.Strings.BMc(),
            targets.Select<ViewState, Dictionary<string, object>>(DelegateCache.Instance.DescribeFilterCondition).ToArray<Dictionary<string, object>>()
          });
        // Both choices are read inside the using block because the form is disposed as soon as the
        // block ends.
        selectionMode = form.GetSelectionMode();
        includeChecked = form.GetIncludeChecked();
      }
      string savedPath;
      // SaveAndReport receives the user's choices and a SaveFileService tied to the owner window,
      // and it returns the chosen path through savedPath.
      string report = session.SaveAndReport(targets, selectionMode, includeChecked, new SaveFileService(owner, Resources.Strings.CnL(), Resources.Strings.Cnl()), out savedPath);
      // Nine pairs: four counts over targets using different predicates, the per-target
      // descriptions, the ParseRows messages, the saved path, and the report cut by
      // AssistantSession.Truncate with a limit of 3000.
      return ToDictionary(new object[18]
      {
        Resources.Strings.akS(),
        Resources.Strings.cBP(),
        Resources.Strings.cBp(),
        targets.Count<ViewState>(DelegateCache.Instance.FilterConditionFlag),
        Resources.Strings.cBQ(),
        targets.Count<ViewState>(DelegateCache.Instance.IsFilterNegated),
        Resources.Strings.cBq(),
        targets.Count<ViewState>(DelegateCache.Instance.IsEnabledUnchecked),
        Resources.Strings.cBR(),
        targets.Count<ViewState>(DelegateCache.Instance.IsEnabledChecked),
        Resources.Strings.BMc(),
        targets.Select<ViewState, Dictionary<string, object>>(DelegateCache.Instance.DescribeFilterState).ToArray<Dictionary<string, object>>(),
        Resources.Strings.cBr(),
        errors.ToArray(),
        Resources.Strings.caB(),
        savedPath,
        Resources.Strings.CRd(),
        AssistantSession.Truncate(report, 3000)
      });
    }
  }

  /// <summary>
  /// Builds three more request descriptions in the same layout as BuildCommandList. CzB has no
  /// dictionary and the flag set, CZY names BgS, cbB and cbb in its key array, and Czb names cbh.
  /// </summary>
  private static object[] BuildSetupRequests()
  {
    // One dictionary instance shared by the second and third requests under cbG. It nests six
    // keyed entries, one of which carries the numbers 1 and 16.
    Dictionary<string, object> options = ToDictionary(new object[]
    {
      Resources.Strings.yy(),
      Resources.Strings.CTt(),
      Resources.Strings.CTu(),
      false,
      Resources.Strings.wN(),
      Resources.Strings.cBS(),
      Resources.Strings.CTU(),
      ToDictionary(new object[]
      {
        Resources.Strings.cBs(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CTX(),
          Resources.Strings.wN(),
          Resources.Strings.cBT()
        }),
        Resources.Strings.cBt(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CTX(),
          Resources.Strings.wN(),
          Resources.Strings.cBU()
        }),
        Resources.Strings.cBu(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CTX(),
          Resources.Strings.wN(),
          Resources.Strings.cBV()
        }),
        Resources.Strings.cBv(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.BTj(),
          Resources.Strings.CXV(),
          1,
          Resources.Strings.CXv(),
          16,
          Resources.Strings.wN(),
          Resources.Strings.cBW()
        }),
        Resources.Strings.cBw(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CtM(),
          Resources.Strings.wN(),
          Resources.Strings.cBX()
        }),
        Resources.Strings.cBx(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CtM(),
          Resources.Strings.wN(),
          Resources.Strings.cBY()
        })
      })
    });
    // One string per CategoryTable row, produced by DescribeBoolRow. array.Length becomes the
    // number under CXP beside 1 under CXo in the cbB entry, and the same strings are listed as
    // that entry's values. A table of 8 rows therefore yields 8 there.
    string[] array = TextUtils.CategoryTable.Select<(string, string, string, string[]), string>(DelegateCache.Instance.DescribeBoolRow).ToArray<string>();
    // In the second and third requests, cbd and cbi each set their yY entry to the first of their
    // two listed strings, BzL and cbJ.
    return new object[]
    {
      BuildRequest(Resources.Strings.CzB(), Resources.Strings.cBy(), Resources.Strings.cBZ(), (Dictionary<string, object>) null, (string[]) null, true),
      BuildRequest(Resources.Strings.CZY(), Resources.Strings.cBz(), Resources.Strings.cbA(), ToDictionary(new object[]
      {
        Resources.Strings.BgS(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CTX(),
          Resources.Strings.wN(),
          Resources.Strings.cba()
        }),
        Resources.Strings.cbB(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CUv(),
          Resources.Strings.CXo(),
          1,
          Resources.Strings.CXP(),
          array.Length,
          Resources.Strings.CUw(),
          ToDictionary(new object[]
          {
            Resources.Strings.yy(),
            Resources.Strings.CTX(),
            Resources.Strings.CTY(),
            array
          })
        }),
        Resources.Strings.cbb(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CUv(),
          Resources.Strings.CXo(),
          1,
          Resources.Strings.CXP(),
          10,
          Resources.Strings.CUw(),
          ToDictionary(new object[]
          {
            Resources.Strings.yy(),
            Resources.Strings.CTt(),
            Resources.Strings.CTu(),
            false,
            Resources.Strings.CTV(),
            new string[3]
            {
              Resources.Strings.cbC(),
              Resources.Strings.cbc(),
              Resources.Strings.CxJ()
            },
            Resources.Strings.CTU(),
            ToDictionary(new object[]
            {
              Resources.Strings.cbC(),
              ToDictionary(new object[]
              {
                Resources.Strings.yy(),
                Resources.Strings.CTX()
              }),
              Resources.Strings.cbc(),
              ToDictionary(new object[]
              {
                Resources.Strings.yy(),
                Resources.Strings.CTX(),
                Resources.Strings.CTY(),
                TextUtils.KnownStates
              }),
              Resources.Strings.CxJ(),
              ToDictionary(new object[]
              {
                Resources.Strings.wN(),
                Resources.Strings.cbD()
              })
            })
          })
        }),
        Resources.Strings.cbd(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CTX(),
          Resources.Strings.CTY(),
          new string[2]
          {
            Resources.Strings.BzL(),
            Resources.Strings.Bzl()
          },
          Resources.Strings.yY(),
          Resources.Strings.BzL(),
          Resources.Strings.wN(),
          Resources.Strings.cbE()
        }),
        Resources.Strings.cbe(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CtM(),
          Resources.Strings.yY(),
          false
        }),
        Resources.Strings.cbF(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CtM(),
          Resources.Strings.yY(),
          false,
          Resources.Strings.wN(),
          Resources.Strings.cbf()
        }),
        Resources.Strings.cbG(),
        options
      }), new string[3]
      {
        Resources.Strings.BgS(),
        Resources.Strings.cbB(),
        Resources.Strings.cbb()
      }, false),
      BuildRequest(Resources.Strings.Czb(), Resources.Strings.cbg(), Resources.Strings.cbH(), ToDictionary(new object[]
      {
        Resources.Strings.cbh(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CTX(),
          Resources.Strings.wN(),
          Resources.Strings.cbI()
        }),
        Resources.Strings.cbi(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CTX(),
          Resources.Strings.CTY(),
          new string[2]{ Resources.Strings.cbJ(), Resources.Strings.cbj() },
          Resources.Strings.yY(),
          Resources.Strings.cbJ()
        }),
        Resources.Strings.cbF(),
        ToDictionary(new object[]
        {
          Resources.Strings.yy(),
          Resources.Strings.CtM(),
          Resources.Strings.yY(),
          false,
          Resources.Strings.wN(),
          Resources.Strings.cbK()
        }),
        Resources.Strings.cbG(),
        options
      }), new string[1]
      {
        Resources.Strings.cbh()
      }, false)
    };
  }

  /// <summary>
  /// Takes the row at index in TextUtils.CategoryTable and parses its second tuple element as a
  /// BuiltInCategory member name. Enum.Parse is case-sensitive here and throws ArgumentException
  /// for an unknown name, and an index outside the table throws as well.
  /// </summary>
  private static Autodesk.Revit.DB.BuiltInCategory ParseBuiltInCategory(int index) => (Autodesk.Revit.DB.BuiltInCategory)System.Enum.Parse(typeof(Autodesk.Revit.DB.BuiltInCategory), TextUtils.CategoryTable[index].Item2);

  /// <summary>
  /// Returns a readable label for a parameter id without letting exceptions escape. Negative values
  /// are treated as built-in parameters, and other values are looked up in document.
  /// </summary>
  private static string GetElementLabel(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.ElementId id)
  {
    try
    {
      // Built-in parameter ids are negative, so the value is cast straight to BuiltInParameter and
      // labelled through LabelUtils.
      if (id.Value < 0L)
        return Autodesk.Revit.DB.LabelUtils.GetLabelFor((Autodesk.Revit.DB.BuiltInParameter) id.Value);
      Autodesk.Revit.DB.Element element = document.GetElement(id);
      // Prefers a ParameterElement's definition name, then the element's Name, and finally Cof()
      // plus the numeric id. For example, id 123456 with no matching element gives Cof() +
      // "123456".
      return (element as Autodesk.Revit.DB.ParameterElement)?.GetDefinition()?.Name ?? element?.Name ?? Resources.Strings.Cof() + id.Value.ToString();
    }
    catch
    {
      // An exception from any of these lookups yields the same fallback as an unresolved id.
      return Resources.Strings.Cof() + id.Value.ToString();
    }
  }
}
