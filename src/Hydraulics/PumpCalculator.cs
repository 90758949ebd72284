/*
 * Sizes a pump from flow, head and efficiencies, and builds a pipe-system analysis from two
 * optional drawing extents. CalculatePump checks licensing first. It then validates the inputs and
 * either returns the collected errors or derives hydraulic, shaft and motor power in horsepower
 * and kilowatts. CalculateSystem derives flow and diameters, copies each extent into its branch
 * through ApplyBranch, and only then asks the analysis to recalculate. A report builder is loaded
 * on first use and cached in static state that GetStore and GetStoreName share, and its name goes
 * into the version text.
 */
using Calculator;
using Catalog;
using Resources;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Hydraulics {
	internal static class PumpCalculator {
		public const string LabName = "Laboratório de Bombas";
		/// <summary>
		/// Holds the builder once it has loaded; stays null if loading failed.
		/// </summary>
		internal static ReportBuilder store;
		/// <summary>
		/// Message from a failed load; once set, GetStore stops retrying and keeps returning null.
		/// </summary>
		internal static string storeError;

		internal static SizingResult CalculatePump(double flowPerHour, double head, double efficiency, double secondaryEfficiency) {
			LicenseScope.ValidateEnvironment();
			LicenseManager.EnsureLicensed();
			if (KeyStore.HasPrimaryKeys) {
				License license = LicenseManager.GetActiveLicense();
				// The licence is rejected if it is missing, unverified, more than 60 seconds past
				// its expiry, or bound to a hardware id other than the trimmed, lower-cased
				// fingerprint, compared ordinally. This check runs only when primary keys exist.
				if (license == null || !license.GetIsVerified() || DateTimeOffset.UtcNow.ToUnixTimeSeconds() > license.GetExpiresAtUnix() + 60L || !string.Equals(license.GetHardwareId(), (HardwareFingerprint.GetFingerprint() ?? Strings.FallbackText()).Trim().ToLowerInvariant(), StringComparison.Ordinal))
					throw new LicenseException(Strings.LicenseInvalidMessage());
			}
			// A NaN secondary efficiency is stored as 0, which HasSecondaryEfficiency reads as
			// absent; any other value outside (0, 1] is reported as an error below.
			SizingResult result = new SizingResult {
				FlowPerHour = flowPerHour,
				Head = head,
				Efficiency = efficiency,
				SecondaryEfficiency = double.IsNaN(secondaryEfficiency) ? 0.0 : secondaryEfficiency
			};
			if (double.IsNaN(flowPerHour) || flowPerHour <= 0.0)
				result.Errors.Add(Strings.InvalidFlowMessage());
			if (double.IsNaN(head) || head <= 0.0)
				result.Errors.Add(Strings.InvalidHeadMessage());
			if (double.IsNaN(efficiency) || efficiency <= 0.0 || efficiency > 1.0)
				result.Errors.Add(Strings.InvalidEfficiencyMessage());
			if (!double.IsNaN(secondaryEfficiency) && (secondaryEfficiency <= 0.0 || secondaryEfficiency > 1.0))
				result.Errors.Add(Strings.InvalidSecondaryEfficiencyMessage());

			// Every check runs before this return, so all invalid inputs are reported together and
			// none of the power fields are filled.
			if (result.Errors.Count > 0)
				return result;

			// Example: a flow of 36 per hour gives 0.01 per second, and with a head of 30 the
			// hydraulic horsepower is 1000 × 0.01 × 30 / 75 = 4.
			result.FlowPerSecond = flowPerHour / 3600.0;
			result.HydraulicHorsepower = 1000.0 * result.FlowPerSecond * head / 75.0;
			result.HydraulicPowerKw = HydraulicCalculator.Gravity * result.FlowPerSecond * head;
			// With efficiency 0.8 that 4 becomes 5 shaft horsepower; a secondary efficiency of 0.9
			// then gives about 5.56 for the motor.
			result.ShaftHorsepower = result.HydraulicHorsepower / efficiency;
			result.ShaftPowerKw = result.HydraulicPowerKw / efficiency;
			result.MotorHorsepower = result.HasSecondaryEfficiency() ? result.ShaftHorsepower / result.SecondaryEfficiency : result.ShaftHorsepower;
			result.MotorPowerKw = result.HasSecondaryEfficiency() ? result.ShaftPowerKw / result.SecondaryEfficiency : result.ShaftPowerKw;
			// The motor size is scaled from horsepower, not from kilowatts.
			result.MotorSize = ReportWriter.RoundToScale(result.MotorHorsepower);
			if (!result.HasSecondaryEfficiency())
				result.SeverityMessages.Add((0, Strings.MissingSecondaryEfficiencyNotice()));
			// Severity 0 marks the missing-efficiency notice and 1 the low-efficiency warning;
			// validation has already ruled out values at or below 0.
			if (efficiency < 0.3)
				result.SeverityMessages.Add((1, Strings.LowEfficiencyPrefix() + UiHelpers.FormatNumber(efficiency, 2) + Strings.LowEfficiencySuffix()));
			return result;
		}

		internal static HydraulicAnalysis CalculateSystem(PipeSettings settings, double flowPerHour, DataExtent primary, DataExtent secondary) {
			// A given flow overwrites settings.DefaultDiameter with flow times MaxVelocity, so the
			// caller's settings object is changed. With no flow, the fallback below divides that
			// stored value back by MaxVelocity.
			if (flowPerHour > 0.0)
				settings.DefaultDiameter = flowPerHour * settings.MaxVelocity;
			HydraulicAnalysis analysis = new HydraulicAnalysis(settings, Strings.PumpAnalysisName()) {
				IsFlagged = true
			};
			analysis.FlowPerHour = flowPerHour > 0.0 ? flowPerHour : settings.DefaultDiameter / settings.MaxVelocity;
			analysis.FlowPerSecond = analysis.FlowPerHour / 3600.0;
			analysis.DurationDays = settings.MaxVelocity / 24.0;
			// Example: 0.01 per second and a MaxVelocity of 24 give DurationDays 1, so the ideal
			// diameter is 1.3 × 0.1 × 1 × 1000 = 130 mm and the minimum is 1.2 × 0.1 × 1000 = 120
			// mm.
			analysis.IdealDiameterMm = 1.3 * Math.Sqrt(analysis.FlowPerSecond) * Math.Pow(analysis.DurationDays, 0.25) * 1000.0;
			analysis.MinDiameterMm = 1.2 * Math.Sqrt(analysis.FlowPerSecond) * 1000.0;
			// The nominal size is rounded up from the minimum diameter, not the ideal one.
			analysis.NominalDiameter = HydraulicAnalysis.RoundUpToStandardSize(analysis.MinDiameterMm);

			// The primary extent is applied only when velocity checking is off; the secondary one
			// always is, though ApplyBranch ignores a null extent.
			if (!settings.CheckVelocity)
				ApplyBranch(analysis, analysis.PrimaryBranch, primary, Strings.PrimaryBranchLabel());
			ApplyBranch(analysis, analysis.SecondaryBranch, secondary, Strings.SecondaryBranchLabel());
			analysis.PrimaryBranch.MinVelocity = settings.MinVelocityLimit;
			analysis.PrimaryBranch.MaxVelocity = settings.MaxVelocityLimit;
			analysis.SecondaryBranch.MinVelocity = settings.MinPressure;
			analysis.SecondaryBranch.MaxVelocity = settings.RecommendedPressure;
			analysis.SecondaryBranch.StaticHead = analysis.SecondaryBranch.StaticHeight;
			analysis.PrimaryBranch.StaticHead = settings.IncludeLocalLosses ? -analysis.PrimaryBranch.StaticHeight : analysis.PrimaryBranch.StaticHeight;
			analysis.SupplyNote = Strings.SupplyNoteText();
			analysis.PressureNote = Strings.PressureNoteText();
			analysis.PressureMessage = (settings.CheckVelocity ? Strings.PressureMessagePrefix() : Strings.FallbackText()) + Strings.PressureMessageText();
			// If either extent has items, the store name goes into the version text, and this may
			// trigger the first store load.
			analysis.CalculationVersion = primary != null && primary.Items.Count > 0 || secondary != null && secondary.Items.Count > 0 ? Strings.VersionPrefix() + GetStoreName() + Strings.VersionSuffix() : Strings.DefaultVersionText();
			// This runs after every branch field, velocity limit and static head has been set.
			analysis.RecalculateResults();
			// Warns only when both diameters are positive and the secondary branch is narrower
			// than the ideal diameter.
			if (analysis.IdealDiameterMm > 0.0 && analysis.SecondaryBranch.DiameterMm > 0.0 && analysis.SecondaryBranch.DiameterMm < analysis.IdealDiameterMm)
				analysis.Warnings.Add(Strings.DiameterWarningPrefix() + HydraulicAnalysis.FormatNumber(analysis.SecondaryBranch.DiameterMm, 1) + Strings.DiameterWarningMiddle() + HydraulicAnalysis.FormatNumber(analysis.IdealDiameterMm, 1) + Strings.DiameterWarningSuffix());
			return analysis;
		}

		private static void ApplyBranch(HydraulicAnalysis analysis, PriceLine line, DataExtent extent, string title) {
			if (extent == null)
				return;
			line.DiameterMm = extent.MinX;
			line.PipeLength = extent.MaxX;
			line.StaticHeight = extent.MaxY;
			// PipeCount is 1 only when both X bounds are positive.
			line.PipeCount = extent.MinX > 0.0 && extent.MaxX > 0.0 ? 1 : 0;
			// Sums the scaled values of items with a valid category; these count as accessories.
			double activeTotal = extent.Items.Where((DataItem entry) => entry.HasValidCategory()).Sum((DataItem entry) => entry.ScaledValue());
			// Items are split into accessory and fitting lengths only when their scaled values add
			// up to MinY within 0.0005. Otherwise, including when there are no items, all of MinY
			// goes to FittingLength and no records are added.
			if (extent.Items.Count > 0 && Math.Abs(extent.Items.Sum((DataItem entry) => entry.ScaledValue()) - extent.MinY) < 0.0005) {
				line.AccessoryLength = activeTotal;
				line.FittingLength = extent.MinY - activeTotal;
				// These counts add up each item's Scale rather than counting the items.
				line.FittingCount = extent.Items.Where((DataItem entry) => !entry.HasValidCategory()).Sum((DataItem entry) => entry.Scale);
				line.AccessoryCount = extent.Items.Where((DataItem entry) => entry.HasValidCategory()).Sum((DataItem entry) => entry.Scale);
				foreach (DataItem item in extent.Items) {
					// Adds one record per item, accessories and fittings alike, each with element
					// id 0.
					analysis.PipeRecords.Add(new TagRecord {
						Title = title,
						IsAccessory = item.HasValidCategory(),
						ElementIdValue = 0L,
						Owner = Strings.RecordTitlePrefix() + item.Label + Strings.Separator() + item.Scale.ToString(),
						Token = item.Label,
						Score = item.RawValue,
						Weight = item.ScaledValue(),
						Scope = Strings.RecordScope(),
						Tags = item.Unit + Strings.Separator() + item.Scale.ToString() + Strings.ValueSeparator() + HydraulicAnalysis.FormatNumber(item.ScaledValue(), 2) + Strings.UnitSuffix()
					});
				}
				return;
			}
			line.FittingLength = extent.MinY;
			line.AccessoryLength = 0.0;
		}

		internal static ReportBuilder GetStore() {
			// A cached builder or a recorded error both return early, so a failed load is
			// attempted only once.
			if (store != null || storeError != null)
				return store;
			try {
				store = new ReportBuilder(null, Catalog.SettingsStore.Load().GetValues(), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), false);
			} catch (Exception ex) {
				storeError = ex.Message;
			}
			return store;
		}

		internal static string GetStoreName() {
			ReportBuilder builder = PumpCalculator.GetStore();
			if (builder == null)
				return Strings.StoreUnavailable();
			string header = builder.Header();
			// If the delimiter is missing or sits at the very start, the whole header is returned.
			int index = header.IndexOf(Strings.NameDelimiter(), StringComparison.Ordinal);
			if (index > 0)
				return header.Substring(0, index);
			return header;
		}

		internal sealed class SizingResult {
			public double FlowPerHour;
			public double FlowPerSecond;
			public double Head;
			public double Efficiency;
			public double SecondaryEfficiency;
			public double HydraulicHorsepower;
			public double HydraulicPowerKw;
			public double ShaftHorsepower;
			public double ShaftPowerKw;
			public double MotorHorsepower;
			public double MotorPowerKw;
			public double MotorSize;
			/// <summary>
			/// False both for a NaN input, stored as 0, and for a zero secondary efficiency.
			/// </summary>
			public bool HasSecondaryEfficiency() => this.SecondaryEfficiency > 0.0;
			/// <summary>
			/// Pairs of a severity level and its message text.
			/// </summary>
			public List<(int, string)> SeverityMessages = new List<(int, string)>();
			/// <summary>
			/// When this list is non-empty, the derived power fields were left at zero.
			/// </summary>
			public List<string> Errors = new List<string>();
		}
	}
}
