namespace ObleTo;

/// <summary>A null Percent means no percentage is known for this step.</summary>
internal sealed record UpdateProgress(string Message, int? Percent = null);
