/*
 * Three Revit commands that open Windows Forms dialogs over the Revit window and report failures
 * in message boxes. ShowDialogCommand only shows a method-selection form. EquivalentLengthCommand
 * asks for head-loss settings, saves them, and then writes fitting parameters inside one
 * transaction that is rolled back if the analysis throws. ClearFamilyParametersCommand works only
 * in a family document. It asks for a name prefix and an image option, runs the family cleanup
 * behind a progress window, and can export a thumbnail. It then shows the combined text report in
 * a window from which the report can be saved to disk.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Calculator;
using Catalog;
using Hydraulics;
using Button = System.Windows.Forms.Button;
using Form = System.Windows.Forms.Form;
using Point = System.Drawing.Point;
using TextBox = System.Windows.Forms.TextBox;

namespace Geometry;

[Transaction(TransactionMode.ReadOnly)]
[Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
internal class ShowDialogCommand : IExternalCommand
{
	/// <summary>
	/// Construction calls LicenseScope.RequireActiveScope, the same check the other commands here
	/// make in their constructors.
	/// </summary>
	internal ShowDialogCommand()
	{
		LicenseScope.RequireActiveScope();
	}

	/// <summary>
	/// Declared read-only, so this command never opens a transaction; it only shows the form.
	/// </summary>
	public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
	{
		try
		{
			using (MethodSelectionForm form = new MethodSelectionForm())
			{
				try
				{
					// Tries to parent the form to the Revit main window so it stays on top of it;
					// if that throws, the form is shown again without an owner.
					form.ShowDialog(new Win32WindowWrapper(commandData.Application.MainWindowHandle));
				}
				catch
				{
					form.ShowDialog();
				}
			}
			return Result.Succeeded;
		}
		catch (Exception ex)
		{
			// Any exception from building or showing the form becomes a Failed result with its
			// message shown.
			MessageDialog.ShowMessage(Resources.Strings.rO(), Resources.Strings.Cpx() + ex.Message);
			return Result.Failed;
		}
	}
}
[Transaction(TransactionMode.Manual)]
[Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
internal class EquivalentLengthCommand : IExternalCommand
{
	private const string CommandTitle = "ALVARIX HIDRÁULICO — Comprimento equivalente";
	internal EquivalentLengthCommand() { LicenseScope.RequireActiveScope(); }

	public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
	{
			UIDocument uIDocument = commandData.Application.ActiveUIDocument;
			// Without an open project there is nothing to analyse, so the command stops as
			// Cancelled rather than Failed.
			if (uIDocument == null || uIDocument.Document == null)
			{
				MessageDialog.ShowMessage(Resources.Strings.CpY(), Resources.Strings.Cpy());
				return Result.Cancelled;
			}
			Document document = uIDocument.Document;
			if (document.IsFamilyDocument)
			{
				MessageDialog.ShowMessage(Resources.Strings.CpY(), Resources.Strings.CmH());
				return Result.Cancelled;
			}
			HeadLossSettings settings;
			// The dialog starts from the last saved settings, so each run reopens with what the
			// user chose before.
			using (HeadLossSettingsDialog dialog = new HeadLossSettingsDialog(HeadLossSettings.Load()))
			{
				DialogResult dialogResult;
				try
				{
					dialogResult = dialog.ShowDialog(new Win32WindowWrapper(commandData.Application.MainWindowHandle));
				}
				catch
				{
					dialogResult = dialog.ShowDialog();
				}
				// Closing the dialog or leaving it without settings cancels before anything is
				// saved or written.
				if (dialogResult != DialogResult.OK || dialog.CurrentSettings == null)
				{
					return Result.Cancelled;
				}
				settings = dialog.CurrentSettings;
			}
			// Settings are saved before the model is touched, so they persist even when the
			// analysis below fails.
			settings.Save();
			try
			{
				FittingParameterWriter writer = new FittingParameterWriter(document, settings);
				// The transaction name ends with the chosen reference name, which is what appears
				// in Revit's undo list.
				using (Transaction transaction = new Transaction(document, (Resources.Strings.CpZ() + settings.ReferenceName)))
				{
					transaction.Start();
					try
					{
						writer.AnalyzeFittings();
						transaction.Commit();
					}
					catch
					{
						// Rolls back only a transaction that is still open, then rethrows so the
						// outer catch reports the error.
						if (transaction.HasStarted() && !transaction.HasEnded())
						{
							transaction.RollBack();
						}
						throw;
					}
				}
				MessageDialog.ShowMessage(Resources.Strings.CpY(), writer.Summary + Resources.Strings.Cpz());
				return Result.Succeeded;
			}
			catch (Exception ex)
			{
				// The exception text is copied into message, which Revit shows alongside the
				// Failed result.
				message = ex.Message;
				MessageDialog.ShowMessage(Resources.Strings.CpY(), Resources.Strings.CQA() + ex.Message);
				return Result.Failed;
			}
	}
}
[Transaction(TransactionMode.Manual)]
internal class ClearFamilyParametersCommand : IExternalCommand
{
	internal ClearFamilyParametersCommand()
	{
		LicenseScope.RequireActiveScope();
	}

	public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
	{
		try
		{
			Document document = commandData.Application.ActiveUIDocument?.Document;
			// Accepts only family documents; a project or a missing document is refused with a
			// message.
			if ((object)document == null || !document.IsFamilyDocument)
			{
				MessageDialog.ShowMessage(Resources.Strings.BLJ(), Resources.Strings.CQa());
				return Result.Cancelled;
			}
			// The prefix starts from the value saved by the previous run and is saved again once
			// the dialog is accepted.
			string prefix = SettingsDialogHelper.LoadDefaultValue();
			bool exportImage = false;
			WindowHandleWrapper parentWindow = new WindowHandleWrapper(commandData.Application.MainWindowHandle);
			string dialogTitle = Resources.Strings.BLJ();
			string caption = Resources.Strings.CQB();
			string dialogMessage = Resources.Strings.CQb();
			List<Tuple<string, string>> buttons = new List<Tuple<string, string>>
			{
				Tuple.Create(Resources.Strings.CQC(), (string)null)
			};
            int imageSize = ThumbnailExporter.DefaultSize;
            // A negative return from the options dialog means it was dismissed, so nothing is
            // cleaned. The check-box label embeds the thumbnail size.
            if (SettingsDialogHelper.ShowOptionsDialog(parentWindow, dialogTitle, caption, dialogMessage, buttons, 0, ref prefix, Resources.Strings.CQc() + imageSize.ToString() + Resources.Strings.CQD(), ref exportImage) < 0)
			{
				return Result.Cancelled;
			}
			SettingsDialogHelper.SaveDefaultValue(prefix);
			string familyName = Path.GetFileNameWithoutExtension(document.Title ?? Resources.Strings.BwF());
			// The progress window's UpdateProgress is handed to CleanFamily as its callback, so
			// the cleanup drives the bar and status text.
			ParameterCleanupHelper.ProgressDialog progress = new ParameterCleanupHelper.ProgressDialog(Resources.Strings.BLJ());
			FamilyCleaner.CleanupReport report;
			try
			{
				progress.Show(new WindowHandleWrapper(commandData.Application.MainWindowHandle));
				progress.UpdateProgress(Resources.Strings.BLK(), 0);
				report = FamilyCleaner.CleanFamily(document, progress.UpdateProgress, null, 0, null);
			}
			finally
			{
				// Closing and disposing the progress window may fail after an error; those
				// failures are swallowed so the cleanup result or exception is not masked.
				try
				{
					progress.Close();
					progress.Dispose();
				}
				catch
				{
				}
			}
			string reportText = FamilyCleaner.BuildReport(report);
			// A non-empty prefix adds a header to the report showing the name the family would get
			// with the prefix.
			if (prefix.Length > 0)
			{
				string cleanName = FamilyCleaner.SimplifyName(familyName, null);
				char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
				// Every character invalid in a file name becomes '_'; for example "Tubo:PVC"
				// becomes "Tubo_PVC".
				foreach (char oldChar in invalidFileNameChars)
				{
					cleanName = cleanName.Replace(oldChar, '_');
				}
				if (string.IsNullOrWhiteSpace(cleanName))
				{
					cleanName = Resources.Strings.BwF();
				}
				string prefixedName = SettingsDialogHelper.EnsurePrefix(prefix, cleanName);
				// The header notes whether EnsurePrefix left the name unchanged, and whether an
				// image is to be exported. It goes above the cleanup report.
				reportText = FamilyCleaner.RemoveExcludedWords(Resources.Strings.CQd() + prefix + ((prefixedName == cleanName) ? Resources.Strings.CQE() : Resources.Strings.q()) + Resources.Strings.CQe() + prefixedName + Resources.Strings.BGf() + (exportImage ? Resources.Strings.CQF() : Resources.Strings.q()) + Resources.Strings.Kc()) + reportText;
			}
			if (exportImage)
			{
				// The image folder is a subfolder of an existing reports folder when one is found;
				// any error there falls back to the default reports folder.
				string outputFolder = null;
				try
				{
					string reportsRoot = ReportPaths.FindExistingReportsFolder();
					if (reportsRoot != null)
					{
						outputFolder = Path.Combine(reportsRoot, Resources.Strings.Vc(), Resources.Strings.CQf());
					}
				}
				catch
				{
				}
				if (outputFolder == null)
				{
					outputFolder = Path.Combine(ReportPaths.DefaultReportsFolder(), Resources.Strings.CQf());
				}
				string imageName = FamilyCleaner.SimplifyName(familyName, null);
				if (string.IsNullOrWhiteSpace(imageName))
				{
					imageName = Resources.Strings.BwF();
				}
				char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
				
				foreach (char oldChar in invalidFileNameChars)
				{
					imageName = imageName.Replace(oldChar, '_');
				}
				// The image name gets the same prefix as the report header, so the file and the
				// family name match.
				imageName = SettingsDialogHelper.EnsurePrefix(prefix, imageName);
				string imagePath = Path.Combine(outputFolder, imageName + Resources.Strings.T());
				List<string> noRemovido = new List<string>();
				string Conclusao;
				try
				{
					// Names that could not be removed are collected in noRemovido and listed under
					// the image line. An export exception becomes a failure line instead of
					// stopping the command.
					Conclusao = ThumbnailExporter.ExportThumbnail(document, imagePath, true, imageSize, noRemovido, familyName);
				}
				catch (Exception ex)
				{
					Conclusao = Resources.Strings.BLs() + ex.Message;
				}
				// The image path is omitted when the result starts with either of the two marker
				// strings. Otherwise it is appended. This section is placed above everything else
				// in the report.
				reportText = Resources.Strings.CQG() + Conclusao + ((Conclusao.StartsWith(Resources.Strings.aaA()) || Conclusao.StartsWith(Resources.Strings.CQg())) ? Resources.Strings.q() : (Resources.Strings.sM() + imagePath)) + Resources.Strings.Kc() + string.Join(Resources.Strings.q(), System.Linq.Enumerable.Select(noRemovido, (string n) => Resources.Strings.Eu() + FamilyCleaner.RemoveExcludedWords(n) + Resources.Strings.Kc())) + reportText;
			}
			ShowTextReport(Resources.Strings.BLJ(), reportText, Resources.Strings.CQH());
			return Result.Succeeded;
		}
		catch (Exception ex2)
		{
			message = ex2.Message;
			return Result.Failed;
		}
	}

	/// <summary>
	/// Writes a report to a file chosen by the user and returns its path, or null if the user
	/// cancels or writing fails.
	/// </summary>
	private static string SaveReport(IWin32Window owner, string content, string filePrefix = "LimparFamilia_")
	{
		string folder = null;
		try
		{
			// Uses an existing reports folder plus a subfolder, creating the subfolder. Any error
			// there, or no reports folder, falls back to My Documents.
			string reportsRoot = ReportPaths.FindExistingReportsFolder();
			if (reportsRoot != null)
			{
				folder = Path.Combine(reportsRoot, Resources.Strings.Vc());
				Directory.CreateDirectory(folder);
			}
		}
		catch
		{
			folder = null;
		}
		if (folder == null)
		{
			folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
		}
		SaveFileDialog dialog = new SaveFileDialog();
		try
		{
			dialog.Title = Resources.Strings.Bax();
			dialog.Filter = Resources.Strings.Bby();
			dialog.DefaultExt = Resources.Strings.Bse();
			dialog.AddExtension = true;
	        dialog.OverwritePrompt = true;
			dialog.InitialDirectory = folder;
			// The suggested name is the prefix followed by the current time in the format from the
			// resource string, so repeated saves get distinct names.
			dialog.FileName = filePrefix + DateTime.Now.ToString(Resources.Strings.dC()) + Resources.Strings.oP();
			if (dialog.ShowDialog(owner) != DialogResult.OK)
			{
				return null;
			}
			try
			{
				// Writes UTF-8 with a byte-order mark.
				File.WriteAllText(dialog.FileName, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
				MessageBox.Show(owner, Resources.Strings.CQh() + dialog.FileName, Resources.Strings.BLJ(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				return dialog.FileName;
			}
			catch (Exception ex)
			{
				MessageBox.Show(owner, Resources.Strings.CQI() + ex.Message, Resources.Strings.BLJ(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return null;
			}
		}
		finally
		{
			if ((object)dialog != null)
			{
				((IDisposable)dialog).Dispose();
			}
		}
	}

	/// <summary>
	/// Shows the report modally in a read-only, non-wrapping text box. It returns the path of the
	/// last successful save, or null if nothing was saved.
	/// </summary>
	internal static string ShowTextReport(string title, string content, string filePrefix = "LimparFamilia_")
	{
		string savedPath = null;
		Form form = new Form();
		form.Text = title;
				form.Width =	0x2F8;
		form.Height =	600;
		form.StartPosition = FormStartPosition.CenterScreen;
			try
			{
								// The text box is anchored on all four sides, so it grows with the
								// window while the buttons stay at the bottom right.
								TextBox textBox = new TextBox
					{
						Multiline = true,
						ReadOnly = true,
						ScrollBars = ScrollBars.Both,
						WordWrap = false,
						Text = content,
						Font = new Font(Resources.Strings.NA(), 9f),
						Location = new Point(10, 10),
						Size = new Size(724, 500),
						Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right)
					};
				Button button = new Button
					{
						Text = Resources.Strings.Dx(),
						DialogResult = DialogResult.OK,
						Location = new Point(654, 520),
						Anchor = (AnchorStyles.Bottom | AnchorStyles.Right)
					};
				Button button2 = new Button
					{
						Text = Resources.Strings.Bax(),
						Size = new Size(120, 23),
						Location = new Point(526, 520),
						Anchor = (AnchorStyles.Bottom | AnchorStyles.Right)
					};
				// Each click can save again. A cancelled or failed save leaves savedPath
				// unchanged, keeping any earlier successful path.
				button2.Click += (s, e) =>
				{
					string path = SaveReport(form, content, filePrefix);
					if (path != null)
					{
						savedPath = path;
					}
				};
				form.Controls.Add(textBox);
				form.Controls.Add(button2);
				form.Controls.Add(button);
					// AcceptButton lets Enter close the window with OK.
					form.AcceptButton = button;
					form.ShowDialog();
			}
			finally
			{
				if ((object)form != null)
				{
					((IDisposable)form).Dispose();
				}
			}
		return savedPath;
	}

	/// <summary>
	/// Adapts a raw window handle to IWin32Window, so WinForms dialogs can take the Revit main
	/// window as owner.
	/// </summary>
	private sealed class WindowHandleWrapper : IWin32Window
	{
		private readonly nint handle;

		public System.IntPtr Handle
		{
			get
			{
				return handle;
			}
		}

		public WindowHandleWrapper(nint handle)
		{
			this.handle = handle;
		}
	}
}
