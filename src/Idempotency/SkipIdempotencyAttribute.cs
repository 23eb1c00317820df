using System;

namespace ALDENO.API.Idempotency
{
	/// <summary>
	/// Exempts a controller or action from the idempotency middleware.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true)]
	public sealed class SkipIdempotencyAttribute : Attribute
	{
	}
}
