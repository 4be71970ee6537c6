namespace DorriRix.Core.Gnss.Ubx;

/// <summary>
/// 받는 기계에 보낼 명령 한 개. 이름, 보낼 조각 전체, 기다릴 ACK의 클래스·ID를 담는다.
/// </summary>
public readonly record struct UbxConfigCommand(
    string Name,
    byte[] Packet,
    byte AckClass,
    byte AckId);
