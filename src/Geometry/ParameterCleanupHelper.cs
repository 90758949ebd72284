/*
 * Support types for family-parameter cleanup. ProgressDialog is a small non-activating window that
 * a long-running job updates through UpdateProgress and polls through IsCancelRequested. The
 * Cancel button only raises a flag; the job has to check it and stop by itself.
 * FailureWarningSuppressor is a Revit failure preprocessor that deletes warnings and rolls the
 * transaction back if any failure is more serious or cannot be handled.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Color = System.Drawing.Color;
using Form = System.Windows.Forms.Form;
using Point = System.Drawing.Point;

namespace Geometry;

public class ParameterCleanupHelper
{
    internal const string Title = "ALVARIX - Limpar parâmetros por lista";

	/// <summary>
	/// Non-modal progress window with no close box; cancelling goes only through its button.
	/// </summary>
	internal sealed class ProgressDialog : Form
	{
	private readonly Label statusLabel;
	private readonly ProgressBar progressBar;
	private readonly Button cancelButton;
	private bool cancelRequested;

	public bool IsCancelRequested() { return this.cancelRequested; }
	private void SetCancelRequested(bool value) { this.cancelRequested = value; }

	/// <summary>
	/// Returning true lets the window appear without taking focus from Revit.
	/// </summary>
	protected override bool ShowWithoutActivation { get => true; }

	public ProgressDialog(string title, string heading = null)
	{
		this.Text = title;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		ControlBox = false;
		ShowInTaskbar = false;
		TopMost = false;
		StartPosition = FormStartPosition.CenterScreen;
		ClientSize = new Size(480, 130);
		BackColor = Color.White;
		Controls.Add(new Label { Text = heading ?? Resources.Strings.cQQ(), Location = new Point(14, 12), AutoSize = true, Font = new Font(Resources.Strings.cT(), 11f, FontStyle.Bold), ForeColor = Color.FromArgb(20, 40, 90) });
		this.statusLabel = new Label { Text = Resources.Strings.BLK(), Location = new Point(16, 42), Size = new Size(450, 18), Font = new Font(Resources.Strings.cT(), 9f), AutoEllipsis = true };
		this.progressBar = new ProgressBar { Location = new Point(16, 64), Size = new Size(448, 18), Minimum = 0, Maximum = 100, Style = ProgressBarStyle.Continuous };
		this.cancelButton = new Button { Text = Resources.Strings.Lk(), Location = new Point(384, 96), Size = new Size(80, 24) };
		this.cancelButton.Click += OnCancelClicked;
		Controls.Add(this.statusLabel);
		Controls.Add(this.progressBar);
		Controls.Add(this.cancelButton);
	}
	/// <summary>
	/// Clamps the percentage to 0–100 (150 shows as 100, -5 as 0). DoEvents pumps messages so a
	/// Cancel click is seen during a long loop. Calls after disposal and any UI error are ignored.
	/// </summary>
	public void UpdateProgress(string status, int percent) { try { if (this.IsDisposed) return; this.statusLabel.Text = status; this.progressBar.Value = Math.Max(0, Math.Min(100, percent)); this.Refresh(); System.Windows.Forms.Application.DoEvents(); } catch { } }
	/// <summary>
	/// Disables the button after the first click so the request is raised once, and changes its
	/// text to show that cancelling is pending.
	/// </summary>
	private void OnCancelClicked(object s, EventArgs e) { this.SetCancelRequested(true); this.cancelButton.Enabled = false; this.cancelButton.Text = Resources.Strings.Cpw(); }
	}
	internal sealed class FailureWarningSuppressor : IFailuresPreprocessor
	{
		public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
		{
			bool hasErrors = false;
			// Every warning is deleted, even when an error has already been seen; the loop keeps
			// going to the end.
			foreach (FailureMessageAccessor item in failuresAccessor.GetFailureMessages())
			{
				try
				{
					if (item.GetSeverity() == FailureSeverity.Warning)
					{
						failuresAccessor.DeleteWarning(item);
					}
					else
					{
						hasErrors = true;
					}
				}
				catch
				{
					// A message whose severity cannot be read or deleted counts as an error.
					hasErrors = true;
				}
			}
			// Any error rolls the whole transaction back; with only warnings, Revit continues and
			// commits.
			if (hasErrors)
				return FailureProcessingResult.ProceedWithRollBack;
			return FailureProcessingResult.Continue;
		}
	}
}
