/*
 * Exception pairing an integer code with a message; CatalogCache builds its text and decides from
 * the code and message whether it is retryable.
 */
using System;
using System.Runtime.CompilerServices;

namespace Catalog;

internal sealed class CodedException2 : Exception
{
	public readonly int ErrorCode;

	public readonly string ErrorMessage;

	public CodedException2(int code, string message)
		: base(CatalogCache.ErrorMessage(code, message, Resources.Strings.ErrorMessageFormat()))
	{
		ErrorCode = code;
		// A null message is replaced with the unknown-error text only here; the base constructor
		// above already received the original, possibly null, value.
		ErrorMessage = message ?? Resources.Strings.UnknownError();
	}

	[SpecialName]
	public bool IsRecoverable()
	{
		return CatalogCache.IsRetryable(ErrorCode, ErrorMessage);
	}
}
