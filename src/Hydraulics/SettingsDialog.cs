/*
 * Edits a PipeSettings instance through a modal five-tab WinForms dialog. The constructor seeds
 * every control from an initial settings object and registers each numeric text box in
 * numericFields, together with its range and a delegate that writes the parsed value into
 * CurrentSettings. Event handlers keep dependent controls consistent. The method radios choose
 * which overlapping panels are visible, the material combo and the roughness box follow each
 * other, and a computed label refreshes on numeric edits. An OK close runs CollectSettings through
 * OnFormClosing, and the close is cancelled at the first failed check. The import button instead
 * closes with Retry after the user confirms.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ALVARIX.Norralin;

namespace Hydraulics
{
    /// <summary>Formulário principal de parâmetros. Organiza as opções em abas.</summary>
    internal sealed class SettingsDialog : Form
    {
        private readonly RadioButton carbonSteelRadio;
        private readonly RadioButton wallCorrectionRadio;
        private readonly RadioButton wholeSystemRadio;
        private readonly RadioButton separateJumpRadio;
        private readonly RadioButton camargoRadio;
        private readonly RadioButton constantCoefficientRadio;
        private readonly CheckBox routeStreetsCheck;
        private readonly CheckBox buryAllCheck;
        private readonly CheckBox jumpAtStartCheck;
        private readonly CheckBox excludePumpBuildingCheck;
        private readonly CheckBox updateMappingCheck;
        private readonly CheckBox ardCheck;
        private readonly RadioButton simpleBlocksRadio;
        private readonly RadioButton detailedSketchRadio;
        private readonly RadioButton fairWhippleRadio;
        private readonly RadioButton hazenWilliamsRadio;
        private readonly RadioButton darcyWeisbachRadio;
        private readonly Panel fairWhipplePanel;
        private readonly Panel hazenWilliamsPanel;
        private readonly Panel darcyPanel;
        private readonly Panel fixedPricesPanel;
        private readonly Panel operatingPricesPanel;
        private readonly Panel scalingPanel;
        private readonly ComboBox materialCombo;
        private readonly TextBox roughnessBox;
        private readonly TextBox temperatureBox;
        private readonly Label materialInfoLabel;
        /// <summary>
        /// Set only while OnMaterialSelected writes the roughness box, so that OnRoughnessChanged
        /// ignores that write and does not switch the combo to the custom entry.
        /// </summary>
        private bool updatingRoughness;
        private readonly ComboBox layoutCombo;
        private readonly TextBox setCodeBox;
        private readonly TextBox pumpStandardBox;
        private readonly TextBox mappingPathBox;
        private readonly TextBox updatedMappingPathBox;
        private readonly Label flowLabel;
        /// <summary>
        /// Never null after construction. It seeds the controls and is read again in
        /// CollectSettings as the fallback for UsePlasticPipe.
        /// </summary>
        private readonly PipeSettings initialSettings;

        /// <summary>
        /// Null until an OK close passes validation. It is rebuilt from PipeSettings.Load() on every
        /// attempt, so nothing carries over from a rejected one.
        /// </summary>
        public PipeSettings CurrentSettings { get; private set; }

        /// <summary>Controles numéricos listados para validação no botão OK.</summary>
        private readonly List<(TextBox control, string label, double min, double max, bool exclusiveMin, Action<double> commit)> numericFields =
            new List<(TextBox, string, double, double, bool, Action<double>)>();

        /// <summary>
        /// Builds every tab in order with a running vertical cursor; layoutNames only fills the
        /// anchor combo's list, and null leaves that list empty. Layout is suspended until all
        /// controls exist.
        /// </summary>
        public SettingsDialog(PipeSettings settings, IList<string>? layoutNames = null)
        {
            // A null argument is replaced by a default instance, so later reads of initialSettings
            // never dereference null.
            initialSettings = settings ?? new PipeSettings();
            SuspendLayout();

            // Coordinates below are in 96-DPI pixels, and Dpi scaling enlarges them on higher-DPI
            // screens.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9F);
            Text = "ALVARIX - Configurar Dados Hidráulicos";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(640, 690);

            TabControl tabs = new TabControl
            {
                Location = new Point(12, 12),
                Size = new Size(616, 624)
            };

            // ---------------- Aba Parâmetros ----------------
            TabPage tabPranchas = CreateTab("Parâmetros");

            // Running top coordinate for the current tab: AddNumericField advances it by 32 and
            // AddTextField by 54, and other rows add their own height by hand.
            int y = 16;
            tabPranchas.Controls.Add(new Label
            {
                Text = "Traçado (âncora):",
                Location = new Point(16, y + 4),
                Size = new Size(446, 20),
                AutoEllipsis = true
            });
            // DropDown style lets the user type a name that is not in the list; CollectSettings
            // checks the typed text with ScheduleBuilder.ValidateName.
            layoutCombo = new ComboBox
            {
                Location = new Point(466, y),
                Width = 110,
                DropDownStyle = ComboBoxStyle.DropDown,
                Text = initialSettings.DefaultSystemName
            };
            if (layoutNames != null) foreach (string layoutName in layoutNames) layoutCombo.Items.Add(layoutName);
            // An empty or whitespace DefaultSystemName falls back to "Traçado 1", and this
            // assignment replaces the Text set in the initializer.
            layoutCombo.Text = string.IsNullOrWhiteSpace(initialSettings.DefaultSystemName) ? "Traçado 1" : initialSettings.DefaultSystemName;
            layoutCombo.DropDownWidth = 220;
            tabPranchas.Controls.Add(layoutCombo);
            y += 36;

            // These are the first two entries registered in numericFields, and UpdateFlowLabel
            // reads indexes 0 and 1 by position, so registering another field before them changes
            // what that label shows. The commit lambdas dereference CurrentSettings, which
            // CollectSettings assigns before it calls any of them.
            AddNumericField(tabPranchas, ref y, "Vazão de projeto (L/s):", initialSettings.DefaultDiameter, 0, 1000000, true, v => CurrentSettings.DefaultDiameter = v);
            // exclusiveMin is true, so the accepted range is greater than 0 and at most 24; a zero
            // here would also make UpdateFlowLabel blank its text.
            AddNumericField(tabPranchas, ref y, "Turnos de rega (h/dia):", initialSettings.MaxVelocity, 0, 24, true, v => CurrentSettings.MaxVelocity = v);

            // Filled by UpdateFlowLabel from the two fields above and left empty when either value
            // does not parse.
            flowLabel = new Label
            {
                Location = new Point(16, y),
                AutoSize = true,
                ForeColor = Color.DimGray
            };
            tabPranchas.Controls.Add(flowLabel);
            y += 30;

            // Accepts values greater than 0 and up to 1 inclusive, the same range as the next
            // field.
            AddNumericField(tabPranchas, ref y, "DN máximo (mm):", initialSettings.MinVelocity, 0, 1, true, v => CurrentSettings.MinVelocity = v);
            AddNumericField(tabPranchas, ref y, "Coeficiente de arraste:", initialSettings.PumpEfficiency, 0, 1, true, v => CurrentSettings.PumpEfficiency = v);

            routeStreetsCheck = new CheckBox
            {
                Text = "Roteirizar linhas de distribuição nas quadras (ruas)",
                Location = new Point(16, y + 4),
                AutoSize = true,
                Checked = initialSettings.IncludeLocalLosses
            };
            tabPranchas.Controls.Add(routeStreetsCheck);
            y += 28;

            buryAllCheck = new CheckBox
            {
                Text = "Enterrar todas as linhas (ignora os blocos de curva)",
                Location = new Point(16, y + 4),
                AutoSize = true,
                Checked = initialSettings.CheckVelocity
            };
            tabPranchas.Controls.Add(buryAllCheck);
            y += 28;
            // Checking bury-all disables the routing box. CollectSettings also stores
            // IncludeLocalLosses as false whenever bury-all is checked, so a checked but disabled
            // box is not saved as true.
            buryAllCheck.CheckedChanged += (s, e) => routeStreetsCheck.Enabled = !buryAllCheck.Checked;
            routeStreetsCheck.Enabled = !buryAllCheck.Checked;

            // Reserves a 28-pixel row at this height for ardCheck, which is created later in the
            // constructor but placed on this tab at ardTop + 4.
            int ardTop = y;
            y += 28;
            GroupBox bloco = new GroupBox
            {
                Text = "Desenho dos blocos de curva",
                Location = new Point(16, y),
                Size = new Size(570, 72)
            };
            // Both block radios share this group box and so exclude each other; together they
            // store the single VerboseLog flag.
            simpleBlocksRadio = new RadioButton
            {
                Text = "Blocos simples (equivalentes de comprimento)",
                Location = new Point(14, 20),
                AutoSize = true,
                Checked = !initialSettings.VerboseLog
            };
            detailedSketchRadio = new RadioButton
            {
                Text = "Croqui detalhado (acessórios em drawing-list com blocos 1:1)",
                Location = new Point(14, 44),
                AutoSize = true,
                Checked = initialSettings.VerboseLog
            };
            bloco.Controls.Add(simpleBlocksRadio);
            bloco.Controls.Add(detailedSketchRadio);
            tabPranchas.Controls.Add(bloco);
            y += 80;

            GroupBox metodo = new GroupBox
            {
                Text = "Método de perda de carga",
                Location = new Point(16, y),
                Size = new Size(570, 50)
            };
            // If the stored LossMethod matches none of the three tests, no radio starts checked
            // and SelectedLossMethod reports FairWhippleHsiao.
            fairWhippleRadio = new RadioButton
            {
                Text = "Fair-Whipple-Hsiao",
                Location = new Point(14, 20),
                AutoSize = true,
                Checked = initialSettings.LossMethod == MetodoPerda.FairWhippleHsiao
            };
            hazenWilliamsRadio = new RadioButton
            {
                Text = "Hazen-Williams (C = 150)",
                Location = new Point(190, 20),
                AutoSize = true,
                Checked = initialSettings.IsHazenWilliams
            };
            darcyWeisbachRadio = new RadioButton
            {
                Text = "Darcy-Weisbach / Colebrook-White",
                Location = new Point(340, 20),
                AutoSize = true,
                Checked = initialSettings.IsDarcyWeisbach
            };
            metodo.Controls.AddRange(new Control[] { fairWhippleRadio, hazenWilliamsRadio, darcyWeisbachRadio });
            tabPranchas.Controls.Add(metodo);
            y += 58;

            // Parâmetros específicos - Fair-Whipple: rugosidade
            int posFW = y;
            // The Fair-Whipple, Hazen-Williams and Darcy panels share the same top (posFW) and
            // overlap, and UpdateMethodPanels makes only the one for the selected method visible.
            fairWhipplePanel = new Panel
            {
                Location = new Point(0, posFW),
                Size = new Size(596, 70)
            };
            GroupBox fwRug = new GroupBox
            {
                Text = "Material e rugosidade (método Fair-Whipple)",
                Location = new Point(16, 0),
                Size = new Size(570, 54)
            };
            // Checked when UsePlasticPipe is false; CollectSettings stores
            // carbonSteelRadio.Checked back into UsePlasticPipe.
            wallCorrectionRadio = new RadioButton
            {
                Text = "Ferro fundido / aço / PVC / cimento amianto (com correção de parede)",
                Location = new Point(14, 22),
                AutoSize = true,
                Checked = !initialSettings.UsePlasticPipe
            };
            carbonSteelRadio = new RadioButton
            {
                Text = "Aço carbono (correção de parede omitida)",
                Location = new Point(250, 22),
                AutoSize = true,
                Checked = initialSettings.UsePlasticPipe
            };
            fwRug.Controls.Add(wallCorrectionRadio);
            fwRug.Controls.Add(carbonSteelRadio);
            fairWhipplePanel.Controls.Add(fwRug);
            tabPranchas.Controls.Add(fairWhipplePanel);

            // Parâmetros Hazen-Williams
            Panel hwp = new Panel
            {
                Location = new Point(0, posFW),
                Size = new Size(596, 70)
            };
            hazenWilliamsPanel = hwp;
            int yy = 0;
            // AddNumericField appends to numericFields, so the last entry is the box it has just
            // created; the next line keeps it for the preset combo's handler.
            AddNumericField(hwp, ref yy, "Coeficiente C de Hazen-Williams:", initialSettings.HazenWilliamsC, 0, 1000, true, v => CurrentSettings.HazenWilliamsC = v);
            TextBox hwBox = numericFields[numericFields.Count - 1].control;
            hwp.Controls.Add(new Label
            {
                Text = "(ex.: PVC 150, ferro fundido cimentado 130, aço 125, concreto 130, ferro fundido novo 100, amianto 140)",
                Location = new Point(34, yy + 4),
                AutoSize = true,
                ForeColor = Color.DimGray
            });
            // Only fills the C box above and is not saved itself; the value that gets validated
            // and committed is whatever text that box holds when OK is pressed.
            ComboBox hwCombo = new ComboBox
            {
                Location = new Point(236, yy),
                Width = 340,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            (string label, double c)[] hwOptions = new (string, double)[]
            {
                ("(coeficiente manual)", 0), ("PVC (150)", 150), ("Ferro fundido cimentado (130)", 130), ("Aço (125)", 125),
                ("Concreto (130)", 130), ("Ferro fundido novo (100)", 100), ("Cimento amianto (120)", 120), ("Aço inoxidável / VRF (140)", 140)
            };
            foreach ((string label, double c) option in hwOptions) hwCombo.Items.Add(option.label);
            hwCombo.SelectedIndex = 0;
            // Index 0 is the manual entry and leaves the box unchanged. Any other index writes its
            // tabulated C; for example "Aço (125)" at index 3 writes "125,00000000".
            hwCombo.SelectedIndexChanged += (s, e) => { if (hwCombo.SelectedIndex > 0) hwBox.Text = FormatNumber(hwOptions[hwCombo.SelectedIndex].c); };
            hwp.Controls.Add(hwCombo);
            tabPranchas.Controls.Add(hwp);

            Panel dw = new Panel
            {
                Location = new Point(0, posFW),
                Size = new Size(596, 150)
            };
            darcyPanel = dw;
            int yyy = 0;
            dw.Controls.Add(new Label
            {
                Text = "Material da rede:",
                Location = new Point(16, yyy + 4),
                Size = new Size(270, 20)
            });
            materialCombo = new ComboBox
            {
                Location = new Point(290, yyy),
                Width = 286,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // Item order matches PipeMaterials, so a combo index below PipeMaterials.Length is
            // also a material index. The extra "Personalizado..." item sits at index
            // PipeMaterials.Length and marks a custom roughness.
            foreach (PipeMaterial material in HydraulicCalculator.PipeMaterials) materialCombo.Items.Add(material.ToString());
            materialCombo.Items.Add("Personalizado...");
            dw.Controls.Add(materialCombo);
            yyy += 32;
            AddNumericField(dw, ref yyy, "Rugosidade absoluta (mm):", initialSettings.Roughness, 0, 10, false, v => CurrentSettings.Roughness = v);
            // Keeps the roughness and temperature boxes as fields because the material handlers
            // and UpdateMaterialInfo read them directly.
            roughnessBox = numericFields[numericFields.Count - 1].control;
            AddNumericField(dw, ref yyy, "Temperatura da água (°C):", initialSettings.WaterTemperature, 0, 100, false, v => CurrentSettings.WaterTemperature = v);
            temperatureBox = numericFields[numericFields.Count - 1].control;
            materialInfoLabel = new Label
            {
                Location = new Point(16, yyy),
                Size = new Size(570, 50),
                ForeColor = Color.DimGray
            };
            dw.Controls.Add(materialInfoLabel);
            tabPranchas.Controls.Add(dw);

            // Restores the saved material only if its index is in range and its tabulated
            // roughness equals the saved Roughness within 1e-12; otherwise the custom entry is
            // selected. For example, a saved index of 2 with a hand-edited roughness opens on
            // "Personalizado...".
            int materialIndex = initialSettings.MaterialIndex >= 0 && initialSettings.MaterialIndex < HydraulicCalculator.PipeMaterials.Length
                && Math.Abs(HydraulicCalculator.PipeMaterials[initialSettings.MaterialIndex].Roughness - initialSettings.Roughness) < 1e-12
                ? initialSettings.MaterialIndex : HydraulicCalculator.PipeMaterials.Length;
            // The index is set before the handlers are attached, so the initial selection does not
            // overwrite the saved roughness text with the tabulated value.
            materialCombo.SelectedIndex = materialIndex;
            materialCombo.SelectedIndexChanged += OnMaterialSelected;
            roughnessBox.TextChanged += OnRoughnessChanged;
            temperatureBox.TextChanged += (s, e) => UpdateMaterialInfo();
            UpdateMaterialInfo();

            // ---------------- Aba Velocidade máxima ----------------
            TabPage tabVel = CreateTab("Velocidade máxima");

            y = 16;
            // Every field on this tab uses an inclusive minimum, so 0 is accepted here.
            AddNumericField(tabVel, ref y, "Ferro fundido (m/s):", initialSettings.SafetyFactor, 0, 100, false, v => CurrentSettings.SafetyFactor = v);
            AddNumericField(tabVel, ref y, "Aço zincado / aço sch 40 (m/s):", initialSettings.SuctionHeight, 0, 100, false, v => CurrentSettings.SuctionHeight = v);
            // Range -500 to 9000, both ends inclusive.
            AddNumericField(tabVel, ref y, "PVC / PEAD - temperatura de referência (°C):", initialSettings.AtmosphericPressure, -500, 9000, false, v => CurrentSettings.AtmosphericPressure = v);
            AddNumericField(tabVel, ref y, "Cimento amianto (m/s):", initialSettings.AmbientTemperature, 0, 100, false, v => CurrentSettings.AmbientTemperature = v);

            tabVel.Controls.Add(new Label
            {
                Location = new Point(16, y + 8),
                Size = new Size(570, 80),
                ForeColor = Color.DimGray,
                Text =
                    "PVC: em temperaturas iguais ou superiores ao valor de referência, adota-se o valor de aço zincado\r\n" +
                    "e o trecho é saturado. Em temperaturas inferiores, a velocidade máxima é interpolada linearmente.\r\n" +
                    "Cimento amianto: não é permitido quando a água é tratada com cal (os cálculos anteriores assumiram\r\n" +
                    "esse material - use só para o trecho a jusante da limpeza)."
            });

            // ---------------- Aba Opções extras ----------------
            TabPage tabExtras = CreateTab("Opções extras");

            GroupBox tipo = new GroupBox
            {
                Text = "Tipo de cálculo das bombas",
                Location = new Point(16, 14),
                Size = new Size(570, 110)
            };
            // The two radios share the group box and exclude each other, while the check box in
            // between is not part of that grouping. All three are stored in the ShowFlowLabels and
            // ShowPressureLabels settings.
            wholeSystemRadio = new RadioButton
            {
                Text = "Sistema inteiro de recalque (uma bomba, do escoamento do poço à ETA)",
                Location = new Point(14, 22),
                AutoSize = true,
                Checked = initialSettings.ShowFlowLabels
            };
            jumpAtStartCheck = new CheckBox
            {
                Text = "Ressalto no ponto inicial (um trecho depois do ressalto é permitido)",
                Location = new Point(34, 46),
                AutoSize = true,
                Checked = initialSettings.ShowPressureLabels
            };
            separateJumpRadio = new RadioButton
            {
                Text = "Ressalto em ponto própria (trechos de ressalto sem bomba, vazão adicional em todas as bombas)",
                Location = new Point(14, 76),
                AutoSize = true,
                Checked = !initialSettings.ShowFlowLabels
            };
            tipo.Controls.Add(wholeSystemRadio);
            tipo.Controls.Add(jumpAtStartCheck);
            tipo.Controls.Add(separateJumpRadio);
            tabExtras.Controls.Add(tipo);

            y = 136;
            // The two code boxes are required and must differ only under the conditions tested at
            // the end of CollectSettings.
            setCodeBox = AddTextField(tabExtras, ref y, "Sigla do conjunto de pranchas (texto):", initialSettings.FlowLabelFormat);
            pumpStandardBox = AddTextField(tabExtras, ref y, "Norma de instalação da bomba:", initialSettings.PressureLabelFormat);

            // Positioned from y after both text fields; the exclusion check box goes 96 pixels
            // below that, just under this 80-pixel box.
            GroupBox cor = new GroupBox
            {
                Text = "Coeficiente de correção do DN de recalque/sucção",
                Location = new Point(16, y + 4),
                Size = new Size(570, 80)
            };
            camargoRadio = new RadioButton
            {
                Text = "Coeficiente Camargo correlacionado com a rugosidade absoluta (fora do intervalo -> constante)",
                Location = new Point(14, 22),
                AutoSize = true,
                Checked = initialSettings.ShowDiameterLabels
            };
            constantCoefficientRadio = new RadioButton
            {
                Text = "Cálculo comercial constante em 1,30",
                Location = new Point(14, 48),
                AutoSize = true,
                Checked = !initialSettings.ShowDiameterLabels
            };
            cor.Controls.Add(camargoRadio);
            cor.Controls.Add(constantCoefficientRadio);
            tabExtras.Controls.Add(cor);

            // Stored in ShowVelocityLabels, the same way the other choices on this tab are stored
            // in the label flags of PipeSettings.
            excludePumpBuildingCheck = new CheckBox
            {
                Text = "Não incluir o edifício da bomba",
                Location = new Point(16, y + 96),
                AutoSize = true,
                Checked = initialSettings.ShowVelocityLabels
            };
            tabExtras.Controls.Add(excludePumpBuildingCheck);

            // The jump-at-start option can only be changed in whole-system mode. Its checked state
            // is still saved when it is disabled, and CollectSettings uses that state in the
            // needsPumpCodes test.
            wholeSystemRadio.CheckedChanged += (s, e) => jumpAtStartCheck.Enabled = wholeSystemRadio.Checked;
            jumpAtStartCheck.Enabled = wholeSystemRadio.Checked;

            // ---------------- Aba Insumos ----------------
            TabPage tabInsumos = CreateTab("Insumos");

            // The three panels on this tab all sit at (0,0) and overlap, and each is paired with
            // one loss method in UpdateMethodPanels.
            Panel pricesPanel = new Panel { Location = new Point(0, 0), Size = new Size(596, 118) };
            fixedPricesPanel = pricesPanel;
            pricesPanel.Controls.Add(new Label
            {
                Text = "Preços não operacionais",
                Location = new Point(16, 14),
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold)
            });
            // Builds one row of three boxes 130 pixels apart, and each box is committed through
            // the delegate at the same position in the array.
            AddNumericRow(pricesPanel, 40, "Preço fixo (R$/ano/1.000 m³/ano):", new[] { initialSettings.FwhPlasticCoefficient, initialSettings.FwhPlasticFlowExponent, initialSettings.FwhPlasticDiameterExponent },
              new Action<double>[] { v => CurrentSettings.FwhPlasticCoefficient = v, v => CurrentSettings.FwhPlasticFlowExponent = v, v => CurrentSettings.FwhPlasticDiameterExponent = v });
            AddNumericRow(pricesPanel, 72, "Custo por m (R$/ano/m):", new[] { initialSettings.FwhSteelCoefficient, initialSettings.FwhSteelFlowExponent, initialSettings.FwhSteelDiameterExponent },
              new Action<double>[] { v => CurrentSettings.FwhSteelCoefficient = v, v => CurrentSettings.FwhSteelFlowExponent = v, v => CurrentSettings.FwhSteelDiameterExponent = v });
            tabInsumos.Controls.Add(pricesPanel);

            Panel pawOperating = new Panel { Location = new Point(0, 0), Size = new Size(596, 118) };
            operatingPricesPanel = pawOperating;
            pawOperating.Controls.Add(new Label
            {
                Text = "Preços operacionais",
                Location = new Point(16, 14),
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold)
            });
            // Shown only with Hazen-Williams, but its three values are validated and committed on
            // OK whatever the selected method.
            AddNumericRow(pawOperating, 40, "Preço operacional por custo operacional (R$/ano/%):", new[] { initialSettings.HazenWilliamsK, initialSettings.HazenWilliamsFlowExponent, initialSettings.HazenWilliamsDiameterExponent },
              new Action<double>[] { v => CurrentSettings.HazenWilliamsK = v, v => CurrentSettings.HazenWilliamsFlowExponent = v, v => CurrentSettings.HazenWilliamsDiameterExponent = v });
            pawOperating.Controls.Add(new Label
            {
                Text = "Custo operacional por kW: preço da energia (R$/kWh) x base anual (h/ano) x rendimento (%/100).",
                Location = new Point(16, 72),
                AutoSize = true,
                ForeColor = Color.DimGray
            });
            tabInsumos.Controls.Add(pawOperating);

            // Holds only text. It has no input fields and is shown only together with the Darcy
            // panel.
            Panel pawScaling = new Panel { Location = new Point(0, 0), Size = new Size(596, 118) };
            scalingPanel = pawScaling;
            pawScaling.Controls.Add(new Label
            {
                Text = "Escalonamento",
                Location = new Point(16, 14),
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold)
            });
            pawScaling.Controls.Add(new Label
            {
                Location = new Point(16, 38),
                Size = new Size(570, 78),
                ForeColor = Color.DimGray,
                Text =
                    "O critério de cheios (Qf = k1ﾷN + k2ﾷP; H = k3ﾷY + k4ﾷA) e o período em anos (custos operacionais e investimentos) podem ser editados no\r\n" +
                    "arquivo ProjetoNorralin.txt (chave Aceleradores.RegrasCheios), na pasta C:\\ProjetosALVARIX\\."
            });
            tabInsumos.Controls.Add(pawScaling);

            y = 124;
            tabInsumos.Controls.Add(new Label
            {
                Text = "Grelha tarifária - descarga de fundo",
                Location = new Point(16, y),
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold)
            });
            y += 26;
            // CollectSettings rejects the pair when the first value is greater than the second,
            // and it applies the same check to the k3, k4 row.
            AddNumericRow(tabInsumos, y, "Coeficientes k1, k2 (N = coeficiente tipo x quantidade):", new[] { initialSettings.MinVelocityLimit, initialSettings.MaxVelocityLimit },
              new Action<double>[] { v => CurrentSettings.MinVelocityLimit = v, v => CurrentSettings.MaxVelocityLimit = v });
            y += 32;
            AddNumericRow(tabInsumos, y, "Coeficientes k3, k4 (Y = comprimento líquido, A = área de influência):", new[] { initialSettings.MinPressure, initialSettings.RecommendedPressure },
              new Action<double>[] { v => CurrentSettings.MinPressure = v, v => CurrentSettings.RecommendedPressure = v });
            y += 40;

            // Created with tab coordinates, then moved to the bottom-left of the form and added to
            // the form itself rather than a tab, so it stays visible on every tab.
            Button insb = new Button
            {
                Text = "Importar Quantidades Aceleradores (Excel)",
                Location = new Point(16, y),
                Size = new Size(230, 28)
            };
            insb.Click += OnImportClick;
            insb.Location = new Point(12, 648);
            insb.Size = new Size(230, 30);
            Controls.Add(insb);

            // ---------------- Aba De/Para ----------------
            TabPage tabNorma = CreateTab("De/Para");

            y = 16;
            // This path is always required: an empty value stops the OK close.
            mappingPathBox = AddTextField(tabNorma, ref y, "Caminho do De/Para para a rede existente:", initialSettings.VelocityLabelFormat);

            updateMappingCheck = new CheckBox
            {
                Text = "Atualizar o arquivo De/Para com os novos dados calculados",
                Location = new Point(16, y),
                AutoSize = true,
                Checked = initialSettings.ExportReport
            };
            tabNorma.Controls.Add(updateMappingCheck);
            y += 24;
            // Not registered as a numeric field. It must be non-empty only when updateMappingCheck
            // is checked.
            updatedMappingPathBox = new TextBox
            {
                Location = new Point(34, y),
                Width = 400,
                Text = initialSettings.DiameterLabelFormat
            };
            tabNorma.Controls.Add(updatedMappingPathBox);
            y += 40;

            // Created here but added to the first tab at the row reserved earlier through ardTop.
            ardCheck = new CheckBox
            {
                Text = "Usar a Representação de Airdita (ARD)",
                Location = new Point(16, ardTop + 4),
                AutoSize = true,
                Checked = initialSettings.ShowWarnings
            };
            tabPranchas.Controls.Add(ardCheck);
            y += 34;

            tabNorma.Controls.Add(new Label
            {
                Location = new Point(16, y),
                Size = new Size(570, 40),
                ForeColor = Color.DimGray,
                Text = "O arquivo De/Para é gravado no formato '.|.' na pasta C:\\ALVARIX\\De_Para\\ (nome \"ALVARIX_<Sigla da Rede>_<RedeJusante>.txt\").\n As linhas da norma padrão que estiverem no diretório do usuário são importadas primeiro."
            });

            // Tab order in the control follows this array, not the order in which the pages were
            // created.
            tabs.TabPages.AddRange(new[] { tabPranchas, tabVel, tabExtras, tabInsumos, tabNorma });
            Controls.Add(tabs);

            // Because DialogResult is OK, clicking this button starts a close, which OnFormClosing
            // may cancel. AcceptButton and CancelButton bind the Enter and Esc keys to these two
            // buttons.
            Button bOk = new Button
            {
                Text = "OK",
                DialogResult = DialogResult.OK,
                Location = new Point(436, 648),
                Size = new Size(92, 30)
            };
            Button bCancel = new Button
            {
                Text = "Cancelar",
                DialogResult = DialogResult.Cancel,
                Location = new Point(536, 648),
                Size = new Size(92, 30)
            };
            Controls.Add(bOk);
            Controls.Add(bCancel);
            AcceptButton = bOk;
            CancelButton = bCancel;
            // Attached to every registered numeric box, although the handler itself reads only the
            // first two entries.
            foreach ((TextBox control, string label, double min, double max, bool exclusiveMin, Action<double> commit) field in numericFields)
                field.control.TextChanged += (s, e) => UpdateFlowLabel();
            // Fills the label once with the seeded values, since no TextChanged has fired yet.
            UpdateFlowLabel();

            // Unchecking one radio and checking another both raise CheckedChanged, so the panels
            // are refreshed on each switch.
            foreach (RadioButton methodRadio in new[] { fairWhippleRadio, hazenWilliamsRadio, darcyWeisbachRadio })
                methodRadio.CheckedChanged += (s, e) => UpdateMethodPanels();
            UpdateMethodPanels();

            ResumeLayout(true);
        }

        /// <summary>
        /// Becomes true only when the user confirms the import prompt; the dialog then closes with
        /// DialogResult.Retry.
        /// </summary>
        public bool IsOverrideConfirmed { get; private set; }

        /// <summary>
        /// Checked in the order Hazen-Williams, then Darcy-Weisbach, and anything else, including
        /// no radio checked, yields FairWhippleHsiao.
        /// </summary>
        public MetodoPerda SelectedLossMethod
        {
            get
            {
                if (hazenWilliamsRadio.Checked) return MetodoPerda.HazenWilliams;
                if (darcyWeisbachRadio.Checked) return MetodoPerda.DarcyWeisbach;
                return MetodoPerda.FairWhippleHsiao;
            }
        }

        /// <summary>
        /// Each method shows one panel on the first tab and one on the Insumos tab: Fair-Whipple
        /// with the fixed prices, Hazen-Williams with the operating prices, and Darcy with the
        /// scaling note. Each chained assignment sets both panels of a pair.
        /// </summary>
        private void UpdateMethodPanels()
        {
            MetodoPerda m = SelectedLossMethod;
            fairWhipplePanel.Visible = fixedPricesPanel.Visible = m == MetodoPerda.FairWhippleHsiao;
            hazenWilliamsPanel.Visible = operatingPricesPanel.Visible = m == MetodoPerda.HazenWilliams;
            darcyPanel.Visible = scalingPanel.Visible = m == MetodoPerda.DarcyWeisbach;
        }

        /// <summary>
        /// Setting Checked on a radio that is already checked raises no CheckedChanged event, so
        /// the panels are also refreshed explicitly.
        /// </summary>
        internal void SelectLossMethod(MetodoPerda tipo)
        {
            (tipo == MetodoPerda.DarcyWeisbach ? darcyWeisbachRadio : tipo == MetodoPerda.HazenWilliams ? hazenWilliamsRadio : fairWhippleRadio).Checked = true;
            UpdateMethodPanels();
        }

        /// <summary>
        /// Returns early if the label or the temperature box has not been created yet. A
        /// temperature outside 0 to 100, or text that does not parse, shows the fallback text.
        /// Otherwise the label joins resource strings around the viscosity from
        /// HydraulicCalculator.KinematicViscosity, adds a further segment above 40 °C, and names
        /// the selected material's Standard, or a resource string for the custom entry.
        /// </summary>
        private void UpdateMaterialInfo()
        {
            if (materialInfoLabel == null || temperatureBox == null) return;
            if (TryParseNumber(temperatureBox.Text, out double temperature) && temperature >= 0 && temperature <= 100)
            {
                double viscosity = HydraulicCalculator.KinematicViscosity(temperature);
                string standard = materialCombo != null && materialCombo.SelectedIndex >= 0 && materialCombo.SelectedIndex < HydraulicCalculator.PipeMaterials.Length
                    ? HydraulicCalculator.PipeMaterials[materialCombo.SelectedIndex].Standard
                    : Resources.Strings.LL();
                materialInfoLabel.Text = Resources.Strings.Ll() + viscosity.ToString(Resources.Strings.JT(), culture) + Resources.Strings.LM()
                    + (temperature > 40 ? Resources.Strings.Lm() : "") + Resources.Strings.LN() + standard + Resources.Strings.Ln();
                return;
            }
            materialInfoLabel.Text = Resources.Strings.LO();
        }

        /// <summary>
        /// Selecting the custom entry (index PipeMaterials.Length) returns at once and leaves the
        /// typed roughness unchanged. A tabulated material writes its roughness inside the
        /// updatingRoughness guard.
        /// </summary>
        private void OnMaterialSelected(object sender, EventArgs e)
        {
            if (materialCombo.SelectedIndex < 0 || materialCombo.SelectedIndex >= HydraulicCalculator.PipeMaterials.Length) return;
            updatingRoughness = true;
            roughnessBox.Text = FormatNumber(HydraulicCalculator.PipeMaterials[materialCombo.SelectedIndex].Roughness);
            updatingRoughness = false;
            UpdateMaterialInfo();
        }

        /// <summary>
        /// When a tabulated material is selected and the text no longer parses, or differs from its
        /// roughness by 1e-12 or more, the combo moves to the custom entry. For example, changing a
        /// tabulated 0,1 to 0,15 selects "Personalizado...". That change fires OnMaterialSelected,
        /// which returns early for the custom index.
        /// </summary>
        private void OnRoughnessChanged(object sender, EventArgs e)
        {
            if (updatingRoughness) return;
            int idx = materialCombo.SelectedIndex;
            if (idx >= 0 && idx < HydraulicCalculator.PipeMaterials.Length)
            {
                if (!TryParseNumber(roughnessBox.Text, out double d) || Math.Abs(d - HydraulicCalculator.PipeMaterials[idx].Roughness) >= 1e-12)
                    materialCombo.SelectedIndex = HydraulicCalculator.PipeMaterials.Length;
            }

            UpdateMaterialInfo();
        }

        /// <summary>
        /// Closing with Retry skips validation in OnFormClosing, so no settings are collected and
        /// the caller must read IsOverrideConfirmed and the Retry result instead.
        /// </summary>
        private void OnImportClick(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, Resources.Strings.LX(), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                IsOverrideConfirmed = true;
                DialogResult = DialogResult.Retry;
                Close();
            }
        }

        // ---------------------------------------------------------------
        // Auxiliares
        // ---------------------------------------------------------------
        private static TabPage CreateTab(string title)
        {
            // AutoScroll lets content taller than the page scroll instead of being clipped.
            TabPage page = new TabPage(title)
            {
                Padding = new Padding(10),
                UseVisualStyleBackColor = true,
                AutoScroll = true
            };
            return page;
        }

        /// <summary>
        /// Always eight decimals in pt-BR, with a comma separator: 150 becomes "150,00000000" and
        /// 0.5 becomes "0,50000000".
        /// </summary>
        private static string FormatNumber(double val)
        {
            return val.ToString("F8", culture);
        }

        /// <summary>
        /// Null becomes empty and fails to parse. Dots are turned into commas so "1.5" and "1,5"
        /// both read as 1.5 under pt-BR, while "1.000,5" becomes "1,000,5" and fails.
        /// NumberStyles.Float also accepts a sign and exponents such as "1e-3".
        /// </summary>
        private static bool TryParseNumber(string text, out double val)
        {
            return double.TryParse((text ?? "").Trim().Replace('.', ','), NumberStyles.Float, culture, out val);
        }

        /// <summary>
        /// Adds the label and a right-aligned box, then registers the field with its label minus
        /// the trailing colon, for use in validation messages. The caller's y advances by 32.
        /// </summary>
        private void AddNumericField(Control parent, ref int y, string label, double value, double min, double max, bool exclusiveMin, Action<double> commit)
        {
            parent.Controls.Add(new Label
            {
                Text = label,
                Location = new Point(16, y + 4),
                Size = new Size(440, 20)
            });
            TextBox box = new TextBox
            {
                Location = new Point(466, y),
                Width = 110,
                Text = FormatNumber(value),
                TextAlign = HorizontalAlignment.Right
            };
            parent.Controls.Add(box);
            numericFields.Add((box, label.TrimEnd(':'), min, max, exclusiveMin, commit));
            y += 32;
        }

        /// <summary>
        /// Takes y by value, so the caller advances it. commits is indexed in step with values and
        /// must be at least as long. Each box gets an inclusive range of -1e12 to 1e12 and a
        /// message label built from the row label, resource strings and the 1-based box number.
        /// </summary>
        private void AddNumericRow(Control parent, int y, string label, double[] values, Action<double>[] commits)
        {
            parent.Controls.Add(new Label
            {
                Text = label,
                Location = new Point(16, y + 4),
                Size = new Size(170, 20)
            });
            for (int i = 0; i < values.Length; i++)
            {
                TextBox box = new TextBox
                {
                    Location = new Point(196 + i * 130, y),
                    Width = 120,
                    Text = FormatNumber(values[i]),
                    TextAlign = HorizontalAlignment.Right
                };
                parent.Controls.Add(box);
                numericFields.Add((box, label + Resources.Strings.eF() + (i + 1).ToString() + Resources.Strings.LP(), -1e12, 1e12, false, commits[i]));
            }
        }

        /// <summary>
        /// Puts the label above a 400-pixel box, advances y by 54 and returns the box so the caller
        /// can read it in CollectSettings.
        /// </summary>
        private static TextBox AddTextField(Control parent, ref int y, string label, string value)
        {
            parent.Controls.Add(new Label
            {
                Text = label,
                Location = new Point(16, y),
                AutoSize = true
            });
            TextBox box = new TextBox
            {
                Location = new Point(18, y + 20),
                Width = 400,
                Text = value
            };
            parent.Controls.Add(box);
            y += 54;
            return box;
        }

        /// <summary>
        /// Returns until the label exists and two fields are registered. The first field's value is
        /// divided by the second, which must be positive; for example 36 and 12 give 3 shown as
        /// "3,00", and 3 / 3.6 gives "0,83".
        /// </summary>
        private void UpdateFlowLabel()
        {
            if (flowLabel == null || numericFields.Count < 2) return;
            if (TryParseNumber(numericFields[0].control.Text, out double Q) && TryParseNumber(numericFields[1].control.Text, out double t) && t > 0)
            {
                double qLs = Q / t;
                flowLabel.Text = "Vazão de projeto: " + qLs.ToString("F2", culture) + " L/s  (" + (qLs / 3.6).ToString("F2", culture) + " m³/h)";
            }
            else flowLabel.Text = "";
        }

        /// <summary>
        /// The base call raises FormClosing first, and only an OK close is validated. A null result
        /// lets the close proceed; an empty string cancels without a message because the user
        /// already answered a prompt; any other text is shown as a warning. On failure the close is
        /// cancelled and CurrentSettings is reset to null.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (DialogResult != DialogResult.OK) return;

            string validacao = CollectSettings();
            if (validacao != null)
            {
                if (validacao.Length > 0) MessageBox.Show(this, validacao, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                e.Cancel = true;
                CurrentSettings = null;
            }
        }

        /// <summary>
        /// Returns null on success, otherwise the message for the first failure. It starts from a
        /// fresh PipeSettings.Load(), so the values of a failed attempt are discarded. Fields are
        /// parsed in registration order, and each one is committed only after it passes. With
        /// exclusiveMin, min 0 and max 24, "0" and "24,5" are rejected and "24" is accepted.
        /// </summary>
        private string CollectSettings()
        {
            CurrentSettings = PipeSettings.Load();
            CurrentSettings.LossMethod = SelectedLossMethod;

            foreach ((TextBox control, string label, double min, double max, bool exclusiveMin, Action<double> commit) field in numericFields)
            {
                if (!TryParseNumber(field.control.Text, out double d)) { field.control.Focus(); return "Preencha o campo: " + field.label; }
                if ((field.exclusiveMin ? d <= field.min : d < field.min) || d > field.max)
                { field.control.Focus(); return field.label + " deve ser " + (field.exclusiveMin ? "maior que " : ">= ") + FormatNumber(field.min) + " e <= " + FormatNumber(field.max) + "."; }
                field.commit(d);
            }

            // Runs after all commits, so it compares the committed values of the two Insumos
            // pairs.
            if (CurrentSettings.MinVelocityLimit > CurrentSettings.MaxVelocityLimit || CurrentSettings.MinPressure > CurrentSettings.RecommendedPressure)
                return "Cada coeficiente não pode ser MENOR do que a facilidade (ou de influência respectivamente).";

            // ValidateName returns null for an accepted name, and the name is stored trimmed.
            string err = ScheduleBuilder.ValidateName(layoutCombo.Text);
            if (err != null) { layoutCombo.Focus(); return err; }
            CurrentSettings.DefaultSystemName = layoutCombo.Text.Trim();

            CurrentSettings.OpenReportAfterExport = false;
            // Falls back to the initial value only if the radio is null.
            CurrentSettings.UsePlasticPipe = carbonSteelRadio != null ? carbonSteelRadio.Checked : initialSettings.UsePlasticPipe;
            CurrentSettings.CheckVelocity = buryAllCheck.Checked;
            // True only when routing is checked and bury-all is not, matching the way bury-all
            // disables the routing box.
            CurrentSettings.IncludeLocalLosses = routeStreetsCheck.Checked && !CurrentSettings.CheckVelocity;
            CurrentSettings.ShowFlowLabels = wholeSystemRadio.Checked;
            CurrentSettings.ShowPressureLabels = jumpAtStartCheck.Checked;
            CurrentSettings.ShowDiameterLabels = camargoRadio.Checked;
            CurrentSettings.ShowVelocityLabels = excludePumpBuildingCheck.Checked;
            CurrentSettings.FlowLabelFormat = setCodeBox.Text.Trim();
            CurrentSettings.PressureLabelFormat = pumpStandardBox.Text.Trim();
            CurrentSettings.VelocityLabelFormat = mappingPathBox.Text.Trim();
            CurrentSettings.DiameterLabelFormat = updatedMappingPathBox.Text.Trim();
            CurrentSettings.ExportReport = updateMappingCheck.Checked;
            // The custom entry, or no selection, is stored as -1, so the next dialog opens on the
            // custom entry.
            CurrentSettings.MaterialIndex = materialCombo.SelectedIndex >= 0 && materialCombo.SelectedIndex < HydraulicCalculator.PipeMaterials.Length ? materialCombo.SelectedIndex : -1;
            CurrentSettings.ShowWarnings = ardCheck.Checked;
            CurrentSettings.VerboseLog = detailedSketchRadio.Checked;

            // True in separate-jump mode, or in whole-system mode with the jump at the start. In
            // those cases, unless bury-all is on, both codes must be non-empty and must differ
            // after HydraulicAnalysis.NormalizeName.
            bool needsPumpCodes = !CurrentSettings.ShowFlowLabels || CurrentSettings.ShowPressureLabels;
            if (needsPumpCodes && !CurrentSettings.CheckVelocity)
            {
                if (CurrentSettings.FlowLabelFormat.Length == 0 || CurrentSettings.PressureLabelFormat.Length == 0) return "Informe a sigla do conjunto de pranchas e a norma de instalação da bomba.";
            }
            if (needsPumpCodes && !CurrentSettings.CheckVelocity && HydraulicAnalysis.NormalizeName(CurrentSettings.FlowLabelFormat) == HydraulicAnalysis.NormalizeName(CurrentSettings.PressureLabelFormat))
                return "A sigla do conjunto de pranchas e a norma de instalação da bomba devem ser distintas.";
            // The first De/Para path is required in every case, and the second only when updating
            // is checked.
            if (CurrentSettings.VelocityLabelFormat.Length == 0) return "Informe a sigla e o caminho do De/Para para a rede existente.";
            if (CurrentSettings.ExportReport && CurrentSettings.DiameterLabelFormat.Length == 0) return "Informe o caminho do De/Para a ser atualizado com os novos dados.";

            // This prompt appears only for Darcy-Weisbach with a water temperature above 40, the
            // same threshold at which UpdateMaterialInfo adds its extra text. Any answer other
            // than Yes focuses the temperature box and returns an empty string, so the close is
            // cancelled without a second message.
            if (CurrentSettings.IsDarcyWeisbach && CurrentSettings.WaterTemperature > 40
                && MessageBox.Show(this, "Temperaturas maiores que 40 °C costumam ser agressivas - o coeficiente tabelado pode não ser aplicável.\nDeseja continuar assim?",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                temperatureBox.Focus();
                return "";
            }

            return null;
        }

        /// <summary>
        /// Used by FormatNumber, TryParseNumber and the computed labels, so typed and displayed
        /// numbers always use the pt-BR comma as the decimal separator.
        /// </summary>
        private static readonly CultureInfo culture = new CultureInfo("pt-BR");
    }
}
