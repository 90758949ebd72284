using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Catalog;
using Strings = Resources.Strings;
namespace Charting
{
	internal static class ImportService
	{
		public const int MaxRecords = 200;
		private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
		public static List<string> ResolveChain(ProjectDocument document, Record target, IEnumerable<string> skipNames)
		{
			Func<Record, ManifestItem> func = (Record source) => new ManifestItem
			{
				SheetName = source.Name,
				FilePath = source.Detail ?? Strings.q(),
				IsActive = source.IsHidden,
				IsLocked = source.IsSelected,
				IsApproved = source.IsEnabled,
				IsReadOnly = source.IsDefault,
				IsPlaceholder = source.IsDirty
			};
			// A null skip list counts as empty. Names match without regard to case.
			HashSet<string> excluded = new HashSet<string>(skipNames ?? new string[0], StringComparer.OrdinalIgnoreCase);
			ManifestItem dex = func(target);
			// The target is left out of the candidates and then appended once at the end. The same
			// instance is passed on as the subject.
			List<ManifestItem> list = (from Record candidate in document.Records
					where candidate != target && !excluded.Contains(candidate.Name)
					select candidate).Select(func).ToList();
			list.Add(dex);
			return ManifestTools.GetDependencyNotes(dex, list);
		}
		private static string GetString(Dictionary<string, object> values, string key)
		{
			// A null map, a missing key or a null value all give the empty fallback, so callers
			// can call Length on the result without a null check.
			if (values == null || !values.ContainsKey(key) || values[key] == null)
			{
				return Strings.q();
			}
			if (!(values[key] is string text))
			{
				// Values that are not strings are formatted with the invariant culture, so 1.5
				// becomes "1.5" whatever the machine locale.
				return Convert.ToString(values[key], Invariant).Trim();
			}
			return text.Trim();
		}
		public static List<Options2> ParseRows(object source, List<string> errors)
		{
			List<Options2> rows = new List<Options2>();
			// Only object[] or ArrayList input is accepted. Anything else gives one error and an
			// empty list.
			object[] array = source as object[] ?? (source as ArrayList)?.ToArray();
			if (array == null)
			{
				errors.Add(Strings.Brb());
				return rows;
			}
			// At most 200 items are read, the same figure as MaxRecords. The overflow is reported
			// once after the loop rather than per item.
			foreach (object item in array.Take(200))
			{
				if (!(item is Dictionary<string, object> dictionary))
				{
					errors.Add(Strings.BrC());
					continue;
				}
				Options2 options = new Options2
				{
					Prefix = ResponseParser.NormalizeKey(GetString(dictionary, Strings.BMe())),
					Suffix = GetString(dictionary, Strings.akK()),
					ServerUrl = GetString(dictionary, Strings.ZA()),
					ApiKey = GetString(dictionary, Strings.BPO()),
					UserName = GetString(dictionary, Strings.SO()),
					FilePath = ResponseParser.NormalizeKey(GetString(dictionary, Strings.aTd())),
					OutputFolder = GetString(dictionary, Strings.wm())
				};
				options.Culture = ResponseParser.NormalizeKey(GetString(dictionary, Strings.BRV()));
				if (options.Culture.Length == 0)
				{
					options.Culture = Strings.RJ();
				}
				// Only a real boolean true counts. The string "true" or the number 1 give false.
				options.UseDefaults = dictionary.ContainsKey(Strings.BRv()) && dictionary[Strings.BRv()] is bool flag && flag;
				options.Template = GetString(dictionary, Strings.yU());
				if (dictionary.ContainsKey(Strings.aki()))
				{
					// A missing or non-numeric value becomes 0, and the cast truncates toward
					// zero: 2.9 gives 2 and -1.5 gives -1.
					options.Level = (int)ResponseParser.ToNumber(dictionary[Strings.aki()]).GetValueOrDefault();
				}
				if (dictionary.ContainsKey(Strings.Zc()))
				{
					// Threshold stays null when the key is absent, and the method-setup checks
					// rely on that.
					options.Threshold = ResponseParser.ToNumber(dictionary[Strings.Zc()]);
				}
				// The kind is checked only after the whole row is parsed. An unknown kind is
				// reported and the row is dropped.
				if (!Options2.DefaultKeys.Contains(options.Prefix))
				{
					errors.Add(Strings.Brc() + options.Prefix + Strings.BrD() + string.Join(Strings.dr(), Options2.DefaultKeys) + Strings.Lt());
					continue;
				}
				if (options.Prefix == Strings.BRZ() && options.FilePath.Length > 0)
				{
					options.FilePath = ResponseParser.MapCondition(options.FilePath);
				}
				rows.Add(options);
			}
			if (array.Length > 200)
			{
				errors.Add(Strings.Brd() + 200 + Strings.BrE());
			}
			return rows;
		}
		private static bool IsValidName(string name)
		{
			if (string.IsNullOrWhiteSpace(name))
			{
				return false;
			}
			// A name is valid when it is not blank, is at most 120 characters long, and contains
			// none of the characters in the reserved set.
			if (name.Length <= 120)
			{
				return name.IndexOfAny(Strings.Bpm().ToCharArray()) < 0;
			}
			return false;
		}
		public static List<ViewState> ValidateRows(ProjectDocument document, IList<Options2> rows)
		{
			List<ViewState> results = new List<ViewState>();
			List<string> reservoirs = new List<string>();
			HashSet<int> methodLevels = new HashSet<int>();
			HashSet<string> nodeNames = new HashSet<string>(from existing in document.Records
					select existing.Name, StringComparer.OrdinalIgnoreCase);
			HashSet<string> tagNames = new HashSet<string>(document.Tags, StringComparer.OrdinalIgnoreCase);
			Dictionary<string, Record> addedRecords = new Dictionary<string, Record>(StringComparer.OrdinalIgnoreCase);
			// Edits are checked in order against working sets that each accepted edit updates
			// (node names, tag names, reservoirs, added nodes). A later row therefore sees the
			// effect of earlier accepted rows, and a rejected row leaves those sets unchanged.
			foreach (Options2 item in rows)
			{
				ViewState state = new ViewState
				{
					CurrentOptions = item
				};
				// If the name is not in the document, the lookup falls back to nodes added earlier
				// in this batch, so a batch can add a node and then edit it. A document record
				// always wins over an added one with the same name.
				Record record = document.FindRecordByName(item.Suffix);
				if (record == null && addedRecords.TryGetValue(item.Suffix ?? Strings.q(), out var found))
				{
					record = found;
				}
				switch (item.Prefix)
				{
				case string kind when kind == Strings.BRX():
				{
					state.IsExpanded = true;
					state.Filter = Strings.Bre() + item.Suffix + Strings.RB();
					// Chaining the same node twice in one batch gets the same rejection as an
					// unknown node.
					if (record == null || Enumerable.Contains(reservoirs, item.Suffix, StringComparer.OrdinalIgnoreCase))
					{
						state.ShowGrid = false;
						state.Query = Strings.BrF();
						break;
					}
					List<string> chain = ResolveChain(document, record, reservoirs);
					if (chain.Count > 0)
					{
						state.ShowGrid = false;
						state.Query = Strings.Brf() + string.Join(Strings.dr(), chain);
						break;
					}
					// Once chained, the node is skipped by later dependency checks through
					// ResolveChain. Its name is also freed in nodeNames, so later rename and add
					// checks no longer count it as taken. Field and expression edits on it are
					// rejected because of the reservoirs list.
					reservoirs.Add(record.Name);
					nodeNames.Remove(record.Name);
					break;
				}
				case string kind when kind == Strings.BRx():
				{
					state.Filter = Strings.BrG() + item.Suffix + Strings.BDQ() + item.ServerUrl + Strings.RB();
					if (record == null)
					{
						state.ShowGrid = false;
						state.Query = Strings.BrF();
						break;
					}
					if (record.IsHidden)
					{
						state.ShowGrid = false;
						state.Query = Strings.Bkv();
						break;
					}
					if (!IsValidName(item.ServerUrl))
					{
						state.ShowGrid = false;
						state.Query = Strings.Brg();
						break;
					}
					// A rename that changes only letter case passes this check, because the new
					// name equals the current one when case is ignored.
					if (nodeNames.Contains(item.ServerUrl) && !string.Equals(item.ServerUrl, item.Suffix, StringComparison.OrdinalIgnoreCase))
					{
						state.ShowGrid = false;
						state.Query = Strings.BrH();
						break;
					}
					if (record.IsLocked)
					{
						state.Filter += Strings.Brh();
					}
					// Removing before adding keeps the set correct when the two names differ only
					// by case.
					nodeNames.Remove(item.Suffix);
					nodeNames.Add(item.ServerUrl);
					break;
				}
				case string kind when kind == Strings.BRY():
				{
					state.Filter = Strings.BrI() + item.Suffix + Strings.BDQ() + item.ServerUrl + Strings.RB();
					if (!tagNames.Contains(item.Suffix))
					{
						state.ShowGrid = false;
						state.Query = Strings.Bri();
						break;
					}
					// A rename onto an existing tag is rejected, and so is a rename onto the same
					// tag.
					if (string.IsNullOrWhiteSpace(item.ServerUrl) || tagNames.Contains(item.ServerUrl))
					{
						state.ShowGrid = false;
						state.Query = Strings.BrJ();
						break;
					}
					tagNames.Remove(item.Suffix);
					tagNames.Add(item.ServerUrl);
					break;
				}
				case string kind when kind == Strings.BRy():
				{
					string target = ((item.UserName == Strings.Brj()) ? Strings.BrL() : ((item.UserName.Length > 0) ? (Strings.Brk() + item.UserName + Strings.RB()) : (Strings.BrK() + document.Category + Strings.aMJ())));
					state.Filter = Strings.Brl() + item.Suffix + Strings.amt() + item.ApiKey + ((record != null && record.Kind == Strings.asr()) ? Strings.IG() : Strings.q()) + Strings.eF() + target + Strings.dt();
					if (record == null)
					{
						state.ShowGrid = false;
						state.Query = Strings.BrF();
						break;
					}
					if (!string.IsNullOrEmpty(record.Detail))
					{
						state.ShowGrid = false;
						state.Query = Strings.BrM() + record.Detail + Strings.RB();
						break;
					}
					if (record.IsSelected)
					{
						state.ShowGrid = false;
						state.Query = Strings.Brm();
						break;
					}
					// A target other than the default must already be a known tag, including tags
					// renamed earlier in this batch.
					if (item.UserName.Length > 0 && item.UserName != Strings.Brj() && !tagNames.Contains(item.UserName))
					{
						state.ShowGrid = false;
						state.Query = Strings.Brk() + item.UserName + Strings.BrN();
						break;
					}
					if ((record.Kind == Strings.asr() || record.Kind == Strings.WM()) && ResponseParser.ToNumber(item.ApiKey) == null)
					{
						state.ShowGrid = false;
						state.Query = Strings.Bpn();
					}
					else if (record.Kind == Strings.SP() || record.Kind == Strings.FK())
					{
						state.ShowGrid = false;
						state.Query = Strings.Brn() + record.Kind + Strings.dt();
					}
					break;
				}
				case string kind when kind == Strings.tt():
				{
					state.Filter = Strings.BrO() + item.Suffix + Strings.aMP() + item.Culture + Strings.dr() + (item.UseDefaults ? Strings.Sn() : Strings.SO()) + Strings.dt() + ((item.ApiKey.Length > 0) ? (Strings.jo() + item.ApiKey) : Strings.q());
					if (!IsValidName(item.Suffix))
					{
						state.ShowGrid = false;
						state.Query = Strings.BpO();
						break;
					}
					if (nodeNames.Contains(item.Suffix))
					{
						state.ShowGrid = false;
						state.Query = Strings.BDS();
						break;
					}
					if (!Enumerable.Contains(new string[4]
					{
						Strings.asr(),
						Strings.WM(),
						Strings.RJ(),
						Strings.BpN()
					}, item.Culture))
					{
						state.ShowGrid = false;
						state.Query = Strings.Bro();
						break;
					}
					if (!string.IsNullOrWhiteSpace(item.Template) && QueryHelpers.ToCanonicalName(item.Template).Length == 0)
					{
						state.ShowGrid = false;
						state.Query = Strings.RA() + item.Template + Strings.BrN();
						break;
					}
					if (!string.IsNullOrWhiteSpace(item.Template))
					{
						state.Filter = state.Filter + Strings.BrP() + QueryHelpers.ToDisplayName(QueryHelpers.ToCanonicalName(item.Template));
						item.Template = QueryHelpers.ToCanonicalName(item.Template);
					}
					nodeNames.Add(item.Suffix);
					// Later expression rows in this batch read Kind and IsVisible from this record
					// when they check referenced nodes.
					addedRecords[item.Suffix] = new Record
					{
						Name = item.Suffix,
						Kind = item.Culture,
						IsVisible = item.UseDefaults
					};
					break;
				}
				case string kind when kind == Strings.BrA():
				{
					// Columns are cleared first so a row that is validated again does not collect
					// duplicates. They are cleared again on error so a rejected row carries none.
					item.Items.Clear();
					ParsedLine field = Enumerable.FirstOrDefault(QueryHelpers.BuildFields(document, item.Suffix), (ParsedLine line) => line.Header == item.ServerUrl);
					state.Filter = Strings.Brp() + item.Suffix + Strings.BrQ() + (field?.Body ?? item.ServerUrl);
					if (record == null || Enumerable.Contains(reservoirs, item.Suffix, StringComparer.OrdinalIgnoreCase))
					{
						state.ShowGrid = false;
						state.Query = Strings.BrF();
						break;
					}
					if (record.IsHidden)
					{
						state.ShowGrid = false;
						state.Query = Strings.Bkv();
						break;
					}
					string status;
					string error = QueryHelpers.ResolveField(document, record, item.ServerUrl, item.Items, out status);
					// Signature takes the status even when the field lookup fails.
					item.Signature = status;
					if (error != null)
					{
						state.ShowGrid = false;
						state.Query = error;
						item.Items.Clear();
					}
					else
					{
						state.Filter += ((status == Strings.Bpp()) ? (Strings.BrR() + field?.Tag + Strings.Brr()) : (Strings.Brq() + string.Join(Strings.KG(), from column in item.Items
								select column.Label)));
					}
					break;
				}
				case string kind when kind == Strings.Bra():
				{
					item.Items.Clear();
					string expression = (item.ApiKey ?? Strings.q()).Trim();
					state.Filter = ((expression.Length != 0) ? (Strings.BIS() + item.Suffix + Strings.amt() + QueryHelpers.RemoveMarkers(expression)) : (Strings.BrS() + item.Suffix + Strings.RB()));
					if (record == null || Enumerable.Contains(reservoirs, item.Suffix, StringComparer.OrdinalIgnoreCase))
					{
						state.ShowGrid = false;
						state.Query = Strings.BrF();
						break;
					}
					if (record.IsHidden)
					{
						state.ShowGrid = false;
						state.Query = Strings.Bkv();
						break;
					}
					if (record.IsSelected)
					{
						state.ShowGrid = false;
						state.Query = Strings.Brm();
						break;
					}
					if (record.Kind == Strings.SP() || record.Kind == Strings.FK())
					{
						state.ShowGrid = false;
						state.Query = Strings.Brs() + record.Kind + Strings.dt();
						break;
					}
					// An empty expression is accepted only when the record already has detail. It
					// then adds a column with an empty Kind.
					if (expression.Length == 0)
					{
						if (record.Detail.Length == 0)
						{
							state.ShowGrid = false;
							state.Query = Strings.BrT();
						}
						else
						{
							item.Items.Add(new ColumnItem
							{
								Code = Strings.BPR(),
								Name = record.Name,
								Unit = record.Name,
								Kind = Strings.q(),
								Label = state.Filter
							});
						}
						break;
					}
					// The node's own name is left out, so self-reference is caught by ContainsTerm
					// and is not parsed as an ordinary reference.
					List<string> otherNames = Enumerable.ToList(Enumerable.Where(nodeNames, (string name) => !string.Equals(name, record.Name, StringComparison.OrdinalIgnoreCase)));
					if (QueryHelpers.ContainsTerm(expression, record.Name, otherNames))
					{
						state.ShowGrid = false;
						state.Query = Strings.Brt();
						break;
					}
					string parseError = QueryHelpers.ValidateExpression(expression, otherNames, out var references);
					if (parseError != null)
					{
						state.ShowGrid = false;
						state.Query = Strings.BrU() + parseError;
						break;
					}
					List<string> visibleRefs = Enumerable.ToList(Enumerable.Where(references, delegate(string name)
					{
						Record referenced = document.FindRecordByName(name) ?? (addedRecords.TryGetValue(name, out var added) ? added : null);
						return referenced != null && referenced.IsVisible;
					}));
					// A node that is not visible may not reference visible nodes. The rule runs
					// one way only, so a visible node may reference hidden ones.
					if (!record.IsVisible && visibleRefs.Count > 0)
					{
						state.ShowGrid = false;
						state.Query = Strings.Bru() + string.Join(Strings.dr(), visibleRefs) + Strings.dt();
						break;
					}
					string cycle = QueryHelpers.FindCycle(record.Name, QueryHelpers.BuildDependencyMap(document, record.Name, references));
					if (cycle != null)
					{
						state.ShowGrid = false;
						state.Query = Strings.BrV() + cycle + Strings.dt();
						break;
					}
					if (record.Detail.Length > 0)
					{
						state.Filter = state.Filter + Strings.Brv() + record.Detail + Strings.dt();
					}
					if (Enumerable.Any(document.Samples, (Sample sample) => string.Equals(sample.Remark, record.Name, StringComparison.OrdinalIgnoreCase)) || record.IsDirty)
					{
						state.Filter += Strings.BrW();
					}
					item.Items.Add(new ColumnItem
					{
						Code = Strings.BPR(),
						Name = record.Name,
						Unit = record.Name,
						Kind = QueryHelpers.RemoveMarkers(expression),
						Label = state.Filter
					});
					break;
				}
				case string kind when kind == Strings.BrB():
				{
					string covariate = QueryHelpers.ToCanonicalName(item.ApiKey);
					state.Filter = Strings.Brw() + item.Suffix + Strings.BrX() + QueryHelpers.ToDisplayName(covariate);
					if (record == null)
					{
						state.ShowGrid = false;
						state.Query = Strings.BrF();
						break;
					}
					if (record.IsHidden)
					{
						state.ShowGrid = false;
						state.Query = Strings.Bkv();
						break;
					}
					if (covariate.Length == 0)
					{
						state.ShowGrid = false;
						state.Query = Strings.RA() + item.ApiKey + Strings.BrN();
					}
					else
					{
						item.ApiKey = covariate;
					}
					break;
				}
				case string kind when kind == Strings.BRZ():
				{
					Sample source = Enumerable.FirstOrDefault(document.Samples, (Sample candidate) => candidate.Index == item.Level);
					List<string> parts = new List<string>();
					if (item.FilePath.Length > 0)
					{
						parts.Add(Strings.Brx() + ResponseParser.LocalizeAlt(item.FilePath));
					}
					if (item.Threshold.HasValue)
					{
						parts.Add(Strings.BHe() + item.Threshold.Value.ToString(Strings.KP(), Invariant));
					}
					if (item.OutputFolder.Length > 0)
					{
						parts.Add(Strings.BrY() + item.OutputFolder + Strings.RB());
					}
					state.Filter = Strings.Bry() + item.Level + Strings.eg() + ((parts.Count > 0) ? string.Join(Strings.dr(), parts) : Strings.BrZ());
					if (source == null)
					{
						state.ShowGrid = false;
						state.Query = Strings.aoh() + item.Level + Strings.Brz();
						break;
					}
					if (parts.Count == 0)
					{
						state.ShowGrid = false;
						state.Query = Strings.BSA();
						break;
					}
					// The allowed range is greater than 0 and at most 2000. For example, 0 and
					// 2000.5 are rejected and 2000 is accepted. NaN is rejected because every
					// comparison with it is false.
					if (item.Threshold.HasValue && !(item.Threshold.Value > 0.0 && item.Threshold.Value <= 2000.0))
					{
						state.ShowGrid = false;
						state.Query = Strings.Bpl();
						break;
					}
					// A file path or threshold is allowed only when the source has the one caption
					// that permits it.
					if ((item.FilePath.Length > 0 || item.Threshold.HasValue) && source.Caption != Strings.zZ())
					{
						state.ShowGrid = false;
						state.Query = Strings.BSa();
						break;
					}
					if (item.Threshold.HasValue && source.Remark.Length > 0)
					{
						state.Filter = state.Filter + Strings.BSB() + source.Remark + Strings.BSb();
					}
					break;
				}
				case string kind when kind == Strings.BRz():
				{
					Sample method = Enumerable.FirstOrDefault(document.Samples, (Sample candidate) => candidate.Index == item.Level);
					state.IsExpanded = true;
					state.Filter = Strings.BSC() + item.Level + ((method == null) ? Strings.q() : (Strings.eF() + ((method.Caption == Strings.zZ()) ? Strings.zZ() : method.Caption) + ((method.Unit.Length > 0) ? (Strings.dr() + method.Unit) : Strings.q()) + ((!method.Weight.HasValue) ? Strings.q() : (Strings.Bmy() + method.Weight.Value.ToString(Strings.KP(), Invariant))) + Strings.dt()));
					// Each method level may be set only once per batch. A repeat gets the same
					// message as a level that does not exist.
					if (method == null || methodLevels.Contains(item.Level))
					{
						state.ShowGrid = false;
						state.Query = Strings.aoh() + item.Level + Strings.Brz();
						break;
					}
					methodLevels.Add(item.Level);
					if (method.Remark.Length > 0)
					{
						state.Filter = state.Filter + Strings.BSc() + method.Remark + Strings.BSD();
					}
					break;
				}
				}
				// A rejected row never shows labels, whatever else set them.
				if (!state.ShowGrid)
				{
					state.ShowLabels = false;
				}
				results.Add(state);
			}
			return results;
		}
		public static string BuildReport(ProjectDocument document, IEnumerable<ViewState> states, string footer)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.AppendLine(Strings.BSd());
			// The timestamp uses local time, written with the invariant culture.
			stringBuilder.AppendLine(Strings.aPb() + DateTime.Now.ToString(Strings.BSE(), Invariant));
			stringBuilder.AppendLine(Strings.Bjw() + document.Title + Strings.BSe() + document.Author + ((document.Comment.Length > 0) ? (Strings.BSF() + document.Comment) : Strings.q()));
			stringBuilder.AppendLine();
			foreach (ViewState item in states)
			{
				// The status prefix depends on IsLoaded first, then ShowGrid, then ShowLabels.
				// Query and SortBy are appended only when not empty.
				stringBuilder.AppendLine(((!item.IsLoaded) ? ((!item.ShowGrid) ? Strings.BSg() : ((!item.ShowLabels) ? Strings.BSG() : Strings.BSf())) : Strings.BSH()) + item.Filter + ((item.Query.Length > 0) ? (Strings.QP() + item.Query) : Strings.q()) + ((item.SortBy.Length > 0) ? (Strings.QP() + item.SortBy) : Strings.q()));
			}
			stringBuilder.AppendLine();
			stringBuilder.AppendLine(Strings.BSh() + footer);
			stringBuilder.AppendLine(Strings.BSI());
			return stringBuilder.ToString();
		}
	}
}
