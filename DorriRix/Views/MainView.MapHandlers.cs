using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DorriRix.Abstractions.Raster;
using DorriRix.Core.Diagnostics;
using DorriRix.Core.Staking;
using DorriRix.ViewModels;

namespace DorriRix.Views;

public sealed partial class MainView : UserControl
{
	/// <summary>컨트롤 바 — 3초 안에 포인터 이벤트가 한 번도 없으면 서서히 사라집니다.</summary>
	private static readonly TimeSpan ControlBarIdle = TimeSpan.FromSeconds(3);
	private static readonly TimeSpan ControlBarFadeOut = TimeSpan.FromSeconds(3);
	private static readonly TimeSpan ControlBarFadeIn = TimeSpan.FromSeconds(1);

	/// <summary>백그라운드에서 만든 고해상도 패치 비트맵을 화면에 표시합니다.</summary>
	private async void OnMapCanvasHighResPatchRequested(object? sender, HighResPatchRequestArgs args)
	{
		if (DataContext is not MainViewModel vm)
		{
			return;
		}

		// 새 패치가 오면 진행 중인 이전 작업은 폐기합니다.
		_highResCts?.Cancel();
		_highResCts?.Dispose();
		// Each request replaces the shared source, so a slower earlier request sees its own token
		// cancelled and drops its result instead of overwriting a newer patch.
		CancellationTokenSource cts = new();
		_highResCts = cts;
		CancellationToken token = cts.Token;

		try
		{
			// ① 원본 픽셀 추출(백그라운드)
			HighResPatchResult? result = await vm.CreateHighResPatchAsync(
				args.Source,
				args.ContentX, args.ContentY, args.ContentWidth, args.ContentHeight,
				args.ViewportWidth, args.ViewportHeight, token);
			// A null result or a cancellation that arrives after the read ends the request without
			// touching the canvas.
			if (result is null || token.IsCancellationRequested)
			{
				return;
			}

			HighResPatchData patch = result.Value.Data;
			Bitmap? uiSource = result.Value.Source;
			// ② WriteableBitmap 조립 — 픽셀 포맷은 Bgra8888 그대로 사용합니다.
			WriteableBitmap bitmap = await Task.Run(() =>
			{
				WriteableBitmap wb = new(
					new PixelSize(patch.PixelWidth, patch.PixelHeight),
					new Avalonia.Vector(96, 96),
					Avalonia.Platform.PixelFormat.Bgra8888,
					Avalonia.Platform.AlphaFormat.Premul);
				using ILockedFramebuffer framebuffer = wb.Lock();
				// Copies the whole buffer in one block, which assumes Bgra holds exactly
				// PixelWidth × PixelHeight × 4 bytes with no row padding.
				System.Runtime.InteropServices.Marshal.Copy(patch.Bgra, 0, framebuffer.Address, patch.Bgra.Length);
				return wb;
			}, token);

			// The bitmap was built but is no longer wanted, so it is disposed here because nothing
			// else holds it.
			if (token.IsCancellationRequested)
			{
				bitmap.Dispose();
				return;
			}

			if (_mapCanvas is not null)
			{
				// The rectangle is in content coordinates, so the canvas can place a patch that is
				// smaller than the view at the region it was read from.
				_mapCanvas.SetHighResPatch(
					bitmap,
					new Avalonia.Rect(patch.ContentX, patch.ContentY, patch.ContentWidth, patch.ContentHeight),
					patch.LevelIndex,
					uiSource);
				string levelInfo = patch.LevelIndex == 0 ? "L0(원본 최대 해상도 1:1)" : $"L{patch.LevelIndex}(오버뷰 피라미드)";
				AppLogger.Info("MAP", $"고해상도 패치 적용: {levelInfo} ({patch.PixelWidth}×{patch.PixelHeight}px)");
			}
		}
		catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
		{
			// 새 패치가 다시 Cancel/Dispose한 경우입니다.
		}
		catch (Exception ex)
		{
			AppLogger.Error("MAP", $"고해상도 패치 생성 실패: {ex.Message}");
		}
	}

	/// <summary>점 위에서 우클릭 — 그 점의 좌표 줄을 클립보드에 복사합니다.
	/// Handled로 맵까지 번지는 것만 막습니다.</summary>
	private async void OnStakePointContextRequested(object? sender, ContextRequestedEventArgs e)
	{
		if (DataContext is not MainViewModel vm)
		{
			return;
		}

		IEnumerable<Visual> visuals = e.Source is Visual source ? source.GetSelfAndVisualAncestors() : Array.Empty<Visual>();
		// Walks up from the clicked visual to the first control whose DataContext is a StakePoint,
		// so clicks on child elements of a point still resolve it.
		StakePoint? found = visuals.OfType<Control>().Select(c => c.DataContext)
			.OfType<StakePoint>().Select(p => (StakePoint?)p).FirstOrDefault();
		if (found is not { } point || vm.CoordinateLineOf(point.Number) is not { } line)
		{
			return;
		}

		// Handled is set only after a point and its line are found, so right-clicks elsewhere
		// still reach the map.
		e.Handled = true;
		try
		{
			TopLevel? top = TopLevel.GetTopLevel(this);
			if (top?.Clipboard is { } clipboard)
			{
				await clipboard.SetTextAsync(line);
				vm.CustomStatusMessage = $"{point.DisplayName} 좌표를 복사했습니다 — {line}";
			}
		}
		catch (Exception ex)
		{
			vm.CustomStatusMessage = "클립보드에 넣지 못했습니다";
			AppLogger.Warn("STAKE", $"점 좌표 복사 실패: {ex.Message}");
		}
	}

	/// <summary>
	/// 화면이 VM 에 넘기는 연결을 지금 DataContext 에 잇습니다. 생성자와 DataContext 가 바뀔 때마다 불리며,
	/// 같은 VM 에 다시 불려도 값을 덮어쓸 뿐이라 겹치지 않습니다.
	/// </summary>
	private void WireViewModelCallbacks()
	{
		WireUserMovedMapProvider();
	}

	/// <summary>맵 위젯(MapCanvasControl)의 이동 여부를 VM에 연결합니다.</summary>
	private void WireUserMovedMapProvider()
	{
		if (DataContext is MainViewModel mainVm)
		{
			mainVm.UserMovedMapProvider = () => _mapCanvas?.UserHasMovedView ?? false;
		}
	}
}
