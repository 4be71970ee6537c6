using System;
using DorriRix.Abstractions.Ntrip;

namespace DorriRix.Core.Ntrip;

/// <summary>
/// NTRIP 보정정보 건강도 평가.
///
/// <para>
/// 이전 경로가 건강을 "연결됨 AND 최근 RTCM 수신"으로 단순 판단해, 캐스터 측 파이프라인이
/// 단절돼 보정 메시지가 멈춰도 녹색으로 머무는 혼선 경로가 있었다. 여기서 건강을 세 단계로 나눈다.
/// </para>
/// </summary>
public static class NtripHealthEvaluator
{
    /// <summary>마지막 RTCM 이 이 안에 들어왔으면 흐르는 것으로 본다.</summary>
    public static readonly TimeSpan FreshLimit = TimeSpan.FromSeconds(3);

    /// <summary>이보다 오래 비면 들어오는 양이 수신기 계산을 돌리지 못하는 상태로 본다.</summary>
    public static readonly TimeSpan StaleLimit = TimeSpan.FromSeconds(10);

    /// <summary>
    /// NTRIP 스트림의 건강도.
    /// </summary>
    /// <param name="active">NTRIP 이 켜져 있는가.</param>
    /// <param name="state">연결 상태.</param>
    /// <param name="sinceLastRtcm">마지막 RTCM 수신 이후 경과. 한 번도 못 받았으면 null.</param>
    public static NtripHealth Evaluate(bool active, NtripConnectionState state, TimeSpan? sinceLastRtcm)
    {
        if (!active)
        {
            return NtripHealth.Off;
        }

        // A stream that has never delivered any RTCM (null age) counts as not flowing, even while
        // in the Streaming state.
        if (state != NtripConnectionState.Streaming || sinceLastRtcm is not { } age)
        {
            return NtripHealth.NotFlowing;
        }

        if (age <= FreshLimit)
        {
            return NtripHealth.Flowing;
        }

        // Example: an age of 5 s is Intermittent and 12 s is NotFlowing; exactly 3 s and exactly
        // 10 s fall in the lower band.
        return age <= StaleLimit
            ? NtripHealth.Intermittent
            : NtripHealth.NotFlowing;
    }
}
