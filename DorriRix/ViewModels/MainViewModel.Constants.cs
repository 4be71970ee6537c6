/*
 * Holds the fixed time spans, baud-rate candidates and step sizes that the rest of MainViewModel
 * reads, plus a small private record that pairs a latitude and longitude with a source label.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorriRix.ViewModels;

public sealed partial class MainViewModel
{
    private static readonly TimeSpan RawGgaFreshness = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan StatsLogPeriod = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan UbxAckTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan DataStallAfter = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Four rates in baud, listed with 230400 first rather than in ascending order.
    /// </summary>
    private static readonly int[] UnicoreBaudCandidates = [230400, 115200, 460800, 921600];
    private static readonly TimeSpan PassiveProbeWindow = TimeSpan.FromMilliseconds(1500);
    private static readonly TimeSpan UnicoreProbeWindow = TimeSpan.FromMilliseconds(900);
    private static readonly TimeSpan MonVerTimeout = TimeSpan.FromMilliseconds(1500);
    private static readonly TimeSpan UnicoreBinaryDeadline = TimeSpan.FromSeconds(4);

    /// <summary>
    /// One of only two public values here, so code outside this class can read it.
    /// </summary>
    public static readonly TimeSpan RoundWatchInterval = TimeSpan.FromHours(24);
    private static readonly TimeSpan LastKnownSavePeriod = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan UndoWindow = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Four steps in ascending order, from 0.01 to 1.0.
    /// </summary>
    private static readonly double[] NudgeSteps = [0.01, 0.1, 0.5, 1.0];
    public static readonly TimeSpan UpdateWatchInterval = TimeSpan.FromMinutes(1);

    private static readonly TimeSpan WitCorrectionVerdictAfter = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan WitDiagnosticLogEvery = TimeSpan.FromSeconds(10);

    /// <summary>
    /// As a record, it compares by value across all three fields.
    /// </summary>
    private sealed record TestPosition(double Latitude, double Longitude, string Source);
}
