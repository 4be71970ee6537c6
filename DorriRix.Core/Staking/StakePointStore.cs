using System.Text.Json;
using System.Text.Json.Serialization;
using DorriRix.Abstractions.Geo;
using DorriRix.Core.Diagnostics;
using DorriRix.Core.Gnss;

namespace DorriRix.Core.Staking;

/// <summary>
/// 지도 폴더의 측점 목록. 바뀔 때마다 JSON 파일에 저장하고, 만들 때 그 파일을 다시 읽는다.
/// </summary>
public sealed class StakePointStore
{
    // Picked points carry NaN altitude and accuracy, which plain JSON numbers cannot hold.
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        WriteIndented = true,
    };

    private readonly string _jsonPath;
    private readonly List<StakePoint> _points = new();
    private int _nextNumber = 1;

    /// <summary>저장에 실패하면 이유와 함께 불린다. 점은 메모리에 남지만 앱을 닫으면 사라진다.</summary>
    public event Action<string>? SaveFailed;

    public StakePointStore(string jsonPath)
    {
        _jsonPath = jsonPath;
        if (!File.Exists(jsonPath))
        {
            return;
        }

        try
        {
            var entries = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(jsonPath), JsonOptions) ?? new();
            _points.AddRange(entries.Select(e => e.ToPoint()));
            _nextNumber = _points.Count == 0 ? 1 : _points.Max(p => p.Number) + 1;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLogger.Warn("STAKE", $"측점 파일을 읽지 못해 빈 목록으로 시작합니다 ({jsonPath}): {ex.Message}");
        }
    }

    /// <summary>저장된 순서대로의 측점.</summary>
    public IReadOnlyList<StakePoint> Points => _points;

    public bool TryGet(int number, out StakePoint point)
    {
        int index = IndexOf(number);
        point = index >= 0 ? _points[index] : default;
        return index >= 0;
    }

    /// <summary>다음 번호를 매겨 <paramref name="create"/> 로 점을 만들고 끝에 붙여 저장한다.</summary>
    public StakePoint Add(Func<int, StakePoint> create)
    {
        // Numbers only grow within a session, so a removed number is not handed out again while
        // its undo may still restore it.
        var point = create(_nextNumber++);
        _points.Add(point);
        Save();
        return point;
    }

    public bool Remove(int number)
    {
        int index = IndexOf(number);
        if (index < 0)
        {
            return false;
        }
        _points.RemoveAt(index);
        Save();
        return true;
    }

    /// <summary>지운 점을 예전 자리(<paramref name="index"/>)에 되돌린다. 같은 번호가 이미 있으면 false.</summary>
    public bool Restore(StakePoint point, int index)
    {
        if (IndexOf(point.Number) >= 0)
        {
            return false;
        }
        _points.Insert(Math.Clamp(index, 0, _points.Count), point);
        _nextNumber = Math.Max(_nextNumber, point.Number + 1);
        Save();
        return true;
    }

    /// <summary>점의 좌표만 <paramref name="to"/> 로 바꾼다. 없는 번호나 잘못된 좌표면 false.</summary>
    public bool Move(int number, GeoPoint to)
    {
        int index = IndexOf(number);
        if (index < 0 || !to.IsValid)
        {
            return false;
        }
        _points[index] = _points[index] with { Position = to };
        Save();
        return true;
    }

    private int IndexOf(int number) => _points.FindIndex(p => p.Number == number);

    private void Save()
    {
        try
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(_jsonPath));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(_jsonPath, JsonSerializer.Serialize(_points.Select(Entry.From).ToList(), JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLogger.Warn("STAKE", $"측점 파일을 저장하지 못했습니다 ({_jsonPath}): {ex.Message}");
            SaveFailed?.Invoke(ex.Message);
        }
    }

    /// <summary>파일에 쓰는 모양. 계산 속성 없이 좌표를 위도·경도로 펼친다.</summary>
    private sealed record Entry(
        int Number,
        double Latitude,
        double Longitude,
        double AltitudeMeters,
        FixQuality Quality,
        double HorizontalAccuracyMeters,
        DateTime CreatedAtUtc,
        StakePointOrigin Origin,
        string? Note)
    {
        public static Entry From(StakePoint p) => new(
            p.Number, p.Position.Latitude, p.Position.Longitude, p.AltitudeMeters, p.Quality,
            p.HorizontalAccuracyMeters, p.CreatedAtUtc, p.Origin, p.Note);

        public StakePoint ToPoint() => new(
            Number, new GeoPoint(Latitude, Longitude), AltitudeMeters, Quality,
            HorizontalAccuracyMeters, CreatedAtUtc, Origin, Note);
    }
}
