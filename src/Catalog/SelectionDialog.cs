/*
 * Builds a modal form for editing a SettingsStore. Required inputs from
 * SettingsStore.MaskedIndices go in a fixed group box, and optional editable inputs go in a
 * scrolling panel that can be shown or hidden. AddInputRow puts every input control into
 * inputControls by definition index, and ReadCurrentValues, ValidateValues and RestoreDefaults all
 * read or write through that map. Closing with OK validates the controls into a new store exposed
 * by GetValues. A slot's select button instead records the slot and a snapshot of the current
 * values, then closes with Retry. The checkbox for input 26 is kept opposite to an extra inverse
 * checkbox and controls whether the checkbox for input 29 is enabled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ALVARIX.Norralin.Pressao;

namespace Catalog;

internal sealed class SelectionDialog : Form
{
	/// <summary>
	/// Input indices that get select and clear buttons for a CampoSelecao slot, but only when the
	/// input is required; their text boxes are 150 wide instead of 260.
	/// </summary>
	private static readonly Dictionary<int, CampoSelecao> SelectionFields = new Dictionary<int, CampoSelecao>
	{
		{ 2, CampoSelecao.Origem },
		{ 6, CampoSelecao.Passagem },
		{ 18, CampoSelecao.Boiler }
	};

	/// <summary>
	/// One control per definition index. When an index has no entry, reading code falls back to
	/// definition.Name.
	/// </summary>
	private readonly Dictionary<int, Control> inputControls = new Dictionary<int, Control>();

	private readonly Panel advancedPanel;

	private readonly Button toggleButton;

	private readonly ToolTip toolTip = new ToolTip { AutoPopDelay = 20000 };

	private readonly Panel mainPanel;

	private readonly Panel togglePanel;

	private readonly Panel buttonPanel;

	/// <summary>
	/// Height in 96-DPI units that is added to the client height while expanded; ToggleAdvanced
	/// scales it to the current DPI.
	/// </summary>
	private const int ExpandedPanelHeight = 340;

	private bool isExpanded;

	/// <summary>
	/// Stays null unless input 26 is among the required masked inputs. It is drawn just above that
	/// input's row.
	/// </summary>
	private CheckBox inverseCheckBox;

	/// <summary>
	/// For each slot, the name label (adesivo), the quantity label (rotulo) and the clear button
	/// (importar) that RefreshSelectionLabels updates.
	/// </summary>
	private readonly Dictionary<CampoSelecao, (Label adesivo, Label rotulo, Button importar)> selectionControls = new Dictionary<CampoSelecao, (Label adesivo, Label rotulo, Button importar)>();

	private readonly PointSelection catalog;

	/// <summary>
	/// Null until an OK close passes validation.
	/// </summary>
	private SettingsStore values;

	/// <summary>
	/// Set only by a select button, just before the form closes with Retry.
	/// </summary>
	private CampoSelecao? selectedField;

	/// <summary>
	/// Unvalidated snapshot of the on-screen values, taken when a select button is clicked.
	/// </summary>
	private SettingsStore defaultValues;

	public SettingsStore GetValues()
	{
		return values;
	}

	private void SetValues(SettingsStore value)
	{
		values = value;
	}

	public CampoSelecao? GetSelectedField()
	{
		return selectedField;
	}

	private void SetSelectedField(CampoSelecao? value)
	{
		selectedField = value;
	}

	public SettingsStore GetDefaultValues()
	{
		return defaultValues;
	}

	private void SetDefaultValues(SettingsStore value)
	{
		defaultValues = value;
	}

	public bool IsExpanded()
	{
		return isExpanded;
	}

	public PointSelection GetCatalog()
	{
		return catalog;
	}

	public SelectionDialog(SettingsStore values)
		: this(values, null, false)
	{
	}

	public SelectionDialog(SettingsStore values, PointSelection selection, bool expanded)
	{
		// A null selection gets an empty PointSelection, so catalog is never null.
		this.catalog = selection ?? new PointSelection();
		SuspendLayout();
		AutoScaleDimensions = new SizeF(96f, 96f);
		AutoScaleMode = AutoScaleMode.Dpi;
		Font = new Font(Resources.Strings.cT(), 9f);
		Text = Resources.Strings.BAO();
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.CenterParent;
		// Placeholder size; it is recomputed from the panel heights once the panels exist.
		ClientSize = new Size(900, 300);
		Panel topPanel = new Panel();
		topPanel.Dock = DockStyle.Top;
		topPanel.Height = 392;
		this.mainPanel = topPanel;
		Label headerLabel = new Label
		{
			Text = Resources.Strings.BAo(),
			Location = new Point(14, 12),
			Size = new Size(872, 20)
		};
		GroupBox groupBox = new GroupBox
		{
			Text = Resources.Strings.BAP(),
			Location = new Point(14, 36),
			Size = new Size(872, 350)
		};
		// Each required row advances y by 36, and the inverse row before input 26 adds another 36.
		int y = 24;
		IEnumerable<PressureInput> requiredInputs = SettingsStore.MaskedIndices
			.Select(index => SettingsStore.Definitions[index])
			.Where(input => input.IsRequired);
		foreach (PressureInput item in requiredInputs)
		{
			if (item.Index == 26)
			{
				Label inverseLabel = new Label
				{
					Text = Resources.Strings.BAp(),
					Location = new Point(12, y + 2),
					Size = new Size(430, 34)
				};
				// Checked when the stored value differs from the Ff string, while the row's own
				// checkbox is checked when it equals it, so the two start opposite.
				inverseCheckBox = new CheckBox
				{
					Location = new Point(452, y + 2),
					AutoSize = true,
					Text = Resources.Strings.JD(),
					Checked = (values.Values[26] != Resources.Strings.Ff())
				};
				toolTip.SetToolTip(inverseLabel, Resources.Strings.BAQ());
				toolTip.SetToolTip(inverseCheckBox, Resources.Strings.BAQ());
				groupBox.Controls.Add(inverseLabel);
				groupBox.Controls.Add(inverseCheckBox);
				y += 36;
			}
			AddInputRow(groupBox, item, values.Values[item.Index], 12, y);
			y += 36;
		}
		mainPanel.Controls.Add(headerLabel);
		mainPanel.Controls.Add(groupBox);
		// Each handler flips the other box only when the two are equal. A flip therefore triggers
		// the other handler once, which sees them unequal and stops, so there is no endless loop.
		if (inputControls.TryGetValue(26, out var value))
		{
			CheckBox linkedCheckBox = value as CheckBox;
			if (linkedCheckBox != null)
			{
				linkedCheckBox.CheckedChanged += (sender, e) =>
				{
					UpdateDependentCheckBoxes();
					if (inverseCheckBox != null && inverseCheckBox.Checked == linkedCheckBox.Checked)
					{
						inverseCheckBox.Checked = !linkedCheckBox.Checked;
					}
				};
				if (inverseCheckBox != null)
				{
					inverseCheckBox.CheckedChanged += (sender, e) =>
					{
						if (linkedCheckBox.Checked == inverseCheckBox.Checked)
						{
							linkedCheckBox.Checked = !inverseCheckBox.Checked;
						}
					};
				}
			}
		}
		// Sets the initial enabled state of checkbox 29 from checkbox 26.
		UpdateDependentCheckBoxes();
		Panel middlePanel = new Panel();
		middlePanel.Dock = DockStyle.Top;
		middlePanel.Height = 40;
		togglePanel = middlePanel;
		Button advancedButton = new Button();
		// The label embeds the number of optional, non-read-only definitions; with 7 of them it
		// reads BAq text, then "7", then BAR text.
		advancedButton.Text = $"{Resources.Strings.BAq()}{SettingsStore.Definitions.Count(input => !input.IsRequired && !input.IsReadOnly)}{Resources.Strings.BAR()}";
		advancedButton.Location = new Point(14, 6);
		advancedButton.Size = new Size(250, 28);
		toggleButton = advancedButton;
		toggleButton.Click += OnToggleClicked;
		togglePanel.Controls.Add(toggleButton);
		Panel scrollPanel = new Panel();
		scrollPanel.Dock = DockStyle.Fill;
		scrollPanel.AutoScroll = true;
		scrollPanel.Visible = false;
		scrollPanel.BorderStyle = BorderStyle.FixedSingle;
		advancedPanel = scrollPanel;
		y = 8;
		IEnumerable<PressureInput> advancedInputs = SettingsStore.Definitions.Where(input => !input.IsRequired && !input.IsReadOnly);
		foreach (PressureInput item2 in advancedInputs)
		{
			AddInputRow(advancedPanel, item2, values.Values[item2.Index], 12, y);
			y += 40;
		}
		// Empty 10x4 label at the final y, so the scrollable area reaches below the last 40-pixel
		// row.
		advancedPanel.Controls.Add(new Label
		{
			Location = new Point(12, y),
			Size = new Size(10, 4)
		});
		Panel bottomPanel = new Panel();
		bottomPanel.Dock = DockStyle.Bottom;
		bottomPanel.Height = 52;
		buttonPanel = bottomPanel;
		Button restoreButton = new Button
		{
			Text = Resources.Strings.BAr(),
			Location = new Point(576, 14),
			Size = new Size(130, 28)
		};
		restoreButton.Click += OnRestoreDefaultsClicked;
		Button okButton = new Button
		{
			Text = Resources.Strings.FN(),
			DialogResult = DialogResult.OK,
			Location = new Point(730, 14),
			Size = new Size(75, 28)
		};
		Button cancelButton = new Button
		{
			Text = Resources.Strings.Lk(),
			DialogResult = DialogResult.Cancel,
			Location = new Point(811, 14),
			Size = new Size(75, 28)
		};
		buttonPanel.Controls.AddRange(new Control[3] { restoreButton, okButton, cancelButton });
		AcceptButton = okButton;
		CancelButton = cancelButton;
		// WinForms docks the last-added control first. buttonPanel takes the bottom, mainPanel the
		// top, togglePanel sits under mainPanel, and advancedPanel fills the rest.
		Controls.Add(advancedPanel);
		Controls.Add(togglePanel);
		Controls.Add(mainPanel);
		Controls.Add(buttonPanel);
		// Collapsed height at 96 DPI is 392 + 40 + 52 = 484.
		ClientSize = new Size(900, mainPanel.Height + togglePanel.Height + buttonPanel.Height);
		ResumeLayout(performLayout: true);
		// Expansion runs after ResumeLayout, so ToggleAdvanced reads the autoscale dimensions
		// already applied.
		if (expanded)
		{
			ToggleAdvanced();
		}
	}

	/// <summary>
	/// Positions are offsets from the input row's x and y: select button at x+600, labels at x+718,
	/// clear button at x+834.
	/// </summary>
	private void AddSelectionButtons(Control parent, CampoSelecao field, int x, int y)
	{
		string text = PointSelection.SlotLabels[(int)field];
		Button selectButton = new Button
		{
			Text = Resources.Strings.BAS(),
			Location = new Point(x + 600, y - 1),
			Size = new Size(112, 25)
		};
		toolTip.SetToolTip(selectButton, Resources.Strings.BAs() + text + Resources.Strings.BAT());
		// A Retry close skips OnFormClosing validation, so values keeps its previous content and
		// the caller gets the unvalidated snapshot through GetDefaultValues.
		selectButton.Click += (sender, e) =>
		{
			SetSelectedField(field);
			SetDefaultValues(ReadCurrentValues());
			DialogResult = DialogResult.Retry;
			Close();
		};
		Label nameLabel = new Label
		{
			Location = new Point(x + 718, y - 1),
			Size = new Size(114, 15),
			Font = new Font(Resources.Strings.cT(), 8f),
			AutoEllipsis = true
		};
		Label quantityLabel = new Label
		{
			Location = new Point(x + 718, y + 14),
			Size = new Size(114, 15),
			Font = new Font(Resources.Strings.cT(), 8f)
		};
		Button clearButton = new Button
		{
			Text = Resources.Strings.BAt(),
			Location = new Point(x + 834, y - 1),
			Size = new Size(24, 25),
			Font = new Font(Resources.Strings.cT(), 9f, FontStyle.Bold)
		};
		toolTip.SetToolTip(clearButton, Resources.Strings.BAU() + text + Resources.Strings.BAu());
		clearButton.Click += (sender, e) =>
		{
			// Removes the slot's assignment from catalog, then redraws every registered slot.
			catalog.Assign(field, null);
			RefreshSelectionLabels();
		};
		parent.Controls.Add(selectButton);
		parent.Controls.Add(nameLabel);
		parent.Controls.Add(quantityLabel);
		parent.Controls.Add(clearButton);
		selectionControls[field] = (nameLabel, quantityLabel, clearButton);
		RefreshSelectionLabels();
	}

	/// <summary>
	/// An empty slot shows placeholder text in grey and its clear button is disabled. An assigned
	/// slot shows its note and quantity in dark blue, with a matching tooltip.
	/// </summary>
	private void RefreshSelectionLabels()
	{
		foreach (KeyValuePair<CampoSelecao, (Label adesivo, Label rotulo, Button importar)> item in selectionControls)
		{
			SelectionEntry entry = catalog[item.Key];
			Label label = item.Value.adesivo;
			if (entry == null)
			{
				label.Text = Resources.Strings.BAV();
				label.ForeColor = SystemColors.GrayText;
				item.Value.rotulo.Text = Resources.Strings.q();
				toolTip.SetToolTip(label, Resources.Strings.BAv() + PointSelection.SlotLabels[(int)item.Key] + Resources.Strings.BAW());
			}
			else
			{
				// A null note shows as the q string on the label, but is concatenated as null
				// (empty) in the tooltip.
				label.Text = entry.Note ?? Resources.Strings.q();
				label.ForeColor = Color.FromArgb(15, 51, 114);
				item.Value.rotulo.Text = Resources.Strings.sk() + entry.Quantity.ToString();
				item.Value.rotulo.ForeColor = Color.FromArgb(15, 51, 114);
				toolTip.SetToolTip(item.Value.rotulo, Resources.Strings.BAw() + entry.Note + Resources.Strings.VY() + entry.Quantity.ToString() + Resources.Strings.dt());
				toolTip.SetToolTip(label, Resources.Strings.BAw() + entry.Note + Resources.Strings.VY() + entry.Quantity.ToString() + Resources.Strings.dt());
			}
			item.Value.importar.Enabled = entry != null;
		}
	}

	/// <summary>
	/// Same mapping as ValidateValues, but without trimming or number checks, so it never fails.
	/// </summary>
	private SettingsStore ReadCurrentValues()
	{
		SettingsStore result = new SettingsStore();
		foreach (PressureInput definition in SettingsStore.Definitions)
		{
			if (!inputControls.TryGetValue(definition.Index, out var value))
			{
				result.Values[definition.Index] = definition.Name;
			}
			else
			{
				// A checkbox maps to the Ff or i string; any other control keeps its raw Text.
				result.Values[definition.Index] = ((!(value is CheckBox checkBox)) ? (value.Text ?? Resources.Strings.q()) : (checkBox.Checked ? Resources.Strings.Ff() : Resources.Strings.i()));
			}
		}
		return result;
	}

	private void AddInputRow(Control parent, PressureInput definition, string value, int x, int y)
	{
		string text = CleanLabel(definition.Label);
		// Definition Name acts as the default value. For booleans it picks one of two hint
		// strings; for other kinds it shows Name, or BAx when Name is empty.
		string toolTipText = text + Resources.Strings.BAX() + (definition.Kind switch
		{
			TipoEntrada.Booleano => (!(definition.Name == Resources.Strings.Ff())) ? Resources.Strings.BAY() : Resources.Strings.BAy(),
			TipoEntrada.Numero => (definition.Name.Length <= 0) ? Resources.Strings.BAx() : definition.Name,
			_ => (definition.Name.Length <= 0) ? Resources.Strings.BAx() : definition.Name,
		});
		Label label = new Label
		{
			Text = text,
			Location = new Point(x, y + 2),
			Size = new Size(430, (definition.Index == 17) ? 18 : 34)
		};
		toolTip.SetToolTip(label, toolTipText);
		parent.Controls.Add(label);
		if (definition.Index == 17)
		{
			parent.Controls.Add(new Label
			{
				Text = Resources.Strings.BAZ(),
				Location = new Point(x, y + 20),
				AutoSize = true,
				ForeColor = SystemColors.GrayText,
				Font = new Font(Resources.Strings.cT(), 8f)
			});
		}
		Control input;
		// Text box width is 100 for numbers, 150 for slot fields and 260 otherwise.
		if (definition.Kind == TipoEntrada.Booleano)
		{
			input = new CheckBox
			{
				Location = new Point(x + 440, y + 2),
				AutoSize = true,
				Text = Resources.Strings.JD(),
				Checked = (value == Resources.Strings.Ff())
			};
		}
		else
		{
			input = new TextBox
			{
				Location = new Point(x + 440, y),
				Size = new Size((definition.Kind == TipoEntrada.Numero) ? 100 : (SelectionFields.ContainsKey(definition.Index) ? 150 : 260), 23),
				Text = (value ?? Resources.Strings.q())
			};
		}
		toolTip.SetToolTip(input, toolTipText);
		parent.Controls.Add(input);
		inputControls[definition.Index] = input;
		// Advanced rows never get slot buttons because they are not required.
		if (definition.IsRequired && SelectionFields.TryGetValue(definition.Index, out var field))
		{
			AddSelectionButtons(parent, field, x, y);
		}
	}

	/// <summary>
	/// Does nothing unless both 26 and 29 are registered as checkboxes.
	/// </summary>
	private void UpdateDependentCheckBoxes()
	{
		if (!inputControls.TryGetValue(26, out var value))
		{
			return;
		}
		if (value is CheckBox source && inputControls.TryGetValue(29, out var value2) && value2 is CheckBox dependent)
		{
			dependent.Enabled = source.Checked;
		}
	}

	private static string CleanLabel(string text)
	{
		// Removes every match of the BAz pattern; a null label becomes the q string.
		return Regex.Replace(text ?? Resources.Strings.q(), Resources.Strings.BAz(), Resources.Strings.q());
	}

	private void ToggleAdvanced()
	{
		isExpanded = !isExpanded;
		// At 144 DPI the scale is 1.5, so 340 becomes 510 extra pixels. A non-positive scale falls
		// back to 1.
		float scale = CurrentAutoScaleDimensions.Height / 96f;
		if (scale <= 0f)
		{
			scale = 1f;
		}
		int expandedHeight = (int)Math.Round(ExpandedPanelHeight * scale);
		SuspendLayout();
		advancedPanel.Visible = isExpanded;
		toggleButton.Text = ((!isExpanded) ? $"{Resources.Strings.BAq()}{SettingsStore.Definitions.Count(input => !input.IsRequired && !input.IsReadOnly)}{Resources.Strings.BAR()}" : Resources.Strings.BaA());
		ClientSize = new Size(ClientSize.Width, mainPanel.Height + togglePanel.Height + buttonPanel.Height + (isExpanded ? expandedHeight : 0));
		ResumeLayout(performLayout: true);
	}

	/// <summary>
	/// Resets each registered control to definition.Name; a checkbox is checked when Name equals
	/// the Ff string. The catalog selections are left unchanged.
	/// </summary>
	private void RestoreDefaults()
	{
		foreach (PressureInput definition in SettingsStore.Definitions)
		{
			if (!inputControls.TryGetValue(definition.Index, out var value))
			{
				continue;
			}
			if (value is CheckBox checkBox)
			{
				checkBox.Checked = definition.Name == Resources.Strings.Ff();
			}
			else
			{
				value.Text = definition.Name;
			}
		}
		if (inverseCheckBox != null && inputControls.TryGetValue(26, out var value2) && value2 is CheckBox linkedCheckBox)
		{
			// Sets the opposite state directly, whether or not the CheckedChanged handlers fired
			// during the reset.
			inverseCheckBox.Checked = !linkedCheckBox.Checked;
		}
		UpdateDependentCheckBoxes();
	}

	protected override void OnFormClosing(FormClosingEventArgs e)
	{
		if (DialogResult == DialogResult.OK)
		{
			SettingsStore result;
			// A non-null return is the error message; result is then only partly filled and is
			// discarded.
			string text = ValidateValues(out result);
			if (text != null)
			{
				MessageBox.Show(this, text, Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				e.Cancel = true;
				// Cancelling alone would leave DialogResult as OK. Resetting it to None keeps the
				// dialog open for correction.
				DialogResult = DialogResult.None;
				return;
			}
			SetValues(result);
		}
		base.OnFormClosing(e);
	}

	private string ValidateValues(out SettingsStore result)
	{
		result = new SettingsStore();
		foreach (PressureInput definition in SettingsStore.Definitions)
		{
			if (!inputControls.TryGetValue(definition.Index, out var value))
			{
				result.Values[definition.Index] = definition.Name;
				continue;
			}
			if (value is CheckBox checkBox)
			{
				result.Values[definition.Index] = (checkBox.Checked ? Resources.Strings.Ff() : Resources.Strings.i());
				continue;
			}
			// Text is trimmed before checking and storing. Non-numeric kinds accept any text,
			// including an empty string.
			string text = (value.Text ?? Resources.Strings.q()).Trim();
			if (definition.Kind == TipoEntrada.Numero)
			{
				if (text.Length == 0)
				{
					// A blank numeric field falls back to the default, so "   " becomes
					// definition.Name before parsing.
					text = definition.Name;
				}
				if (!SettingsStore.ParseNumber(text).HasValue)
				{
					// Expands the advanced panel first so the control that failed is visible when
					// it receives focus. Validation stops at the first bad field.
					if (!definition.IsRequired && !isExpanded)
					{
						ToggleAdvanced();
					}
					value.Focus();
					return Resources.Strings.Baa() + CleanLabel(definition.Label) + Resources.Strings.BaB() + text + Resources.Strings.Bab();
				}
			}
			result.Values[definition.Index] = text;
		}
		return null;
	}

	private void OnToggleClicked(object sender, EventArgs e)
	{
		ToggleAdvanced();
	}

	private void OnRestoreDefaultsClicked(object sender, EventArgs e)
	{
		RestoreDefaults();
	}
}
