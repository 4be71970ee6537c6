namespace DorriRix.Core.Ftp;

/// <summary>FTP 목록의 한 줄: 이름, 폴더 여부, 크기(바이트).</summary>
public readonly record struct FtpEntry(string Name, bool IsDirectory, long SizeBytes);
