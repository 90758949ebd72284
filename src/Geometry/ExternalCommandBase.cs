/*
 * Base class for Revit commands that checks licensing and the active document before calling the
 * subclass's ExecuteCore. Execute runs three license checks in order; a LicenseException from any
 * of them is logged under the command name and ends the command as Cancelled. Next it requires an
 * open project document that is not a family document. Only then does it call ExecuteCore, mapping
 * a Revit cancellation to Cancelled and any other exception to a logged Failed result. Subclasses
 * use TryRunInTransaction to wrap model changes and RunAssistantTool to hand work to the assistant
 * dispatcher.
 */
using System;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Geometry;

public abstract class ExternalCommandBase : IExternalCommand
{
	protected abstract string GetCommandName();

	protected abstract Result ExecuteCore(UIDocument uiDocument, Document document);

	/// <summary>
	/// The transaction name is a fixed resource prefix followed by the command name.
	/// </summary>
	protected string GetTransactionName() { return (Resources.Strings.CQi() + this.GetCommandName()); }

	protected ExternalCommandBase()
	{
		global::Calculator.LicenseScope.RequireActiveScope();
	}

	public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
	{
		try
		{
			global::Calculator.LicenseScope.ValidateEnvironment();
		}
		catch (global::Calculator.LicenseException ex) { global::Calculator.ConnectorHelpers.WriteLogEntry(this.GetCommandName(), ex.Message); return Result.Cancelled; }

		try
		{
			global::Calculator.LicenseManager.EnsureLicensed();
		}
		catch (global::Calculator.LicenseException ex) { global::Calculator.ConnectorHelpers.WriteLogEntry(this.GetCommandName(), ex.Message); return Result.Cancelled; }

		try
		{
			// The stored-license check runs only when primary keys are present.
			if (global::Calculator.KeyStore.HasPrimaryKeys)
			{
				global::Calculator.License license = global::Calculator.LicenseManager.GetActiveLicense();
				// Rejects a missing or unverified license, one more than 60 seconds past its
				// expiry, or one whose hardware id differs ordinally from the trimmed, lower-cased
				// machine fingerprint.
				if (license == null || !license.GetIsVerified() || (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > license.GetExpiresAtUnix() + 60L || !string.Equals(license.GetHardwareId(), (global::Calculator.HardwareFingerprint.GetFingerprint() ?? Resources.Strings.q()).Trim().ToLowerInvariant(), StringComparison.Ordinal)))
				{
					throw new global::Calculator.LicenseException(Resources.Strings.II());
				}
			}
		}
		catch (global::Calculator.LicenseException ex) { global::Calculator.ConnectorHelpers.WriteLogEntry(this.GetCommandName(), ex.Message); return Result.Cancelled; }

		UIDocument uiDocument = commandData.Application.ActiveUIDocument;
		// Missing or family documents are logged and answered as Cancelled, without calling
		// ExecuteCore.
		if (uiDocument == null || uiDocument.Document == null) { global::Calculator.ConnectorHelpers.WriteLogEntry(this.GetCommandName(), Resources.Strings.CQJ() + this.GetCommandName() + Resources.Strings.F()); return Result.Cancelled; }
		if (uiDocument.Document.IsFamilyDocument) { global::Calculator.ConnectorHelpers.WriteLogEntry(this.GetCommandName(), Resources.Strings.CQj()); return Result.Cancelled; }
		// A Revit OperationCanceledException, such as the user aborting a pick, returns Cancelled
		// without a log entry.
		try { return this.ExecuteCore(uiDocument, uiDocument.Document); }
		catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
		catch (Exception ex) { global::Calculator.ConnectorHelpers.WriteLogEntry(this.GetCommandName(), Resources.Strings.CQK() + ex.Message); return Result.Failed; }
	}

	/// <summary>
	/// Runs the action inside one named transaction. It returns false with an error when the action
	/// throws or the commit does not end as Committed; in that case error holds the status name.
	/// </summary>
	protected bool TryRunInTransaction(Document document, Action action, out string error)
	{
		error = null;
		using (Transaction transaction = new Transaction(document, GetTransactionName()))
		{
			transaction.Start();
			try
			{
				action();
				TransactionStatus status = transaction.Commit();
				if (status != TransactionStatus.Committed) { error = status.ToString(); return false; }
				return true;
			}
			catch (Exception ex)
			{
				error = ex.Message;
				// Rolls back only a transaction still open; the using block then disposes it.
				if (transaction.HasStarted() && !transaction.HasEnded()) { transaction.RollBack(); }
				return false;
			}
		}
	}

	/// <summary>
	/// Runs an assistant tool on the host's thread as this command. Nothing to change, a No in its
	/// confirmation or a rolled-back change is logged and answers Cancelled.
	/// </summary>
	protected Result RunAssistantTool(UIDocument uiDocument, string toolName, System.Collections.Generic.Dictionary<string, object> args)
	{
		try
		{
			// Only AssistantException is handled here; any other exception from the dispatch
			// reaches the caller.
			global::Analysis.CommandDispatch.Execute(toolName, args, new global::Analysis.RevitDispatcher.DispatchContext
			{
				application = uiDocument.Application,
				request = new global::Analysis.RevitDispatcher.DispatchRequest()
			});
		}
		catch (global::Analysis.AssistantException ex)
		{
			global::Calculator.ConnectorHelpers.WriteLogEntry(GetCommandName(), ex.Message);
			return Result.Cancelled;
		}
		return Result.Succeeded;
	}
}
