namespace DorriRix.Storage;

/// <summary>가져온 파일 하나의 결과 — 로컬 경로가 있으면 가져온 것이고, 없으면 <see cref="Failure"/>에 까닭이 있다.</summary>
public readonly record struct ImportedFile(string LocalPath, string Name, string Failure)
{
    /// <summary>
    /// An empty path counts as not imported, the same as a null one.
    /// </summary>
    public bool IsImported => !string.IsNullOrEmpty(LocalPath);
}
