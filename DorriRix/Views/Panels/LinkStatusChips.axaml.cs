using Avalonia.Controls;
using Avalonia.Layout;

namespace DorriRix.Views.Panels;

// 하단 StatusBar의 GNSS / NTRIP 상태칩.
// 점(9px 원) 색은 뷰모델 프로퍼티에 바인딩. GNSS 점은 blink 클래스가 켜지면 점멸하며, 그 스타일은 이 컨트롤의 Styles에 정의.
public partial class LinkStatusChips : UserControl
{
    public LinkStatusChips()
    {
        // Loads the AXAML, including the blink style and all view-model bindings.
        InitializeComponent();
    }
}
