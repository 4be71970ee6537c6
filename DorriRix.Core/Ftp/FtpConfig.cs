namespace DorriRix.Core.Ftp;

/// <summary>FTP 서버에 붙을 주소와 계정.</summary>
public sealed record FtpConfig(string Host, int Port, string User, string Password)
{
    /// <summary>익명 로그인(anonymous) 설정.</summary>
    public static FtpConfig Anonymous(string host, int port) => new(host, port, "anonymous", "anonymous@");
}
