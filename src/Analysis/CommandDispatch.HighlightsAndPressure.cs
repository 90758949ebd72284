/*
 * Runs Revit commands that describe the current selection, color and optionally isolate elements
 * in the active view, undo those highlights, and run a pressure solver whose report is turned into
 * a compact summary. Each command returns nested dictionaries built by passing alternating key and
 * value entries to ToDictionary. Highlighting and clearing share the DeferredItems list of
 * ElementHandle records, one per document and view. HighlightElements stores each element's
 * original overrides there before changing them. ClearHighlights restores those originals and
 * removes the records, so it only has work to do after a highlight has run.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Interop;

namespace Analysis
{
	internal static partial class CommandDispatch
	{
		/// <summary>
		/// Reads at most 500 selected ids and skips ids that no longer resolve to an element. The
		/// item count can therefore be lower than the selection count even when fewer than 500 are
		/// selected. For example, 600 selected ids give 500 items at most.
		/// </summary>
		private static object DescribeSelection(UIDocument uiDocument, Document document)
		{
			ICollection<ElementId> selectedIds = uiDocument.Selection.GetElementIds();
			List<object> items = new List<object>();
			foreach (ElementId id in selectedIds.Take(500))
			{
				Element element = document.GetElement(id);
				if (element == null)
				{
					continue;
				}
				Dictionary<string, object> item = ToDictionary(new object[]
				{
					Resources.Strings.Bgr(), id.Value,
					Resources.Strings.aAi(), GetCategoryName(element),
					Resources.Strings.akK(), TruncateText(element.Name)
				});
				// Pipes also get their diameter through ToMillimeters and their system name, which
				// is null when there is no system. Any exception here is swallowed, so the item
				// still goes into the list with only the keys set before the failure.
				Pipe pipe = element as Pipe;
				if (pipe != null)
				{
					try
					{
						item[Resources.Strings.Cur()] = ToMillimeters(pipe.Diameter);
						item[Resources.Strings.aTd()] = pipe.MEPSystem?.Name;
					}
					catch
					{
					}
				}
				items.Add(item);
			}
			// The third entry is true whenever selected ids outnumber items, whether from the 500
			// cap or from skipped ids.
			return ToDictionary(new object[]
			{
				Resources.Strings.aum(), selectedIds.Count,
				Resources.Strings.CRC(), items.Count,
				Resources.Strings.CxY(), selectedIds.Count > items.Count,
				Resources.Strings.CxN(), items
			});
		}

		/// <summary>
		/// Prunes records whose document is null or no longer valid before searching, so the Equals
		/// call in the lookup never runs on a null document. Returns null when no record matches
		/// and create is false. When every caller goes through here, there is one record per
		/// document and view pair.
		/// </summary>
		private static ElementHandle GetOrCreateViewState(Document document, long viewId, bool create, string viewName)
		{
			DeferredItems.RemoveAll(h => h.Document == null || !h.Document.IsValidObject);
			ElementHandle state = DeferredItems.FirstOrDefault(h => h.Document.Equals(document) && h.ViewId == viewId);
			if (state == null && create)
			{
				state = new ElementHandle();
				state.Document = document;
				state.ViewId = viewId;
				state.Name = viewName;
				DeferredItems.Add(state);
			}
			return state;
		}

		/// <summary>
		/// A blank value gives red. Named colors are matched after trimming and lowercasing, and
		/// each branch accepts two or three resource names. Anything else must be exactly six hex
		/// digits, optionally after the prefix resource. For example, "00ff80" parses to 0x00FF80
		/// and gives (0, 255, 128). All other input throws, quoting at most 30 characters of the
		/// text.
		/// </summary>
		private static Color ResolveColor(string text)
		{
			if (string.IsNullOrWhiteSpace(text))
			{
				return new Color(255, 0, 0);
			}
			string name = text.Trim().ToLowerInvariant();
			if (name == Resources.Strings.CzS() || name == Resources.Strings.Czs())
			{
				return new Color(255, 0, 0);
			}
			if (name == Resources.Strings.CzT() || name == Resources.Strings.Czt())
			{
				return new Color(0, 170, 0);
			}
			if (name == Resources.Strings.aUD() || name == Resources.Strings.Czv())
			{
				return new Color(0, 90, 255);
			}
			if (name == Resources.Strings.CzY() || name == Resources.Strings.CzZ())
			{
				return new Color(255, 210, 0);
			}
			if (name == Resources.Strings.Czy() || name == Resources.Strings.Czz())
			{
				return new Color(255, 128, 0);
			}
			if (name == Resources.Strings.CzW() || name == Resources.Strings.cAA())
			{
				return new Color(140, 0, 200);
			}
			if (name == Resources.Strings.CzU() || name == Resources.Strings.Czw())
			{
				return new Color(0, 200, 220);
			}
			if (name == Resources.Strings.CzX() || name == Resources.Strings.Czx() || name == Resources.Strings.aUa())
			{
				return new Color(255, 0, 200);
			}
			if (name == Resources.Strings.Czu() || name == Resources.Strings.CzV())
			{
				return new Color(0, 0, 0);
			}
			// Drops one leading character when the text starts with the prefix resource, leaving
			// only the digits to parse.
			if (name.StartsWith(Resources.Strings.Kz()))
			{
				name = name.Substring(1);
			}
			int rgb;
			// The length check matters because a hex parse alone would also accept shorter input
			// such as "ff". Requiring six digits makes the value fit exactly three bytes.
			if (name.Length == 6 && int.TryParse(name, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb))
			{
				return new Color((byte)(rgb >> 16), (byte)((rgb >> 8) & 255), (byte)(rgb & 255));
			}
			throw new AssistantException(Resources.Strings.cAa() + global::Geometry.AssistantSession.Truncate(text, 30) + Resources.Strings.cAB());
		}

		/// <summary>
		/// Returns the first fill pattern that is both solid and a drafting pattern. Patterns that
		/// throw while being read are skipped. InvalidElementId means no such pattern exists, and
		/// the caller then colors lines only.
		/// </summary>
		private static ElementId FindSolidFillPatternId(Document document)
		{
			foreach (FillPatternElement patternElement in new FilteredElementCollector(document).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>())
			{
				try
				{
					FillPattern pattern = patternElement.GetFillPattern();
					if (pattern.IsSolidFill && pattern.Target == FillPatternTarget.Drafting)
					{
						return patternElement.Id;
					}
				}
				catch
				{
				}
			}
			return ElementId.InvalidElementId;
		}

		/// <summary>
		/// Requires 1 to 2000 ids, each convertible to a positive long, and rejects unknown
		/// argument keys. Color and isolate are parsed before the read-only and view checks, so a
		/// bad color fails first. Only ids found among non-type elements of the active view are
		/// targeted, and the rest are reported as missing. The change needs a Yes in a confirmation
		/// dialog and an uncancelled context.
		/// </summary>
		private static object HighlightElements(UIDocument uiDocument, Document document, Dictionary<string, object> args, RevitDispatcher.DispatchContext context)
		{
			ValidateKeys(args, new string[] { Resources.Strings.Cxa(), Resources.Strings.Cyr(), Resources.Strings.CZq() });
			object[] rawIds = args.ContainsKey(Resources.Strings.Cxa()) ? args[Resources.Strings.Cxa()] as object[] : null;
			if (rawIds == null || rawIds.Length == 0)
			{
				throw new AssistantException(Resources.Strings.cAb());
			}
			if (rawIds.Length > 2000)
			{
				throw new AssistantException(Resources.Strings.cAC() + 2000.ToString() + Resources.Strings.cAc());
			}
			List<long> ids = new List<long>();
			foreach (object raw in rawIds)
			{
				long id;
				if (!TryConvertToLong(raw, out id) || id <= 0L)
				{
					throw new AssistantException(Resources.Strings.cAD());
				}
				ids.Add(id);
			}
			// Duplicates are removed after the 2000 limit is checked, so repeated ids still count
			// toward that limit.
			ids = ids.Distinct().ToList();
			Color color = ResolveColor(ReadOptionalString2(args, Resources.Strings.Cyr()));
			bool isolate = ReadOptionalBool(args, Resources.Strings.CZq(), false);
			if (document.IsReadOnly)
			{
				throw new AssistantException(Resources.Strings.cAd());
			}
			View view = uiDocument.ActiveView;
			if (view == null || view.IsTemplate || !view.AreGraphicsOverridesAllowed())
			{
				throw new AssistantException(Resources.Strings.cAE());
			}
			HashSet<long> visibleIds;
			try
			{
				// A collector scoped to the view yields the elements shown in it. Any failure is
				// rethrown with its message added.
				visibleIds = new HashSet<long>(new FilteredElementCollector(document, view.Id).WhereElementIsNotElementType().ToElementIds().Select(elementId => elementId.Value));
			}
			catch (Exception ex)
			{
				throw new AssistantException(Resources.Strings.cAe() + ex.Message);
			}
			List<ElementId> targets = new List<ElementId>();
			List<long> missing = new List<long>();
			foreach (long id in ids)
			{
				if (visibleIds.Contains(id))
				{
					targets.Add(new ElementId(id));
				}
				else
				{
					missing.Add(id);
				}
			}
			// Throws only when none of the requested ids appears in the view. Partial matches
			// continue, and the missing ids are listed.
			if (targets.Count == 0)
			{
				throw new AssistantException(string.Concat(new string[]
				{
					Resources.Strings.cAF(),
					ids.Count.ToString(),
					Resources.Strings.cAf(),
					view.Name,
					Resources.Strings.up()
				}));
			}
			string hex = Resources.Strings.Kz() + color.Red.ToString(Resources.Strings.aYY()) + color.Green.ToString(Resources.Strings.aYY()) + color.Blue.ToString(Resources.Strings.aYY());
			global::Hydraulics.MessageDialog dialog = new global::Hydraulics.MessageDialog(Resources.Strings.Cxr());
			dialog.MainInstruction = string.Concat(new string[]
			{
				Resources.Strings.cAG(),
				targets.Count.ToString(),
				Resources.Strings.cAg(),
				FormatInlineValue(view.Name),
				Resources.Strings.CYV()
			});
			dialog.MainContent = string.Concat(new string[]
			{
				Resources.Strings.cAH(),
				hex,
				isolate ? Resources.Strings.cAh() : Resources.Strings.q(),
				missing.Count <= 0 ? Resources.Strings.q() : Resources.Strings.Lz() + missing.Count.ToString() + Resources.Strings.cAI(),
				Resources.Strings.cAi()
			});
			// No is the default button, and any result other than Yes aborts before the document
			// is touched.
			dialog.CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No;
			dialog.DefaultButton = TaskDialogResult.No;
			if (dialog.Show() != TaskDialogResult.Yes)
			{
				throw new AssistantException(Resources.Strings.CxS());
			}
			// Checked after the modal dialog, because the context can be cancelled while the
			// dialog is open.
			if (context.IsCancelled())
			{
				throw new AssistantException(Resources.Strings.Cxs());
			}
			ElementId solidFillId = FindSolidFillPatternId(document);
			OverrideGraphicSettings overrides = new OverrideGraphicSettings();
			overrides.SetProjectionLineColor(color);
			overrides.SetCutLineColor(color);
			// Without a solid fill pattern, only the projection and cut line colors change.
			if (solidFillId != ElementId.InvalidElementId)
			{
				overrides.SetSurfaceForegroundPatternId(solidFillId);
				overrides.SetSurfaceForegroundPatternColor(color);
				overrides.SetSurfaceForegroundPatternVisible(true);
				overrides.SetCutForegroundPatternId(solidFillId);
				overrides.SetCutForegroundPatternColor(color);
				overrides.SetCutForegroundPatternVisible(true);
			}
			// The record is created before any override is attempted, so it stays registered even
			// if every override below fails.
			ElementHandle state = GetOrCreateViewState(document, view.Id.Value, true, view.Name);
			int applied = 0;
			using (TransactionGroup transactionGroup = new TransactionGroup(document, Resources.Strings.CxT()))
			{
				transactionGroup.Start();
				using (Transaction transaction = new Transaction(document, Resources.Strings.cAJ()))
				{
					transaction.Start();
					foreach (ElementId target in targets)
					{
						try
						{
							// Only the first original is kept. Highlighting the same element again
							// later still restores its pre-highlight settings, not the earlier
							// highlight color.
							if (!state.Overrides.ContainsKey(target.Value))
							{
								state.Overrides[target.Value] = view.GetElementOverrides(target);
							}
							view.SetElementOverrides(target, overrides);
							// Counts only successful overrides. Elements that throw are skipped
							// silently.
							applied++;
						}
						catch
						{
						}
					}
					// Isolation uses every target, including any whose override failed. IsEnabled
					// tells ClearHighlights to end the temporary hide/isolate mode later.
					if (isolate)
					{
						view.IsolateElementsTemporary(targets);
						state.IsEnabled = true;
					}
					transaction.Commit();
				}
				// Assimilate merges the group into a single undo step.
				transactionGroup.Assimilate();
			}
			// The missing list is capped at 50 ids in the result, and the hex string reports the
			// color actually applied.
			return ToDictionary(new object[]
			{
				Resources.Strings.CRc(), applied,
				Resources.Strings.cAj(), missing.Take(50).ToList(),
				Resources.Strings.ts(), view.Name,
				Resources.Strings.Bej(), hex,
				Resources.Strings.cAK(), isolate,
				Resources.Strings.CRd(), applied.ToString() + Resources.Strings.cAk() + view.Name + Resources.Strings.F()
			});
		}

		/// <summary>
		/// With matchAll, every record for this document is processed. Otherwise only the active
		/// view's record is processed, and with no active view nothing matches. With no records it
		/// returns a zero count before the read-only check. Records whose view no longer resolves
		/// are removed without restoring anything. Removal is safe during the loop because the loop
		/// walks the copied states list, not DeferredItems.
		/// </summary>
		private static object ClearHighlights(UIDocument uiDocument, Document document, bool matchAll)
		{
			View view = uiDocument.ActiveView;
			List<ElementHandle> states = DeferredItems
				.Where(h => h.Document != null && h.Document.IsValidObject && h.Document.Equals(document))
				.Where(h => matchAll || (view != null && h.ViewId == view.Id.Value))
				.ToList();
			if (states.Count == 0)
			{
				return ToDictionary(new object[]
				{
					Resources.Strings.CRD(), 0,
					Resources.Strings.CRd(), Resources.Strings.cAL() + (matchAll ? Resources.Strings.cAM() : Resources.Strings.cAl())
				});
			}
			if (document.IsReadOnly)
			{
				throw new AssistantException(Resources.Strings.cAd());
			}
			int restored = 0;
			List<string> viewNames = new List<string>();
			using (TransactionGroup transactionGroup = new TransactionGroup(document, Resources.Strings.CxT()))
			{
				transactionGroup.Start();
				using (Transaction transaction = new Transaction(document, Resources.Strings.cAm()))
				{
					transaction.Start();
					foreach (ElementHandle state in states)
					{
						View stateView = document.GetElement(new ElementId(state.ViewId)) as View;
						if (stateView == null)
						{
							DeferredItems.Remove(state);
						}
						else
						{
							// Saved overrides are restored only for elements that still exist.
							// restored counts elements across all processed views.
							foreach (KeyValuePair<long, OverrideGraphicSettings> entry in state.Overrides)
							{
								try
								{
									if (document.GetElement(new ElementId(entry.Key)) != null)
									{
										stateView.SetElementOverrides(new ElementId(entry.Key), entry.Value);
										restored++;
									}
								}
								catch
								{
								}
							}
							// Temporary hide/isolate is ended only for views that
							// HighlightElements isolated, and only while that mode is still
							// active.
							if (state.IsEnabled)
							{
								try
								{
									if (stateView.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
									{
										stateView.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
									}
								}
								catch
								{
								}
							}
							// viewNames lists only the views that were found, so it can be shorter
							// than the number of records processed.
							viewNames.Add(stateView.Name);
							DeferredItems.Remove(state);
						}
					}
					transaction.Commit();
				}
				transactionGroup.Assimilate();
			}
			return ToDictionary(new object[]
			{
				Resources.Strings.CRD(), restored,
				Resources.Strings.cAN(), viewNames,
				Resources.Strings.CRd(), restored.ToString() + Resources.Strings.cAn() + viewNames.Count.ToString() + Resources.Strings.cAO()
			});
		}

		/// <summary>
		/// Rounds to two decimals, for example 3.14159 gives 3.14. NaN and infinities become 0 so
		/// the result always holds a finite number.
		/// </summary>
		private static double RoundToHundredths(double value)
		{
			if (!double.IsNaN(value) && !double.IsInfinity(value))
			{
				return Math.Round(value, 2);
			}
			return 0d;
		}

		/// <summary>
		/// Rejects family and read-only documents, then asks for confirmation. Settings entries 15,
		/// 16 and 23 only change the dialog wording here, and the whole settings object goes to the
		/// solver. The solver runs inside a transaction group that is assimilated on success and
		/// rolled back on failure. The report is written to a file and condensed after the group
		/// has closed.
		/// </summary>
		private static object RunPressureAnalysis(UIApplication uiApplication, Document document, RevitDispatcher.DispatchContext context)
		{
			if (document.IsFamilyDocument)
			{
				throw new AssistantException(Resources.Strings.cAo());
			}
			if (document.IsReadOnly)
			{
				throw new AssistantException(Resources.Strings.cAd());
			}
			global::Catalog.SettingsStore settings = global::Catalog.SettingsStore.Load();
			List<object> values = settings.GetValues();
			// Each flag is false when the list is too short or the entry is not a bool.
			bool option15 = values.Count > 15 && values[15] is bool value15 && value15;
			bool option16 = values.Count > 16 && values[16] is bool value16 && value16;
			bool option23 = values.Count > 23 && values[23] is bool value23 && value23;
			string viewName = uiApplication.ActiveUIDocument?.ActiveView?.Name ?? Resources.Strings.Ke();
			global::Hydraulics.MessageDialog dialog = new global::Hydraulics.MessageDialog(Resources.Strings.Cxr());
			dialog.MainInstruction = Resources.Strings.cAP();
			dialog.MainContent = string.Concat(new string[]
			{
				Resources.Strings.cAp(),
				option15 ? Resources.Strings.cAq() : Resources.Strings.cAQ(),
				option23 ? string.Concat(Resources.Strings.cAR(), FormatInlineValue(viewName), Resources.Strings.BNA()) : Resources.Strings.q(),
				option16 ? Resources.Strings.cAr() : Resources.Strings.q(),
				Resources.Strings.cAS()
			});
			dialog.CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No;
			dialog.DefaultButton = TaskDialogResult.No;
			if (dialog.Show() != TaskDialogResult.Yes)
			{
				throw new AssistantException(Resources.Strings.CxS());
			}
			if (context.IsCancelled())
			{
				throw new AssistantException(Resources.Strings.Cxs());
			}
			global::Calculator.ReportBuilder report;
			using (TransactionGroup transactionGroup = new TransactionGroup(document, Resources.Strings.CxT()))
			{
				transactionGroup.Start();
				try
				{
					// Tries to parent the progress dialog to the Revit main window, then falls
					// back to showing it unparented. A failure of both is ignored so the solver
					// still runs.
					global::Geometry.ParameterCleanupHelper.ProgressDialog progress = new global::Geometry.ParameterCleanupHelper.ProgressDialog(Resources.Strings.cAs(), Resources.Strings.CQR());
					try
					{
						try
						{
							progress.Show(new OwnerWindow(uiApplication.MainWindowHandle));
						}
						catch
						{
							try
							{
								progress.Show();
							}
							catch
							{
							}
						}
						// The solver reports its progress through the dialog's UpdateProgress
						// callback.
						report = global::Geometry.PressureAlvarixCommand.RunSolver(document, settings, new Action<string, int>(progress.UpdateProgress));
					}
					finally
					{
						// Runs even when the solver throws, so the progress dialog is always
						// closed before any rollback.
						try
						{
							progress.Close();
							progress.Dispose();
						}
						catch
						{
						}
					}
					transactionGroup.Assimilate();
				}
				catch (Exception ex)
				{
					// Rolls back only a group that is still open. Every failure is rethrown with
					// its message prefixed.
					if (transactionGroup.HasStarted() && !transactionGroup.HasEnded())
					{
						transactionGroup.RollBack();
					}
					throw new AssistantException(string.Concat(Resources.Strings.cAT(), ex.Message));
				}
			}
			// A copy of the report's notes is passed to WriteOutputFile, and this same list
			// supplies the notes in the result.
			List<string> notes = new List<string>(report.Notes);
			string outputPath = global::Geometry.PressureAlvarixCommand.WriteOutputFile(report, notes);
			global::Catalog.Table table = report.BuildSummary2();
			List<global::Catalog.SampleResult> results = report.BuildResults();
			if (results == null)
			{
				results = new List<global::Catalog.SampleResult>();
			}
			Func<string, bool> nameTest = text => !string.IsNullOrWhiteSpace(text);
			List<object> groups = new List<object>();
			// Results are grouped by label in ordinal order. Each group shows its lowest-Minimum
			// entry and up to 30 entries with a non-blank category, sorted by Minimum. For
			// example, minimums 2.5, 1.2 and 3.0 make the 1.2 entry the first one.
			foreach (IGrouping<string, global::Catalog.SampleResult> group in results.GroupBy(r => r.Label).OrderBy(g => g.Key, StringComparer.Ordinal))
			{
				global::Catalog.SampleResult first = group.OrderBy(r => r.Minimum).First();
				List<global::Catalog.SampleResult> flagged = group.Where(r => nameTest(r.Category)).OrderBy(r => r.Minimum).ToList();
				groups.Add(ToDictionary(new object[]
				{
					Resources.Strings.auO(), group.Key,
					Resources.Strings.BUC(), group.Count(),
					Resources.Strings.cAt(), ToDictionary(new object[]
					{
						Resources.Strings.Bgr(), first.Id,
						Resources.Strings.akK(), Truncate(first.Code, 120),
						Resources.Strings.cAU(), RoundToHundredths(first.Minimum),
						Resources.Strings.akS(), first.Category
					}),
					Resources.Strings.cAu(), flagged.Count,
					Resources.Strings.cAV(), flagged.Take(30).Select(r => (object)ToDictionary(new object[]
					{
						Resources.Strings.Bgr(), r.Id,
						Resources.Strings.akK(), Truncate(r.Code, 120),
						Resources.Strings.cAU(), RoundToHundredths(r.Minimum)
					})).ToArray()
				}));
			}
			List<ValueTuple<long, string, string, string, double>> matches = report.FindMatches();
			// Only matches with a positive fifth value are listed, capped at 30. The others are
			// reported only as a count.
			List<ValueTuple<long, string, string, string, double>> relevant = matches.Where(t => t.Item5 > 0.0).ToList();
			Func<string, bool> hasText = text => !string.IsNullOrWhiteSpace(text);
			return ToDictionary(new object[]
			{
				Resources.Strings.CRd(), Resources.Strings.cAv(),
				Resources.Strings.cAW(), groups.ToArray(),
				Resources.Strings.cAw(), relevant.Count,
				Resources.Strings.cAX(), relevant.Take(30).Select(t => (object)ToDictionary(new object[]
				{
					Resources.Strings.Bgr(), t.Item1,
					Resources.Strings.akK(), Truncate(t.Item2, 120),
					Resources.Strings.akS(), t.Item3,
					Resources.Strings.cAU(), RoundToHundredths(t.Item5)
				})).ToArray(),
				Resources.Strings.cAx(), matches.Count - relevant.Count,
				Resources.Strings.cAY(), ToDictionary(new object[]
				{
					Resources.Strings.cAy(), RoundToHundredths(table.Width),
					Resources.Strings.cAZ(), RoundToHundredths(table.Height),
					Resources.Strings.cAz(), RoundToHundredths(table.Spacing),
					Resources.Strings.caA(), RoundToHundredths(table.Margin)
				}),
				Resources.Strings.caa(), notes.Where(hasText).Select(text => (object)Truncate(text.Trim(), 120)).Take(40).ToArray(),
				Resources.Strings.BHb(), report.Alerts.Where(text => !string.IsNullOrWhiteSpace(text)).Take(15).Select(text => (object)Truncate(text, 120)).ToArray(),
				Resources.Strings.caB(), outputPath
			});
		}

		/// <summary>
		/// Delegates to the shared truncation helper, with 120 characters as the default limit.
		/// </summary>
		private static string Truncate(string text, int maxLength = 120)
		{
			return global::Geometry.AssistantSession.Truncate(text, maxLength);
		}

		/// <summary>
		/// A null value becomes the q resource string. Other values are converted with the
		/// invariant culture, then cleaned to a single line of at most 60 characters.
		/// </summary>
		private static string FormatInlineValue(object value)
		{
			return global::Analysis.TextFormatter.CleanSingleLine(value == null ? Resources.Strings.q() : Convert.ToString(value, CultureInfo.InvariantCulture), 60);
		}

		/// <summary>
		/// Per document and view state for highlights: Overrides maps element id values to the
		/// settings they had before their first highlight, and IsEnabled records that the view was
		/// isolated.
		/// </summary>
		internal sealed class ElementHandle
		{
			public Document Document;

			public long ViewId;

			public string Name;

			public Dictionary<long, OverrideGraphicSettings> Overrides = new Dictionary<long, OverrideGraphicSettings>();

			public bool IsEnabled;
		}

		/// <summary>
		/// Wraps a native window handle as a WinForms owner so the progress dialog can be shown
		/// over the Revit main window.
		/// </summary>
		internal sealed class OwnerWindow : System.Windows.Forms.IWin32Window
		{
			public OwnerWindow(IntPtr handle)
			{
				this.handle = handle;
			}

			public IntPtr Handle
			{
				get
				{
					return this.handle;
				}
			}

			public readonly IntPtr handle;
		}
	}
}
