using DorriRix.Core.Settings;

namespace DorriRix.ViewModels;

/// <summary>수신기 프로필과 설정 화면에 보일 이름의 쌍.</summary>
public sealed record ReceiverProfileChoice(ReceiverProfile Profile, string DisplayName);
