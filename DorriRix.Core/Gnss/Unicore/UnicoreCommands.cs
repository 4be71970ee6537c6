/*
 * Builds Unicore console commands as ASCII bytes ending in CR LF, ready to write to the receiver.
 */
using System.Globalization;
using System.Text;
using DorriRix.Core.Settings;

namespace DorriRix.Core.Gnss.Unicore;

// 유니코어 콘솔 명령.
public static class UnicoreCommands
{
    public const string BestNavBinary = "BESTNAVB";
    public const string GgaSentence = "GPGGA";

    public static byte[] StopAllLogs() => Ascii("unlog");

    public static byte[] ReadVersion() => Ascii("version");

    /// <summary>
    /// Example: LogBinary("BESTNAVB", 10) gives "bestnavb 0.1" and LogNmea("GPGGA", 10) gives "log
    /// gpgga ontime 0.1", provided the clamp keeps 10 Hz.
    /// </summary>
    public static byte[] LogBinary(string message, int rateHz) => Ascii($"{CheckedName(message)} {Period(rateHz)}");

    public static byte[] LogNmea(string message, int rateHz) => Ascii($"log {CheckedName(message)} ontime {Period(rateHz)}");

    private static string CheckedName(string message)
    {
        // Names must be non-blank and made only of letters or digits, so no extra words or line
        // break can enter the command; they are sent in lower case.
        if (string.IsNullOrWhiteSpace(message) || message.Any(c => !char.IsLetterOrDigit(c)))
            throw new ArgumentException("메시지 이름은 영문자·숫자만 쓴다.", nameof(message));
        return message.ToLowerInvariant();
    }

    /// <summary>
    /// The period in seconds is the reciprocal of the clamped rate, with at most three decimals in
    /// invariant culture. For example, 4 Hz gives 0.25 and 3 Hz gives 0.333.
    /// </summary>
    private static string Period(int rateHz)
        => (1.0 / AppSettingsLimits.ClampMeasurementRateHz(rateHz)).ToString("0.###", CultureInfo.InvariantCulture);

    private static byte[] Ascii(string command) => Encoding.ASCII.GetBytes(command + "\r\n");
}
