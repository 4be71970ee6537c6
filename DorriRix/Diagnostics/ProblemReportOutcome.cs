namespace DorriRix.Diagnostics;

/// <summary>Outcome of a user-initiated problem report.</summary>
public readonly record struct ProblemReportOutcome(bool Sent, string Message);
